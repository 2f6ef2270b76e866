/*
 * Parses JSON text into a JsonValue tree with a single-pass recursive-descent reader. Parse
 * creates a private State cursor over the string, skips a leading BOM and whitespace, reads
 * exactly one root value, then requires that only whitespace remains. ReadValue picks the object,
 * array, string, literal or number reader from the first character. The container readers call
 * back into ReadValue with depth plus one, so MaxDepth bounds the nesting. All readers share
 * State's index and Line counter: each starts on its first character and leaves the index just
 * past what it consumed, and every error is a JsonException carrying the current line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Melbedor.Shared.Json
{
    // Đọc JSON chuẩn, tối giản, không phụ thuộc gói ngoài.
    //
    // Chỉ bỏ qua BOM đầu file; không nhận comment hay dấu phẩy thừa. Lỗi
    // báo kèm số dòng.
    public static class JsonReader
    {
        /// <summary>
        /// Paths are assigned only after the whole text has parsed, so a failed parse never reaches
        /// AssignPaths; the root is given the path "$".
        /// </summary>
        public static JsonValue Parse(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            State s = new State(text);
            s.SkipBom();
            s.SkipWhitespace();
            JsonValue root = s.ReadValue(0);
            s.SkipWhitespace();
            // Trailing text is an error, not ignored: for the input "01" the number reader stops
            // after the 0, and the leftover 1 ends up here.
            if (!s.AtEnd) throw new JsonException("còn dữ liệu thừa sau giá trị JSON gốc", s.Line);
            root.AssignPaths("$");
            return root;
        }

        /// <summary>
        /// Cursor over the input; Parse creates one per call and keeps it local.
        /// </summary>
        private sealed class State
        {
            /// <summary>
            /// Compared with the depth passed to ReadValue. The root is depth 0, so values at
            /// depths 0 through 64 are accepted and a value at depth 65 throws, which bounds
            /// recursion on deeply nested input.
            /// </summary>
            private const int MaxDepth = 64;
            private readonly string _text;
            private int _index;
            /// <summary>
            /// Only SkipWhitespace advances Line. Raw control characters are rejected inside
            /// strings, and literals and numbers stop at any non-matching character, so every
            /// newline in accepted input passes through SkipWhitespace and the count stays right.
            /// </summary>
            public int Line = 1;

            public State(string text) { _text = text; _index = 0; }

            public bool AtEnd => _index >= _text.Length;

            /// <summary>
            /// Callers check AtEnd before reading this; past the end the string indexer throws
            /// instead of producing a JsonException.
            /// </summary>
            private char Current => _text[_index];

            public void SkipBom()
            {
                // Only a BOM at position 0 is skipped; a later one is not treated as whitespace.
                if (_text.Length > 0 && _text[0] == '\uFEFF') _index = 1;
            }

            public void SkipWhitespace()
            {
                while (_index < _text.Length)
                {
                    char c = _text[_index];
                    if (c == '\n') { Line++; _index++; continue; }
                    // Only the four JSON whitespace characters are skipped; any other space
                    // character stops the loop and is rejected by whichever reader comes next.
                    if (c == ' ' || c == '\t' || c == '\r') { _index++; continue; }
                    break;
                }
            }

            public JsonValue ReadValue(int depth)
            {
                if (depth > MaxDepth) throw new JsonException("JSON lồng quá sâu (>" + MaxDepth + " cấp)", Line);
                if (AtEnd) throw new JsonException("hết file khi đang chờ một giá trị", Line);
                // The first character alone picks the reader, and each reader checks the rest, so
                // "nul" reaches ReadLiteral and fails there.
                switch (Current)
                {
                    case '{': return ReadObject(depth);
                    case '[': return ReadArray(depth);
                    case '"':
                        {
                            // Line is read before ReadString moves the cursor, so the value
                            // records the line of its opening quote.
                            int line = Line;
                            return JsonValue.Str(ReadString(), line);
                        }
                    // The result value is built first with the current line, but it is returned
                    // only if the whole word matches.
                    case 't': return ReadLiteral("true", JsonValue.Bool(true, Line));
                    case 'f': return ReadLiteral("false", JsonValue.Bool(false, Line));
                    case 'n': return ReadLiteral("null", JsonValue.Null(Line));
                }
                if (Current == '-' || (Current >= '0' && Current <= '9')) return ReadNumber();
                throw new JsonException("ký tự không hợp lệ '" + Current + "' khi đang chờ một giá trị", Line);
            }

            private JsonValue ReadLiteral(string literal, JsonValue result)
            {
                // Phải khớp cả đoạn mới nhận.
                if (_index + literal.Length > _text.Length || string.CompareOrdinal(_text, _index, literal, 0, literal.Length) != 0)
                    throw new JsonException("cần '" + literal + "'", Line);
                _index += literal.Length;
                return result;
            }

            private JsonValue ReadObject(int depth)
            {
                // Kept so that an end-of-file error can name the line where the unclosed object
                // began.
                int openLine = Line;
                _index++; // '{'
                // Ordinal comparison makes keys that differ only in case or Unicode normalisation
                // separate members.
                Dictionary<string, JsonValue> members = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
                SkipWhitespace();
                // The empty object is handled before the loop because the loop requires a key
                // after every comma. So "{,}" and "{"a":1,}" both fail at the quoted-key check.
                if (!AtEnd && Current == '}') { _index++; return JsonValue.Object(members, openLine); }
                while (true)
                {
                    SkipWhitespace();
                    if (AtEnd) throw new JsonException("hết file trong object mở từ dòng " + openLine, Line);
                    if (Current != '"') throw new JsonException("khoá của object phải nằm trong nháy kép", Line);
                    int keyLine = Line;
                    string key = ReadString();
                    // A duplicate key is rejected rather than overwriting the first, and the error
                    // reports the line of the second occurrence.
                    if (members.ContainsKey(key))
                        throw new JsonException("khoá \"" + key + "\" xuất hiện hai lần trong cùng object", keyLine);
                    SkipWhitespace();
                    if (AtEnd || Current != ':') throw new JsonException("cần ':' sau khoá \"" + key + "\"", Line);
                    _index++;
                    SkipWhitespace();
                    members[key] = ReadValue(depth + 1);
                    SkipWhitespace();
                    if (AtEnd) throw new JsonException("hết file trong object mở từ dòng " + openLine, Line);
                    if (Current == ',') { _index++; continue; }
                    if (Current == '}') { _index++; break; }
                    throw new JsonException("cần ',' hoặc '}' trong object, nhận '" + Current + "'", Line);
                }
                return JsonValue.Object(members, openLine);
            }

            private JsonValue ReadArray(int depth)
            {
                int openLine = Line;
                _index++; // '['
                List<JsonValue> items = new List<JsonValue>();
                SkipWhitespace();
                // As with objects, an empty array is accepted only here. In "[1,]" the comma leads
                // back to ReadValue, which rejects the ']'.
                if (!AtEnd && Current == ']') { _index++; return JsonValue.Array(items, openLine); }
                while (true)
                {
                    SkipWhitespace();
                    if (AtEnd) throw new JsonException("hết file trong mảng mở từ dòng " + openLine, Line);
                    items.Add(ReadValue(depth + 1));
                    SkipWhitespace();
                    if (AtEnd) throw new JsonException("hết file trong mảng mở từ dòng " + openLine, Line);
                    if (Current == ',') { _index++; continue; }
                    if (Current == ']') { _index++; break; }
                    throw new JsonException("cần ',' hoặc ']' trong mảng, nhận '" + Current + "'", Line);
                }
                return JsonValue.Array(items, openLine);
            }

            private string ReadString()
            {
                // Entered with the cursor on the opening quote; returns with it just past the
                // closing quote.
                _index++; // mở đầu
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    if (AtEnd) throw new JsonException("hết file trong chuỗi chưa đóng nháy", Line);
                    char c = _text[_index++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\')
                    {
                        // JSON không cho ký tự điều khiển thô trong chuỗi
                        if (c < 0x20) throw new JsonException("ký tự điều khiển U+" + ((int)c).ToString("X4") + " phải được escape trong chuỗi", Line);
                        sb.Append(c);
                        continue;
                    }
                    if (AtEnd) throw new JsonException("hết file ngay sau dấu '\\'", Line);
                    char e = _text[_index++];
                    // Only the eight standard escapes are accepted; anything else, such as \x,
                    // throws rather than being passed through.
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            sb.Append(ReadUnicodeEscape());
                            break;
                        default: throw new JsonException("escape không hợp lệ '\\" + e + "'", Line);
                    }
                }
            }

            private char ReadUnicodeEscape()
            {
                // The cursor is on the first hex digit, just after the u, and all four digits must
                // be present.
                if (_index + 4 > _text.Length) throw new JsonException("escape \\u cần đúng 4 chữ số hex", Line);
                int value = 0;
                for (int j = 0; j < 4; j++)
                {
                    char c = _text[_index + j];
                    int d;
                    if (c >= '0' && c <= '9') d = c - '0';
                    else if (c >= 'a' && c <= 'f') d = c - 'a' + 10;
                    else if (c >= 'A' && c <= 'F') d = c - 'A' + 10;
                    else throw new JsonException("'" + c + "' không phải chữ số hex trong escape \\u", Line);
                    // Each digit shifts the running value by four bits: "00e9" gives 0, 0, 14,
                    // then 14*16+9 = 233.
                    value = (value << 4) | d;
                }
                _index += 4;
                return (char)value;
            }

            private JsonValue ReadNumber()
            {
                // The span is first checked against the JSON number grammar and only then given to
                // double.TryParse. This stops forms that double accepts but JSON forbids, such as
                // "1." or "1e", from getting through.
                int start = _index;
                int line = Line;
                if (!AtEnd && Current == '-') _index++;
                if (AtEnd) throw new JsonException("hết file giữa một số", line);
                // A leading 0 stands alone: "012" consumes only the 0 and leaves "12" for the
                // caller to reject.
                if (Current == '0') { _index++; }
                else if (Current >= '1' && Current <= '9') { while (!AtEnd && Current >= '0' && Current <= '9') _index++; }
                else throw new JsonException("số không hợp lệ", line);
                if (!AtEnd && Current == '.')
                {
                    _index++;
                    if (AtEnd || Current < '0' || Current > '9') throw new JsonException("cần chữ số sau dấu chấm thập phân", line);
                    while (!AtEnd && Current >= '0' && Current <= '9') _index++;
                }
                if (!AtEnd && (Current == 'e' || Current == 'E'))
                {
                    _index++;
                    if (!AtEnd && (Current == '+' || Current == '-')) _index++;
                    if (AtEnd || Current < '0' || Current > '9') throw new JsonException("cần chữ số ở phần mũ", line);
                    while (!AtEnd && Current >= '0' && Current <= '9') _index++;
                }
                string literal = _text.Substring(start, _index - start);
                double value;
                // Invariant culture keeps '.' as the decimal point whatever the machine locale is.
                if (!double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    throw new JsonException("không đọc được số '" + literal + "'", line);
                // Every number becomes a double, so integers above 2^53 can lose precision.
                return JsonValue.Number(value, line);
            }
        }
    }
}
