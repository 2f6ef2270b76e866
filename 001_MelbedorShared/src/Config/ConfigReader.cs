/*
 * Validates JSON config files, throwing a ConfigException that carries the file name and, where
 * available, the JSON line. A loader first calls ParseObject, then RequireArray for each table,
 * RequireObjectElement on each entry, and the Read helpers for its fields. Each Read helper checks
 * in the same order: presence, JSON kind, integer or finiteness, range, then duplicates. ReadKey
 * and ReadId share caller-owned HashSets across one table to catch repeats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Config
{
    /// <summary>
    /// Đọc và kiểm tra config dùng chung.  Mọi lỗi mang theo tên file, tên bảng, key và số dòng.
    /// </summary>
    public static class ConfigReader
    {
        /// <summary>Gốc file phải là một object.</summary>
        public static JsonValue ParseObject(string fileName, string? json)
        {
            // Null content is reported as its own error before parsing.
            if (json is null)
            {
                throw new ConfigException(fileName, "nội dung file rỗng (null)");
            }
            JsonValue root;
            try
            {
                root = JsonReader.Parse(json);
            }
            catch (JsonException exception)
            {
                // The parser's exception is wrapped so its message and line reach the caller
                // together with the file name.
                throw new ConfigException(fileName, "JSON hỏng: " + exception.Message, exception.Line);
            }
            // Arrays and scalars parse successfully but are rejected as roots.
            if (root.Kind != JsonKind.Object)
            {
                throw new ConfigException(fileName, "gốc của file phải là một object", root.Line);
            }
            return root;
        }

        public static JsonValue RequireArray(string fileName, JsonValue root, string name)
        {
            JsonValue? value = root.Member(name);
            if (value is null)
            {
                // A missing table has no line of its own, so the root's line is reported.
                throw new ConfigException(fileName, "thiếu bảng \"" + name + "\"", root.Line);
            }
            if (value.Kind != JsonKind.Array)
            {
                throw new ConfigException(fileName, "\"" + name + "\" phải là một mảng", value.Line);
            }
            // An empty table is rejected even when it is well-formed.
            if (value.Count == 0)
            {
                throw new ConfigException(fileName, "bảng \"" + name + "\" rỗng", value.Line);
            }
            return value;
        }

        public static void RequireObjectElement(string fileName, JsonValue element, string table)
        {
            if (element.Kind != JsonKind.Object)
            {
                throw new ConfigException(fileName, "mỗi mục của \"" + table + "\" phải là object", element.Line);
            }
        }

        /// <summary>
        /// A missing field is reported at the enclosing object's line.
        /// </summary>
        public static JsonValue RequireField(string fileName, JsonValue element, string field)
        {
            JsonValue? value = element.Member(field);
            if (value is null)
            {
                throw new ConfigException(fileName, "thiếu trường bắt buộc \"" + field + "\"", element.Line);
            }
            return value;
        }

        /// <summary>Key là chuỗi ASCII [A-Za-z0-9_], không rỗng và không trùng trong bảng.</summary>
        public static string ReadKey(string fileName, JsonValue element, string table, HashSet<string>? seen)
        {
            // The key must be a non-empty string containing only [A-Za-z0-9_]. Non-ASCII letters,
            // spaces and '-' fail at the first bad character.
            JsonValue value = RequireField(fileName, element, "key");
            if (value.Kind != JsonKind.String)
            {
                throw new ConfigException(fileName, "\"key\" trong bảng \"" + table + "\" phải là chuỗi", value.Line);
            }
            string key = value.AsString();
            if (key.Length == 0)
            {
                throw new ConfigException(fileName, "\"key\" trong bảng \"" + table + "\" không được rỗng", value.Line);
            }
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                if (!ok)
                {
                    throw new ConfigException(
                        fileName,
                        "key \"" + key + "\" trong bảng \"" + table + "\" chứa ký tự '" + c + "'; chỉ cho phép ASCII [A-Za-z0-9_]",
                        value.Line);
                }
            }
            // With a null set, duplicate checking is skipped. The HashSet's default comparer is
            // case-sensitive, so "Sword" and "sword" are different keys.
            if (seen is not null && !seen.Add(key))
            {
                throw new ConfigException(fileName, "key \"" + key + "\" bị trùng trong bảng \"" + table + "\"", value.Line);
            }
            return key;
        }

        /// <summary>
        /// ID là số nguyên dương trong khoảng 1..<c>maxId</c>; <c>0</c> dành riêng cho None.
        /// </summary>
        public static long ReadId(string fileName, JsonValue element, string table, string key, long maxId, HashSet<long>? seen)
        {
            JsonValue value = RequireField(fileName, element, "id");
            if (value.Kind != JsonKind.Number)
            {
                throw new ConfigException(fileName, "\"id\" của \"" + key + "\" trong bảng \"" + table + "\" phải là số", value.Line);
            }
            long id;
            try
            {
                // AsInteger signals a non-integer value with JsonException, which this method
                // reports as "must be an integer".
                id = value.AsInteger();
            }
            catch (JsonException)
            {
                throw new ConfigException(fileName, "\"id\" của \"" + key + "\" trong bảng \"" + table + "\" phải là số nguyên", value.Line);
            }
            // Zero gets its own message before the range check, which would also reject it.
            if (id == 0)
            {
                throw new ConfigException(
                    fileName,
                    "\"" + key + "\" trong bảng \"" + table + "\" dùng id 0; 0 dành riêng cho None",
                    value.Line);
            }
            if (id < 0 || id > maxId)
            {
                throw new ConfigException(
                    fileName,
                    "id " + id + " của \"" + key + "\" trong bảng \"" + table + "\" nằm ngoài khoảng cho phép 1.." + maxId,
                    value.Line);
            }
            // An id enters the set only after passing every other check, so an invalid entry never
            // blocks a later valid one.
            if (seen is not null && !seen.Add(id))
            {
                throw new ConfigException(fileName, "id " + id + " bị trùng trong bảng \"" + table + "\"", value.Line);
            }
            return id;
        }

        /// <summary>
        /// The field must be present, must be a string and must not be empty.
        /// </summary>
        public static string ReadString(string fileName, JsonValue element, string field, string table, string ownerKey)
        {
            JsonValue value = RequireField(fileName, element, field);
            if (value.Kind != JsonKind.String)
            {
                throw new ConfigException(fileName, "\"" + field + "\" của \"" + ownerKey + "\" trong bảng \"" + table + "\" phải là chuỗi", value.Line);
            }
            string text = value.AsString();
            if (text.Length == 0)
            {
                throw new ConfigException(fileName, "\"" + field + "\" của \"" + ownerKey + "\" trong bảng \"" + table + "\" không được rỗng", value.Line);
            }
            return text;
        }

        public static bool ReadBool(string fileName, JsonValue element, string field, string table, string ownerKey)
        {
            JsonValue value = RequireField(fileName, element, field);
            if (value.Kind != JsonKind.Bool)
            {
                throw new ConfigException(fileName, "\"" + field + "\" của \"" + ownerKey + "\" trong bảng \"" + table + "\" phải là true hoặc false", value.Line);
            }
            return value.AsBool();
        }

        /// <summary>
        /// min and max are inclusive. A value of 5 passes for 0..5, and 6 fails.
        /// </summary>
        public static long ReadInt(string fileName, JsonValue element, string field, string table, string ownerKey, long min, long max)
        {
            JsonValue value = RequireField(fileName, element, field);
            if (value.Kind != JsonKind.Number)
            {
                throw new ConfigException(fileName, "\"" + field + "\" của \"" + ownerKey + "\" trong bảng \"" + table + "\" phải là số", value.Line);
            }
            long result;
            try
            {
                result = value.AsInteger();
            }
            catch (JsonException)
            {
                throw new ConfigException(fileName, "\"" + field + "\" của \"" + ownerKey + "\" trong bảng \"" + table + "\" phải là số nguyên", value.Line);
            }
            if (result < min || result > max)
            {
                throw new ConfigException(
                    fileName,
                    "\"" + field + "\" của \"" + ownerKey + "\" là " + result + ", ngoài khoảng cho phép " + min + ".." + max,
                    value.Line);
            }
            return result;
        }

        public static double ReadNumber(string fileName, JsonValue element, string field, string table, string ownerKey, double min, double max)
        {
            JsonValue value = RequireField(fileName, element, field);
            if (value.Kind != JsonKind.Number)
            {
                throw new ConfigException(fileName, "\"" + field + "\" của \"" + ownerKey + "\" trong bảng \"" + table + "\" phải là số", value.Line);
            }
            double result = value.AsNumber();
            // NaN and infinities are rejected before the range check, since comparisons with NaN
            // are always false and would let NaN pass.
            if (double.IsNaN(result) || double.IsInfinity(result))
            {
                throw new ConfigException(fileName, "\"" + field + "\" của \"" + ownerKey + "\" không phải một số hữu hạn", value.Line);
            }
            if (result < min || result > max)
            {
                // Numbers are formatted with the invariant culture, so messages use '.' decimals
                // whatever the machine locale.
                throw new ConfigException(
                    fileName,
                    "\"" + field + "\" của \"" + ownerKey + "\" là " + result.ToString(CultureInfo.InvariantCulture) +
                        ", ngoài khoảng cho phép " + min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture),
                    value.Line);
            }
            return result;
        }

        /// <summary>Dòng của một trường cụ thể, dùng cho lỗi đối chiếu tham chiếu chéo.</summary>
        public static int LineOf(JsonValue element, string field)
        {
            // A missing field falls back to the element's own line, so the error still points into
            // the file.
            JsonValue? value = element.Member(field);
            if (value is null)
            {
                return element.Line;
            }
            return value.Line;
        }
    }
}
