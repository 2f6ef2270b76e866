// Stand-in for the Unity engine: JsonUtility, JSON to and from the public fields of [Serializable] classes and
// structs, with nested classes, arrays and lists, as Unity's serializer handles them. Bad JSON throws
// ArgumentException, as Unity's does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                WriteObject(writer, obj, obj.GetType());
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            // This stub creates any type that has a constructor, engine objects included. Unity's
            // FromJson refuses types derived from UnityEngine.Object, such as MonoBehaviour and
            // ScriptableObject, and points to FromJsonOverwrite instead.
            object target = Activator.CreateInstance(typeof(T), true);
            Overwrite(json, target, typeof(T), out target);
            return (T)target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            Overwrite(json, objectToOverwrite, objectToOverwrite.GetType(), out _);
        }

        static void Overwrite(string json, object target, Type type, out object result)
        {
            result = target;
            if (string.IsNullOrEmpty(json)) return;
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                result = ReadInto(doc.RootElement, target, type);
            }
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            // This stub takes only public fields. Unity's serializer also takes non-public fields
            // marked [SerializeField].
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                yield return f;
            }
        }

        // ----- writing -----

        static void WriteObject(Utf8JsonWriter writer, object obj, Type type)
        {
            writer.WriteStartObject();
            foreach (FieldInfo f in Fields(type))
            {
                writer.WritePropertyName(f.Name);
                WriteValue(writer, f.GetValue(obj), f.FieldType);
            }
            writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter writer, object value, Type type)
        {
            if (type == typeof(string)) { writer.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { writer.WriteBooleanValue((bool)value); return; }
            if (type.IsEnum) { writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { writer.WriteRawValue(((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(double)) { writer.WriteRawValue(((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(ulong)) { writer.WriteNumberValue((ulong)value); return; }
            if (type.IsPrimitive) { writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            Type element = ElementType(type);
            if (element != null)
            {
                writer.WriteStartArray();
                if (value != null)
                {
                    foreach (object item in (IEnumerable)value) WriteValue(writer, item, element);
                }
                writer.WriteEndArray();
                return;
            }
            // A null nested class is written as a fresh one, as Unity's serializer writes it.
            if (value == null) value = Activator.CreateInstance(type, true);
            // This stub writes any nested class, with or without [Serializable], and sets no depth
            // limit. Unity's serializer skips fields whose class lacks that attribute and stops
            // nesting at ten levels.
            WriteObject(writer, value, type);
        }

        static Type ElementType(Type type)
        {
            if (type.IsArray) return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return type.GetGenericArguments()[0];
            return null;
        }

        // ----- reading -----

        static object ReadInto(JsonElement json, object target, Type type)
        {
            foreach (FieldInfo f in Fields(type))
            {
                if (!json.TryGetProperty(f.Name, out JsonElement value)) continue;
                if (TryConvert(value, f.FieldType, f.GetValue(target), out object converted)) f.SetValue(target, converted);
            }
            return target;
        }

        static bool TryConvert(JsonElement value, Type type, object existing, out object result)
        {
            result = null;
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    if (type == typeof(string)) { result = value.GetString(); return true; }
                    return false;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (type == typeof(bool)) { result = value.GetBoolean(); return true; }
                    return false;
                case JsonValueKind.Number:
                    return TryNumber(value, type, out result);
                case JsonValueKind.Null:
                    if (type == typeof(string)) { result = ""; return true; }
                    return false;
                case JsonValueKind.Array:
                    return TryArray(value, type, out result);
                case JsonValueKind.Object:
                    if (type.IsPrimitive || type == typeof(string) || type.IsEnum || ElementType(type) != null) return false;
                    object nested = existing ?? Activator.CreateInstance(type, true);
                    result = ReadInto(value, nested, type);
                    return true;
            }
            return false;
        }

        static bool TryNumber(JsonElement value, Type type, out object result)
        {
            result = null;
            Type target = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            if (!target.IsPrimitive || target == typeof(bool) || target == typeof(char)) return false;
            double d = value.GetDouble();
            if (target == typeof(float)) result = (float)d;
            else if (target == typeof(double)) result = d;
            else if (target == typeof(long)) result = value.TryGetInt64(out long l) ? l : (long)d;
            else if (target == typeof(ulong)) result = value.TryGetUInt64(out ulong ul) ? ul : (ulong)d;
            else result = Convert.ChangeType((long)d, target, CultureInfo.InvariantCulture);
            if (type.IsEnum) result = Enum.ToObject(type, result);
            return true;
        }

        static bool TryArray(JsonElement value, Type type, out object result)
        {
            result = null;
            Type element = ElementType(type);
            if (element == null) return false;
            var items = new List<object>();
            foreach (JsonElement item in value.EnumerateArray())
            {
                if (TryConvert(item, element, null, out object converted)) items.Add(converted);
                else items.Add(element.IsValueType ? Activator.CreateInstance(element) : null);
            }
            if (type.IsArray)
            {
                Array array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                result = array;
            }
            else
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(item);
                result = list;
            }
            return true;
        }
    }
}
