// Stand-in for the Unity engine: GUIStyle, how a control looks. It is held, not drawn; CalcSize and CalcHeight
// measure text with the stand-in's glyph metrics (font size 0 means the default 13), padding and fixed sizes
// included. Draw notes the text as drawn on Repaint.
namespace UnityEngine
{
    public sealed class GUIStyle
    {
        static GUIStyle s_None;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = other.border.Copy();
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            alignment = other.alignment;
            clipping = other.clipping;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            wordWrap = other.wordWrap;
        }

        public static GUIStyle none
        {
            get
            {
                if (s_None == null) s_None = new GUIStyle();
                return s_None;
            }
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public TextClipping clipping { get; set; } = TextClipping.Overflow;
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public bool wordWrap { get; set; }

        /// <summary>
        /// Only fontSize feeds the measurement. Unlike Unity, fontStyle, the skin's font and
        /// clipping never change the width or height that CalcSize and CalcHeight give.
        /// </summary>
        float Size { get { return fontSize > 0 ? fontSize : TextMetrics.DefaultFontSize; } }

        public float lineHeight { get { return TextMetrics.LineHeight(Size); } }

        public Vector2 CalcSize(GUIContent content)
        {
            Vector2 text = TextMetrics.Size(content != null ? content.text : "", Size, 0f);
            float w = fixedWidth > 0f ? fixedWidth : text.x + padding.horizontal;
            float h = fixedHeight > 0f ? fixedHeight : text.y + padding.vertical;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            float wrap = wordWrap ? System.Math.Max(1f, width - padding.horizontal) : 0f;
            return TextMetrics.Size(content != null ? content.text : "", Size, wrap).y + padding.vertical;
        }

        /// <summary>
        /// Unlike Unity, nothing is drawn and the hover, active and on flags are ignored. Only the
        /// text, the rectangle and the focus flag are passed on.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GuiState.Record("text", content != null ? content.text : "", position, hasKeyboardFocus);
        }

        public void Draw(Rect position, GUIContent content, int controlID)
        {
            GuiState.Record("text", content != null ? content.text : "", position, GuiState.s_KeyboardControl == controlID);
        }
    }

    /// <summary>
    /// Unlike Unity's TextAnchor, LowerLeft (6) and LowerCenter (7) are absent; the other members
    /// keep Unity's numbers.
    /// </summary>
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerRight = 8
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }
}
