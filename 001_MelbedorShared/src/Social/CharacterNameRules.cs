using System;
using System.Text;
namespace Melbedor.Shared.Social
{
    /// <summary>Quy tắc tên nhân vật dùng chung cho server và client: chữ/số, các từ cách nhau đúng một dấu cách, không có khoảng trắng đầu/cuối.</summary>
    public static class CharacterNameRules
    {
        public const int MinLength = 5;
        public const int MaxLength = 24;
        public const int MaxBytes = 48;
        public static string Normalize(string name) => (name ?? string.Empty).Trim();
        public static bool IsValid(string normalizedName)
        {
            if (normalizedName == null) return false;
            // Counts UTF-16 units, not letters.
            if (normalizedName.Length < MinLength || normalizedName.Length > MaxLength) return false;
            // 17 letters taking three UTF-8 bytes each make 51 bytes and fail here, even though
            // the length passes.
            if (Encoding.UTF8.GetByteCount(normalizedName) > MaxBytes) return false;
            // Starting true rejects a leading space and a double space; the final return rejects a
            // trailing one.
            bool previousWasSpace = true;
            foreach (char ch in normalizedName)
            {
                bool separator = ch == ' ';
                if (separator && previousWasSpace) return false;
                // Combining accent marks and surrogate halves are not letters, so decomposed
                // accents and emoji fail.
                if (!separator && !char.IsLetterOrDigit(ch)) return false;
                previousWasSpace = separator;
            }
            return !previousWasSpace;
        }
    }
}
