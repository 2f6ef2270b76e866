/*
 * Translates user-visible Vietnamese source strings into another language through a flat table
 * read by ParseTable and installed by Use. T, F and Array serve strings written in code. Server
 * handles text from the server, trying an exact lookup first and then regex patterns built lazily
 * from table keys with {n} holes. Json rewrites display fields inside JSON text via LocJson, which
 * scans the text character by character and splices escaped translations over the original string
 * literals. The table, pattern list and array cache are static and reset together in Use, and
 * every lookup returns its input unchanged while no table is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Melbedor.Shared.Localization
{
    // Biên dịch.
    //
    // Tiếng Việt là xâu gốc trong code; bảng dịch ánh xạ xâu Việt sang ngôn
    // ngữ khác. Không nạp bảng thì mọi xâu giữ nguyên.
    public static class Loc
    {
        public const string Vietnamese = "vi";
        public const string Chinese = "zh";

        /// <summary>
        /// Reports "vi" whenever translation is off, even if Use was given another code together
        /// with a null table.
        /// </summary>
        public static string Language { get; private set; } = Vietnamese;
        public static bool Active => _table != null;
        /// <summary>
        /// Incremented on every Use call, including calls that switch translation off.
        /// </summary>
        public static int Revision { get; private set; }

        /// <summary>
        /// Null means translation is off; every public lookup checks this first.
        /// </summary>
        private static Dictionary<string, string> _table;
        /// <summary>
        /// Built on the first Server lookup that misses an exact match. Use discards it so that it
        /// matches the current table.
        /// </summary>
        private static List<Pattern> _patterns;

        // Tiếng Việt hoặc thiếu bảng thì tắt dịch; mỗi lần đổi tăng Revision.
        public static void Use(string language, Dictionary<string, string> table)
        {
            // A null or empty language code also counts as Vietnamese here.
            bool active = !string.IsNullOrEmpty(language) && language != Vietnamese && table != null;
            Language = active ? language : Vietnamese;
            _table = active ? table : null;
            // The cached patterns and translated arrays were derived from the previous table, so
            // both are dropped; the patterns are rebuilt lazily on the next Server call.
            _patterns = null;
            _arrays.Clear();
            Revision++;
        }

        // Dịch một xâu; không có bản dịch thì trả nguyên xâu Việt.
        public static string T(string vi)
        {
            if (_table == null || string.IsNullOrEmpty(vi)) return vi;
            string zh;
            // An entry whose value is empty counts as missing, so the Vietnamese text is shown
            // instead of a blank.
            return _table.TryGetValue(vi, out zh) && !string.IsNullOrEmpty(zh) ? zh : vi;
        }

        // Trả nguyên xâu, không dịch.
        public static string N(string vi) => vi;

        // Dịch cả mảng một lần và cache theo chính đối tượng mảng gốc.
        public static string[] Array(string[] vi)
        {
            if (_table == null || vi == null) return vi;
            string[] done;
            // The cache is keyed by array reference, so it helps with static arrays passed
            // repeatedly. Two arrays with equal contents get separate entries, and a change made
            // to a source array after its first lookup is not seen until the next Use.
            if (_arrays.TryGetValue(vi, out done)) return done;
            done = new string[vi.Length];
            for (int i = 0; i < vi.Length; i++) done[i] = T(vi[i]);
            _arrays[vi] = done;
            // Every later call with the same source array returns this same cached array instance.
            return done;
        }

        // Dịch mẫu định dạng rồi mới chèn đối số.
        public static string F(string viFormat, params object[] args)
        {
            // The format is looked up as a whole before substitution, so table keys must contain
            // the {n} holes exactly as written in code.
            string format = T(viFormat);
            try { return string.Format(CultureInfo.CurrentCulture, format, args); }
            // Bản dịch hỏng chỗ giữ chỗ thì dùng mẫu tiếng Việt; hỏng nốt thì
            // trả nguyên mẫu.
            catch (FormatException) {
                try { return string.Format(CultureInfo.CurrentCulture, viFormat, args); }
                catch (FormatException) { return viFormat; }
            }
        }

        // ================================================================
        // Xâu do SERVER gửi xuống.
        // ================================================================
        // Khớp nguyên xâu khi có; không thì thử các mẫu có chỗ giữ chỗ {n}.
        public static string Server(string text)
        {
            if (_table == null || string.IsNullOrEmpty(text)) return text;
            string zh;
            if (_table.TryGetValue(text, out zh) && !string.IsNullOrEmpty(zh)) return zh;
            // Xâu nhiều dòng thì dịch TỪNG DÒNG.
            if (text.IndexOf('\n') >= 0)
            {
                // Each line has a trailing '\r' trimmed before lookup. A translated line replaces
                // the original and so loses its '\r'; an unchanged line keeps it.
                string[] lines = text.Split('\n');
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    string raw = lines[i].TrimEnd('\r');
                    // Empty lines skip the lookup.
                    string line = raw.Length == 0 ? raw : ServerLine(raw);
                    // ServerLine returns its own argument when nothing matches, so a reference
                    // comparison tells whether the line was translated.
                    if (!ReferenceEquals(line, raw)) { lines[i] = line; changed = true; }
                }
                // If no line changed, the original string instance is returned.
                return changed ? string.Join("\n", lines) : text;
            }
            return ServerLine(text);
        }

        private static string ServerLine(string text)
        {
            string zh;
            // Cả xâu khớp nguyên.
            if (_table.TryGetValue(text, out zh) && !string.IsNullOrEmpty(zh)) return zh;
            // Reached only from Server after its null check, so _table is non-null here.
            if (_patterns == null) _patterns = BuildPatterns(_table);
            // Patterns are sorted heaviest first, and the first match wins. With keys "{0} gold"
            // (weight 5) and "Lost {0} gold" (weight 10), the text "Lost 5 gold" is taken by the
            // second key, although the first would also match with h0 = "Lost 5".
            foreach (Pattern pattern in _patterns)
            {
                // The fixed text before the first hole is a cheap filter tried before the regex. A
                // pattern that starts with a hole has an empty prefix and is always tried.
                if (pattern.Prefix.Length == 0 || text.StartsWith(pattern.Prefix, StringComparison.Ordinal))
                {
                    Match m = pattern.Regex.Match(text);
                    if (!m.Success) continue;
                    // Holes is the highest index plus one, so a key that uses only {1} still gets
                    // two arguments; group h0 then does not exist, fails, and becomes "".
                    object[] args = new object[pattern.Holes];
                    for (int i = 0; i < pattern.Holes; i++)
                    {
                        Group g = m.Groups["h" + i];
                        // Each captured piece also goes through T, so a captured name that has its
                        // own table entry is translated as well.
                        args[i] = g.Success ? T(g.Value) : "";
                    }
                    // A translation that refers to an index beyond the key's holes, such as {2}
                    // for a two-hole key, throws here and the untranslated text is returned.
                    try { return string.Format(CultureInfo.CurrentCulture, StripFormats(pattern.Translation), args); }
                    catch (FormatException) { return text; }
                }
            }
            return text;
        }

        // Dựng regex từ các mục bảng có chỗ giữ chỗ {n}; mẫu có nhiều chữ cố
        // định hơn được thử trước.
        private static List<Pattern> BuildPatterns(Dictionary<string, string> table)
        {
            List<Pattern> patterns = new List<Pattern>();
            foreach (KeyValuePair<string, string> entry in table)
            {
                string vi = entry.Key;
                // Only entries whose key contains '{' and whose value is non-empty can become
                // patterns.
                if (vi.IndexOf('{') < 0 || string.IsNullOrEmpty(entry.Value)) continue;
                MatchCollection holes = Hole.Matches(vi);
                if (holes.Count == 0) continue;
                // For the key "Lv {0} / {1}" the regex is ^, the escaped "Lv ", group h0, the
                // escaped " / ", group h1, and $, giving prefix "Lv ", Weight 6 and Holes 2.
                StringBuilder pattern = new StringBuilder("^");
                int held = 0;
                int last = -1;
                int literal = 0;
                HashSet<int> backrefs = new HashSet<int>();
                string prefix = null;
                foreach (Match hole in holes)
                {
                    // Doubled braces are turned back into single ones before escaping, so the
                    // regex matches braces as they appear in formatted text.
                    string chunk = Unbrace(vi.Substring(held, hole.Index - held));
                    if (prefix == null) prefix = chunk;
                    literal += chunk.Length;
                    pattern.Append(Regex.Escape(chunk));
                    // Capture groups are lazy and need at least one character, so the anchors and
                    // the fixed text between holes decide where each capture ends.
                    int index = int.Parse(hole.Groups[1].Value, CultureInfo.InvariantCulture);
                    // Cùng một đối số xuất hiện hai lần phải khớp cùng một
                    // chuỗi — backreference.
                    if (backrefs.Add(index)) pattern.Append("(?<h").Append(index).Append(">.+?)");
                    else pattern.Append("\\k<h").Append(index).Append('>');
                    if (index > last) last = index;
                    held = hole.Index + hole.Length;
                }
                string tail = Unbrace(vi.Substring(held));
                // The total count of fixed characters decides both whether the entry is kept and
                // its Weight: "{0}" has 0 and "{0}:" has 1, so both are dropped.
                literal += tail.Length;
                pattern.Append(Regex.Escape(tail)).Append('$');
                // Mẫu gần như toàn chỗ giữ chỗ khớp mọi thứ — bỏ.
                if (literal < 2) continue;
                // Singleline lets captures span newlines; CultureInvariant keeps matching
                // independent of the current culture.
                patterns.Add(new Pattern
                {
                    Regex = new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant),
                    Prefix = prefix ?? "",
                    Holes = last + 1,
                    Weight = literal,
                    Translation = entry.Value,
                });
            }
            // Heaviest first; entries of equal weight have no guaranteed order relative to each
            // other.
            patterns.Sort((a, b) => b.Weight.CompareTo(a.Weight));
            return patterns;
        }

        /// <summary>
        /// Turns format-string brace escapes into the literal braces that formatted output
        /// contains.
        /// </summary>
        private static string Unbrace(string s) => s.Replace("{{", "{").Replace("}}", "}");

        // Bỏ căn lề và định dạng của chỗ giữ chỗ: "{0,5:N0}" thành "{0}".
        private static string StripFormats(string format) =>
            Hole.Replace(format, m => "{" + m.Groups[1].Value + "}");

        // ================================================================
        // Dịch các trường hiển thị trong một xâu JSON.
        // ================================================================
        public static string Json(string json)
        {
            // Returns the same instance when translation is off.
            if (_table == null || string.IsNullOrEmpty(json)) return json;
            return LocJson.Rewrite(json, T);
        }

        // ------------------------------------------------------------
        // Tệp bảng dịch: object JSON phẳng `"khoá": "giá trị"`, báo lỗi kèm
        // vị trí ký tự.
        public static Dictionary<string, string> ParseTable(string json, Dictionary<string, string> into = null)
        {
            // Passing into merges several files into one table; a later key replaces an earlier
            // one.
            Dictionary<string, string> table = into ?? new Dictionary<string, string>(StringComparer.Ordinal);
            // Null or empty text adds nothing and is not an error.
            if (string.IsNullOrEmpty(json)) return table;
            int i = 0;
            Skip(json, ref i);
            if (i >= json.Length || json[i] != '{')
                throw new FormatException("bảng dịch phải là một object JSON");
            i++;
            for (;;)
            {
                Skip(json, ref i);
                // Also reached right after a comma, so a comma directly before the closing brace
                // is accepted.
                if (i < json.Length && json[i] == '}') break;
                string key = LocJson.ReadString(json, ref i);
                Skip(json, ref i);
                if (i >= json.Length || json[i] != ':')
                    throw new FormatException("thiếu ':' trong bảng dịch ở ký tự " + i);
                i++;
                Skip(json, ref i);
                // Values must be strings as well; LocJson.ReadString throws FormatException for
                // any other value.
                string value = LocJson.ReadString(json, ref i);
                // Empty values are skipped, so they never override an earlier non-empty
                // translation.
                if (!string.IsNullOrEmpty(value)) table[key] = value;
                Skip(json, ref i);
                if (i < json.Length && json[i] == ',') { i++; continue; }
                break;
            }
            // Reached when no comma follows a value; anything other than '}' there is an error.
            if (i >= json.Length || json[i] != '}')
                throw new FormatException("bảng dịch hỏng ở ký tự " + i);
            return table;
        }

        /// <summary>
        /// char.IsWhiteSpace accepts more characters than JSON whitespace does.
        /// </summary>
        private static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        /// <summary>
        /// One table entry compiled for matching. Prefix is the fixed text before the first hole,
        /// Holes is the argument count, Weight is the number of fixed characters used for ordering,
        /// and Translation is the raw target format.
        /// </summary>
        private sealed class Pattern
        {
            public Regex Regex;
            public string Prefix;
            public int Holes;
            public int Weight;
            public string Translation;
        }

        /// <summary>
        /// Matches a composite-format placeholder: group 1 is the index, followed by an optional
        /// ",alignment" and ":format". For "{0,5:N0}", group 1 is "0".
        /// </summary>
        private static readonly Regex Hole = new Regex(@"\{(\d+)(,[^}:]*)?(:[^}]*)?\}");
        /// <summary>
        /// Keyed by array reference, because string[] does not override equality; cleared by Use.
        /// </summary>
        private static readonly Dictionary<string[], string[]> _arrays = new Dictionary<string[], string[]>();
    }

    // Duyệt JSON và dịch giá trị chuỗi ở các trường hiển thị.
    public static class LocJson
    {
        // Khoá có giá trị chuỗi cần dịch.
        public static readonly HashSet<string> DisplayFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "name", "description", "offer", "progress", "done", "hello", "mountName",
        };
        // Khoá mà mọi chuỗi lồng bên trong đều cần dịch.
        public static readonly HashSet<string> DisplayContainers = new HashSet<string>(StringComparer.Ordinal)
        {
            "text",
        };

        /// <summary>
        /// Translations are spliced into a copy of the text between untouched spans. The builder is
        /// created only at the first change, so if map changes nothing the original instance is
        /// returned. When map returns null or the same text, that literal stays as it was.
        /// </summary>
        public static string Rewrite(string json, Func<string, string> map)
        {
            StringBuilder output = null;
            int copied = 0;
            Walk(json, (start, end, value) =>
            {
                string translated = map(value);
                if (translated == null || string.Equals(translated, value, StringComparison.Ordinal)) return;
                if (output == null) output = new StringBuilder(json.Length + json.Length / 4);
                // Spans arrive in increasing order, so copied only moves forward. start is the
                // opening quote and end is just past the closing quote, so the whole literal is
                // replaced by the re-escaped translation.
                output.Append(json, copied, start - copied);
                Escape(translated, output);
                copied = end;
            });
            if (output == null) return json;
            output.Append(json, copied, json.Length - copied);
            return output.ToString();
        }

        // Gọi visit cho mỗi chuỗi hiển thị có chữ cái, kèm vị trí đầu và cuối
        // của chuỗi trong JSON.
        public static void Walk(string json, Action<int, int, string> visit)
        {
            // Three parallel stacks, one entry per open container: whether it is an object, which
            // key governs it, and whether it sits under a display container. The scan does not
            // validate the JSON; it only tracks brackets, commas, colons and strings.
            List<bool> objects = new List<bool>();
            List<string> keys = new List<string>();
            List<bool> display = new List<bool>();
            bool expectKey = false;
            string pendingKey = null;
            int i = 0;
            while (i < json.Length)
            {
                char c = json[i];
                switch (c)
                {
                    case '{':
                    case '[':
                        int depth = objects.Count;
                        // A child of an object takes the key just read, while a child of an array
                        // takes the array's own key, so in {"items":[{"name":"x"}]} the inner
                        // object is governed by "items".
                        string inherited = depth == 0 ? null : (objects[depth - 1] ? pendingKey : keys[depth - 1]);
                        // Display status passes down: once under a "text" key, every nested
                        // container counts as display. The outermost container never does.
                        bool shown = depth > 0 && (display[depth - 1]
                            || (inherited != null && DisplayContainers.Contains(inherited)));
                        objects.Add(c == '{');
                        keys.Add(inherited);
                        display.Add(shown);
                        expectKey = c == '{';
                        pendingKey = null;
                        i++;
                        break;
                    case '}':
                    case ']':
                        int close = objects.Count;
                        if (close > 0) { objects.RemoveAt(close - 1); keys.RemoveAt(close - 1); display.RemoveAt(close - 1); }
                        expectKey = false;
                        pendingKey = null;
                        i++;
                        break;
                    case ',':
                        // A comma inside an object means a key comes next; inside an array it does
                        // not.
                        expectKey = objects.Count > 0 && objects[objects.Count - 1];
                        if (expectKey) pendingKey = null;
                        i++;
                        break;
                    case ':':
                        expectKey = false;
                        i++;
                        break;
                    case '"':
                        int start = i;
                        // ReadString handles escaped quotes, so a \" inside a value cannot end the
                        // string early.
                        string value = ReadString(json, ref i);
                        int depth2 = objects.Count;
                        // A string in key position is only remembered. A string at the root,
                        // outside any container, is never visited.
                        if (expectKey) pendingKey = value;
                        else if (depth2 > 0)
                        {
                            // Array elements are judged by the array's key: in
                            // {"name":["Sword","Axe"]} both elements are checked against "name".
                            string key = objects[depth2 - 1] ? pendingKey : keys[depth2 - 1];
                            if ((display[depth2 - 1] || (key != null && DisplayFields.Contains(key))) && HasLetter(value))
                                visit(start, i, value);
                        }
                        break;
                    // Numbers, literals and whitespace are passed over one character at a time.
                    default:
                        i++;
                        break;
                }
            }
        }

        // Bỏ qua chuỗi chỉ có số, id hay dấu câu.
        private static bool HasLetter(string s)
        {
            foreach (char c in s) if (char.IsLetter(c)) return true;
            return false;
        }

        /// <summary>
        /// Lenient reader, called with i on the opening quote; it returns with i just past the
        /// closing quote. Without escapes the result is a plain Substring, and the builder is
        /// created only at the first backslash.
        /// </summary>
        public static string ReadString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("cần chuỗi JSON ở ký tự " + i);
            i++;
            StringBuilder sb = null;
            int chunk = i;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '"') { string done = sb == null ? s.Substring(chunk, i - chunk) : sb.Append(s, chunk, i - chunk).ToString(); i++; return done; }
                if (c == '\\')
                {
                    if (sb == null) sb = new StringBuilder();
                    sb.Append(s, chunk, i - chunk); i++;
                    if (i >= s.Length) break;
                    char e = s[i];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            // i is on the u, and the four hex digits sit at i+1 through i+4.
                            if (i + 4 >= s.Length) throw new FormatException("\\u hỏng ở ký tự " + i);
                            sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        // Any other escaped character, including \", \\ and \/, is copied as
                        // itself.
                        default: sb.Append(e); break;
                    }
                    i++;
                    chunk = i;
                    continue;
                }
                i++;
            }
            throw new FormatException("chuỗi JSON không đóng");
        }

        /// <summary>
        /// Writes value as a quoted JSON literal; characters outside ASCII are written as they are.
        /// </summary>
        public static void Escape(string value, StringBuilder output)
        {
            output.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': output.Append("\\\""); continue;
                    case '\\': output.Append("\\\\"); continue;
                    case '\n': output.Append("\\n"); continue;
                    case '\r': output.Append("\\r"); continue;
                    case '\t': output.Append("\\t"); continue;
                    case '\v': case '\f': break;
                }
                if (c < 0x20) output.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else output.Append(c);
            }
            output.Append('"');
        }
    }
}
