// Stand-in for the Unity engine: how big text comes out. There are no real fonts here, so every glyph gets a
// width from its kind (narrow, average, wide East-Asian, zero for combining marks) at the font size, and lines
// are 1.2 font sizes apart. IMGUI's CalcSize/CalcHeight and TextMeshPro's layout both measure with this.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    internal static class TextMetrics
    {
        internal const int DefaultFontSize = 13;

        internal static float LineHeight(float size) { return (float)Math.Ceiling(size * 1.2f); }

        internal static float CharWidth(char c, float size)
        {
            if (c == '\n' || c == '\r') return 0f;
            UnicodeCategory category = char.GetUnicodeCategory(c);
            if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.EnclosingMark || category == UnicodeCategory.Format) return 0f;
            if (c == ' ') return size * 0.28f;
            if (c == '\t') return size * 1.12f;
            if (IsWide(c) || (c >= 0xE000 && c <= 0xF8FF)) return size;
            if ("iIl.,:;'!|".IndexOf(c) >= 0) return size * 0.28f;
            if ("mwMW".IndexOf(c) >= 0) return size * 0.85f;
            return size * 0.55f;
        }

        static bool IsWide(char c)
        {
            return (c >= 0x1100 && c <= 0x115F) || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3)
                || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60)
                || (c >= 0xFFE0 && c <= 0xFFE6) || char.IsSurrogate(c);
        }

        // Lines as index ranges into text, broken at '\n' and, when wrapWidth > 0, at the last space that fits
        // (a word longer than the line is broken where it overflows).
        internal static List<(int start, int end, float width)> Lines(string text, float size, float wrapWidth)
        {
            var lines = new List<(int, int, float)>();
            int start = 0;
            while (start <= text.Length)
            {
                int end = text.IndexOf('\n', start);
                if (end < 0) end = text.Length;
                Wrap(text, start, end, size, wrapWidth, lines);
                start = end + 1;
            }
            return lines;
        }

        static void Wrap(string text, int start, int end, float size, float wrapWidth, List<(int, int, float)> lines)
        {
            int lineStart = start;
            float width = 0f;
            int lastSpace = -1;
            float widthAtSpace = 0f;
            for (int i = start; i < end; i++)
            {
                float w = CharWidth(text[i], size);
                if (wrapWidth > 0f && width + w > wrapWidth && i > lineStart && text[i] != ' ')
                {
                    if (lastSpace > lineStart)
                    {
                        lines.Add((lineStart, lastSpace, widthAtSpace));
                        lineStart = lastSpace + 1;
                        width = Measure(text, lineStart, i, size);
                    }
                    else
                    {
                        lines.Add((lineStart, i, width));
                        lineStart = i;
                        width = 0f;
                    }
                    lastSpace = -1;
                }
                if (text[i] == ' ')
                {
                    lastSpace = i;
                    widthAtSpace = width;
                }
                width += w;
            }
            lines.Add((lineStart, end, width));
        }

        static float Measure(string text, int start, int end, float size)
        {
            float w = 0f;
            for (int i = start; i < end; i++) w += CharWidth(text[i], size);
            return w;
        }

        internal static Vector2 Size(string text, float size, float wrapWidth)
        {
            if (string.IsNullOrEmpty(text)) return new Vector2(0f, LineHeight(size));
            var lines = Lines(text, size, wrapWidth);
            float width = 0f;
            foreach (var line in lines) width = Math.Max(width, line.width);
            return new Vector2(width, lines.Count * LineHeight(size));
        }
    }
}
