using System.Collections.Generic;
using System.IO;
using System;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;
using System.Text;
namespace Melbedor.Shared.Social
{
    /// <summary>Chặn từ bậy ghi trong config/chat_filter.json — dùng chung cho server và
    /// client, để người gõ thấy ngay "***" y như server sẽ che. Danh sách "reserved" là
    /// những chữ không được xuất hiện trong tên.</summary>
    public sealed class ChatFilter
    {
        public const string FileName = "config/chat_filter.json";

        /// <summary>Số ký tự tối đa được phép chèn giữa các chữ cái của cùng một từ cấm — đủ chặn
        /// kiểu "x.x.x" / "x-x-x" mà không thành che luôn cả câu nói của người viết.</summary>
        private const int MaxGap = 2;

        private readonly List<string> _words;
        private readonly List<string> _reserved;

        private ChatFilter(List<string> words, List<string> reserved)
        {
            // Khớp dài trước để không bỏ sót phần đuôi của từ cấm dài hơn.
            words.Sort((a, b) => b.Length.CompareTo(a.Length));
            // Among words of equal length the order is unspecified, because List.Sort is not
            // stable.
            _words = words;
            _reserved = reserved;
        }

        public int WordCount => _words.Count;

        public static ChatFilter LoadFromFile(string path)
        {
            if (!File.Exists(path))
                throw new ConfigException(FileName, "không tìm thấy file: " + path);
            // Errors name FileName, not the given path.
            return Parse(File.ReadAllText(path));
        }

        public static ChatFilter Parse(string json, string origin = null)
        {
            string name = origin ?? FileName;
            JsonValue root = ConfigReader.ParseObject(name, json);
            List<string> words = ReadList(name, root, "words");
            var reserved = new List<string>();
            // "words" is required; "reserved" is optional.
            if (root.Member("reserved") != null)
                reserved = ReadList(name, root, "reserved");
            return new ChatFilter(words, reserved);
        }

        /// <summary>Dựng bộ lọc từ danh sách có sẵn (vd bản đồng bộ trên client). Mỗi từ được
        /// thu gọn như <see cref="Compact"/>; từ rỗng sau khi thu gọn thì bỏ.</summary>
        public static ChatFilter FromWords(IEnumerable<string> words, IEnumerable<string> reserved = null)
        {
            // Unlike ReadList, duplicates are kept.
            var list = new List<string>();
            foreach (string w in words)
            {
                string key = Compact(w);
                if (key.Length > 0) list.Add(key);
            }
            var reservedList = new List<string>();
            if (reserved != null)
            {
                foreach (string r in reserved)
                {
                    string key = Compact(r);
                    if (key.Length > 0) reservedList.Add(key);
                }
            }
            return new ChatFilter(list, reservedList);
        }

        private static List<string> ReadList(string fileName, JsonValue root, string listName)
        {
            var list = new List<string>();
            var have = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonValue it in ConfigReader.RequireArray(fileName, root, listName).Items())
            {
                if (it.Kind != JsonKind.String)
                    throw new ConfigException(fileName, "\"" + listName + "\" chỉ chứa chuỗi", it.Line);
                // Entries are stored compacted, so a listed phrase with spaces or punctuation
                // matches as one run of letters.
                string key = Compact(it.AsString());
                if (key.Length == 0) continue;
                if (have.Add(key)) list.Add(key);
            }
            return list;
        }

        /// <summary>Trả bản sao đã thay từng chữ thuộc từ bị cấm bằng <c>*</c>. Không đổi độ
        /// dài chuỗi, không xoá khoảng trắng — báo cho người viết biết dòng của họ đã bị sửa,
        /// nhưng vẫn nói tiếp được.</summary>
        public string Mask(string text)
        {
            // Null gives "". With no words the text comes back as given, not normalized, and
            // IsDirty is false.
            if (string.IsNullOrEmpty(text) || _words.Count == 0) return text ?? "";
            // Letter indices refer to this NFC form, so the result is built from it and its length
            // can differ from the input's.
            string source = text.Normalize(NormalizationForm.FormC);
            List<Letter> letters = Letters(source);
            if (letters.Count == 0) return source;

            char[] copy = null;
            for (int i = 0; i < letters.Count;)
            {
                int end = MatchAt(source, letters, i);
                if (end < 0) { i++; continue; }
                // Copied only on the first hit, so clean text returns without a new array.
                if (copy == null) copy = source.ToCharArray();
                int first = letters[i].Index, last = letters[end].Index;
                // Punctuation in gaps is masked along with the word, but whitespace is kept: "x.x
                // x" against "xxx" becomes "*** *".
                for (int k = first; k <= last; k++)
                    if (!char.IsWhiteSpace(copy[k])) copy[k] = '*';
                // Resumes after the match, so matches never overlap.
                i = end + 1;
            }
            return copy == null ? source : new string(copy);
        }

        /// <summary>Có chữ nào bị <see cref="Mask"/> che không.</summary>
        public bool IsDirty(string text)
            => _words.Count > 0 && !string.Equals(Mask(text), (text ?? "").Normalize(NormalizationForm.FormC), StringComparison.Ordinal);

        /// <summary>Tên hợp lệ khi không chứa từ cấm và dạng thu gọn (<see cref="Compact"/>)
        /// không chứa chữ nào trong danh sách "reserved". Tên rỗng coi là sạch.</summary>
        public bool IsCleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (IsDirty(name)) return false;
            string compact = Compact(name);
            // Reserved words hit anywhere in the compacted name, with no word boundary: "gm"
            // rejects "My GM".
            for (int i = 0; i < _reserved.Count; i++)
                if (compact.IndexOf(_reserved[i], StringComparison.Ordinal) >= 0) return false;
            return true;
        }

        private static List<Letter> Letters(string source)
        {
            var list = new List<Letter>(source.Length);
            for (int i = 0; i < source.Length; i++)
                if (char.IsLetterOrDigit(source[i])) list.Add(new Letter { Folded = Fold(source[i]), Index = i });
            return list;
        }

        /// <summary>Từ bị cấm bắt đầu tại <c>letters[k]</c> không, với khoảng chèn giữa các
        /// chữ không quá <see cref="MaxGap"/>. Khớp dài nhất trước (đã sắp ở ctor).</summary>
        private int MatchAt(string source, List<Letter> letters, int k)
        {
            int start = letters[k].Index;
            // A word must start, and further down end, at a boundary in the source text, so a
            // banned word inside a longer word is not masked.
            if (start > 0 && char.IsLetterOrDigit(source[start - 1])) return -1;
            for (int w = 0; w < _words.Count; w++)
            {
                string word = _words[w];
                // Needs as many letters left as the word has.
                if (k + word.Length > letters.Count) continue;
                bool same = true;
                for (int c = 0; c < word.Length; c++)
                {
                    Letter li = letters[k + c];
                    if (li.Folded != word[c]) { same = false; break; }
                    // The gap counts characters between two matched letters: "x--x" (2) still
                    // matches, "x---x" (3) does not. Spaces count too, so "x x x" matches "xxx".
                    if (c > 0 && li.Index - letters[k + c - 1].Index - 1 > MaxGap) { same = false; break; }
                }
                if (!same) continue;
                int end = letters[k + word.Length - 1].Index;
                // If the run continues into a letter, shorter words are still tried.
                if (end + 1 < source.Length && char.IsLetterOrDigit(source[end + 1])) continue;
                return k + word.Length - 1;
            }
            return -1;
        }

        /// <summary>Về chữ thường, và đưa "đ" về "d" — <c>char.ToLowerInvariant</c> không
        /// tự làm việc này.</summary>
        private static char Fold(char c)
        {
            // Other accents are kept: "á" does not fold to "a".
            c = char.ToLowerInvariant(c);
            return c == '\u0111' ? 'd' : c;
        }

        /// <summary>Bỏ mọi dấu câu/khoảng/ký tự phân cách, chỉ giữ chữ và số đã gộp hoa thường.</summary>
        public static string Compact(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string source = text.Normalize(NormalizationForm.FormC);
            var sb = new StringBuilder(source.Length);
            for (int i = 0; i < source.Length; i++)
            {
                if (!char.IsLetterOrDigit(source[i])) continue;
                sb.Append(Fold(source[i]));
            }
            return sb.ToString();
        }

        /// <summary>Không có từ nào — dùng cho client chưa đồng bộ xong văn bản hoặc mọi trường
        /// hợp thiếu file, để không tự bịa kiểm duyệt thay người chơi.</summary>
        public static readonly ChatFilter Empty = new ChatFilter(new List<string>(), new List<string>());

        private struct Letter
        {
            public char Folded;
            public int Index;
        }
    }
}
