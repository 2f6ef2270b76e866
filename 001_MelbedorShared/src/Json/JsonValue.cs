using System;
using System.Collections.Generic;
using System.Globalization;

namespace Melbedor.Shared.Json
{
    /// <summary>Cây giá trị JSON sau phân tích. Sealed + Kind — không dùng subclass để switch theo enum cho rẻ.</summary>
    public sealed class JsonValue
    {
        /// <summary>
        /// Holds a bool, double, string, List or Dictionary according to Kind; the casts below are
        /// valid only once Kind has been checked, which Expect does.
        /// </summary>
        private readonly object _payload;

        public JsonKind Kind { get; private set; }

        /// <summary>Số dòng 1-based nơi giá trị bắt đầu — dùng trong thông báo lỗi validator.</summary>
        public int Line { get; private set; }

        /// <summary>Đường dẫn JSON dạng $.arr[2].field, dùng trong thông báo lỗi validator.</summary>
        public string Path { get; private set; }

        private JsonValue(JsonKind kind, object payload, int line)
        {
            Kind = kind;
            _payload = payload;
            Line = line;
            // Every value starts at "$", so until AssignPaths runs on the root, nested values
            // report "$" in error messages.
            Path = "$";
        }

        internal static JsonValue Null(int line) { return new JsonValue(JsonKind.Null, null, line); }
        internal static JsonValue Bool(bool v, int line) { return new JsonValue(JsonKind.Bool, v, line); }
        internal static JsonValue Number(double v, int line) { return new JsonValue(JsonKind.Number, v, line); }
        internal static JsonValue Str(string v, int line) { return new JsonValue(JsonKind.String, v, line); }
        internal static JsonValue Array(List<JsonValue> v, int line) { return new JsonValue(JsonKind.Array, v, line); }
        internal static JsonValue Object(Dictionary<string, JsonValue> v, int line) { return new JsonValue(JsonKind.Object, v, line); }

        private List<JsonValue> ArrayPayload { get { return (List<JsonValue>)_payload; } }
        private Dictionary<string, JsonValue> ObjectPayload { get { return (Dictionary<string, JsonValue>)_payload; } }

        /// <summary>Số phần tử mảng; với đối tượng là số trường. 0 với các kiểu khác.</summary>
        public int Count
        {
            get
            {
                if (Kind == JsonKind.Array) return ArrayPayload.Count;
                if (Kind == JsonKind.Object) return ObjectPayload.Count;
                return 0;
            }
        }

        public JsonValue this[int index]
        {
            get
            {
                Expect(JsonKind.Array);
                List<JsonValue> items = ArrayPayload;
                // Checked here so that the error carries Path and Line rather than an
                // ArgumentOutOfRangeException from the list.
                if (index < 0 || index >= items.Count)
                    throw new JsonException(Path + ": chỉ số " + index + " nằm ngoài mảng " + items.Count + " phần tử", Line);
                return items[index];
            }
        }

        /// <summary>Trả null nếu trường không tồn tại — dùng cho trường tùy chọn.</summary>
        public JsonValue Member(string name)
        {
            Expect(JsonKind.Object);
            JsonValue value;
            return ObjectPayload.TryGetValue(name, out value) ? value : null;
        }

        public JsonValue Required(string name)
        {
            JsonValue value = Member(name);
            if (value == null) throw new JsonException(Path + ": thiếu trường bắt buộc \"" + name + "\"", Line);
            return value;
        }

        public IEnumerable<KeyValuePair<string, JsonValue>> Members()
        {
            Expect(JsonKind.Object);
            return ObjectPayload;
        }

        public IEnumerable<JsonValue> Items()
        {
            Expect(JsonKind.Array);
            return ArrayPayload;
        }

        public string AsString() { Expect(JsonKind.String); return (string)_payload; }
        public bool AsBool() { Expect(JsonKind.Bool); return (bool)_payload; }
        public double AsNumber() { Expect(JsonKind.Number); return (double)_payload; }

        /// <summary>Đọc số nguyên; ném lỗi nếu có phần thập phân thay vì im lặng làm tròn.</summary>
        public long AsInteger()
        {
            double d = AsNumber();
            // Infinity equals its own Floor, so it has to be rejected explicitly; 3.0 returns 3,
            // 2.5 throws.
            if (double.IsNaN(d) || double.IsInfinity(d) || d != Math.Floor(d))
                throw new JsonException(Path + ": cần số nguyên, nhận " + d.ToString(CultureInfo.InvariantCulture), Line);
            return (long)d;
        }

        private void Expect(JsonKind kind)
        {
            if (Kind != kind) throw new JsonException(Path + ": cần " + kind + ", nhận " + Kind, Line);
        }

        internal void AssignPaths(string path)
        {
            Path = path;
            if (Kind == JsonKind.Array)
            {
                List<JsonValue> items = ArrayPayload;
                for (int i = 0; i < items.Count; i++)
                    items[i].AssignPaths(path + "[" + i + "]");
            }
            else if (Kind == JsonKind.Object)
            {
                foreach (KeyValuePair<string, JsonValue> pair in ObjectPayload)
                    pair.Value.AssignPaths(path == "$" ? pair.Key : path + "." + pair.Key);
            }
        }
    }

    /// <summary>Lỗi phân tích hoặc lỗi dữ liệu có kèm số dòng — thông báo luôn trỏ được tới dòng sai.</summary>
    public class JsonException : Exception
    {
        public int Line { get; private set; }

        public JsonException(string message, int line)
            : base(Localization.Loc.T("dòng ") + line + " — " + message)
        {
            Line = line;
        }
    }
}
