// Stand-in for the Unity engine (TextMeshPro): TMP_Text, a uGUI text. It draws nothing, but it parses its rich
// text (tags hidden, <sprite> a glyph, <link> noted) and lays the characters out in its rectangle with the
// stand-in's glyph metrics, so sizes, character corners and links come out as TextMeshPro reports them.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// The text is laid out again on each textInfo read or ForceMeshUpdate call. Parse turns the
    /// rich text into the shown characters and link spans, and TextMetrics breaks them into lines.
    /// Each character then gets corners from its line's aligned left edge and its own width.
    /// TMP_InputField sets m_Field and m_IsPlaceholder to tell field text from its hint.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        const char SpriteGlyph = '\uE000';

        static readonly HashSet<string> Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "b", "i", "u", "s", "color", "size", "link", "sprite", "font", "mark", "alpha", "align", "voffset",
            "noparse", "sup", "sub", "cspace", "indent", "line-height", "lowercase", "uppercase", "smallcaps",
            "style", "material", "margin", "pos", "space", "width", "nobr", "rotate", "font-weight", "gradient", "br"
        };

        string m_Text = "";
        TMP_TextInfo m_TextInfo = new TMP_TextInfo();
        internal TMP_InputField m_Field;
        internal bool m_IsPlaceholder;

        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value ?? ""; }
        }

        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public TMP_SpriteAsset spriteAsset { get; set; }

        Material m_SharedMaterial;

        public Material fontSharedMaterial
        {
            get { return m_SharedMaterial != null ? m_SharedMaterial : font != null ? font.material : null; }
            set { m_SharedMaterial = value; }
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                ForceMeshUpdate();
                return m_TextInfo;
            }
        }

        /// <summary>
        /// Both arguments are ignored and overflowMode is never applied, so every call lays the
        /// text out again and Ellipsis cuts nothing off. TextMeshPro, by contrast, skips an
        /// inactive object unless ignoreActiveState is true and truncates overflowing text.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            var links = new List<TMP_LinkInfo>();
            string visible = Parse(m_Text, links);
            Rect rect = rectTransform.rect;
            float wrap = textWrappingMode == TextWrappingModes.Normal ? Math.Max(1f, rect.width) : 0f;
            var lines = TextMetrics.Lines(visible, fontSize, wrap);
            float lineHeight = TextMetrics.LineHeight(fontSize);
            float total = lines.Count * lineHeight;
            int bits = (int)alignment;
            // Midline is handled as plain middle. MidlineLeft (8193) sets bits 1 and 8192 but
            // neither 256 nor 1024, so it is centred on the rect exactly like Left (513).
            // TextMeshPro treats midline as its own vertical mode.
            float top = (bits & 256) != 0 ? rect.yMax
                : (bits & 1024) != 0 ? rect.yMin + total
                : rect.center.y + total * 0.5f;

            var info = new TMP_CharacterInfo[visible.Length];
            float lastX = rect.xMin;
            float lastTop = top;
            int lastLine = 0;
            int next = 0;
            for (int li = 0; li < lines.Count; li++)
            {
                var line = lines[li];
                float lineTop = top - li * lineHeight;
                float x = (bits & 1) != 0 ? rect.xMin
                    : (bits & 4) != 0 ? rect.xMax - line.width
                    : rect.center.x - line.width * 0.5f;
                // Characters between lines (a break space, a line feed) sit at the end of the line before.
                for (; next < line.start; next++) info[next] = Corners(lastX, lastX, lastTop, lineHeight, lastLine);
                for (int i = line.start; i < line.end; i++)
                {
                    float w = TextMetrics.CharWidth(visible[i], fontSize);
                    info[i] = Corners(x, x + w, lineTop, lineHeight, li);
                    x += w;
                }
                next = Math.Max(next, line.end);
                lastX = x;
                lastTop = lineTop;
                lastLine = li;
            }
            for (; next < visible.Length; next++) info[next] = Corners(lastX, lastX, lastTop, lineHeight, lastLine);

            m_TextInfo = new TMP_TextInfo
            {
                characterCount = visible.Length,
                characterInfo = info,
                linkCount = links.Count,
                linkInfo = links.ToArray()
            };
        }

        static TMP_CharacterInfo Corners(float x0, float x1, float top, float lineHeight, int line)
        {
            return new TMP_CharacterInfo
            {
                lineNumber = line,
                topLeft = new Vector3(x0, top, 0f),
                topRight = new Vector3(x1, top, 0f),
                bottomLeft = new Vector3(x0, top - lineHeight, 0f),
                bottomRight = new Vector3(x1, top - lineHeight, 0f)
            };
        }

        public Vector2 GetPreferredValues(string text)
        {
            return TextMetrics.Size(Parse(text ?? "", null), fontSize, 0f);
        }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float wrap = textWrappingMode == TextWrappingModes.Normal && width > 0f ? width : 0f;
            return TextMetrics.Size(Parse(text ?? "", null), fontSize, wrap);
        }

        // The characters as shown: tags removed (with rich text on), each <sprite> one glyph; links noted by
        // their first character and length.
        string Parse(string source, List<TMP_LinkInfo> links)
        {
            if (!richText) return source;
            var shown = new StringBuilder(source.Length);
            int linkStart = -1;
            bool noparse = false;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '<')
                {
                    int close = source.IndexOf('>', i + 1);
                    if (close > i)
                    {
                        string tag = source.Substring(i + 1, close - i - 1);
                        string name = TagName(tag);
                        bool closing = tag.StartsWith("/", StringComparison.Ordinal);
                        if (noparse && !(closing && name.Equals("noparse", StringComparison.OrdinalIgnoreCase)))
                        {
                            shown.Append(c);
                            continue;
                        }
                        if (tag.StartsWith("#", StringComparison.Ordinal) || Tags.Contains(name))
                        {
                            if (name.Equals("noparse", StringComparison.OrdinalIgnoreCase)) noparse = !closing;
                            else if (name.Equals("sprite", StringComparison.OrdinalIgnoreCase) && !closing) shown.Append(SpriteGlyph);
                            else if (name.Equals("br", StringComparison.OrdinalIgnoreCase)) shown.Append('\n');
                            else if (name.Equals("link", StringComparison.OrdinalIgnoreCase))
                            {
                                if (!closing) linkStart = shown.Length;
                                else if (linkStart >= 0)
                                {
                                    if (links != null) links.Add(new TMP_LinkInfo { linkTextfirstCharacterIndex = linkStart, linkTextLength = shown.Length - linkStart });
                                    linkStart = -1;
                                }
                            }
                            i = close;
                            continue;
                        }
                    }
                }
                shown.Append(c);
            }
            return shown.ToString();
        }

        static string TagName(string tag)
        {
            string t = tag.TrimStart('/');
            int end = 0;
            while (end < t.Length && t[end] != '=' && t[end] != ' ') end++;
            return t.Substring(0, end);
        }

        // The text as a reader sees it, for the screen record (a sprite shows as □).
        internal string VisibleText()
        {
            return Parse(m_Text, null).Replace(SpriteGlyph, '\u25A1');
        }

        internal string InputFieldKind()
        {
            if (m_Field != null) return m_IsPlaceholder ? "ugui-hint" : "ugui-field";
            return "ugui";
        }

        internal bool InInputFocus() { return m_Field != null && !m_IsPlaceholder && m_Field.isFocused; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
