// Stand-in for the Unity engine: GUISkin, the set of styles the GUI controls use. The built-in skin has Unity's
// usual layout of them (buttons centred, labels wrapping, fields clipping).
namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, there are no customStyles or settings and no GetStyle or FindStyle, so only
    /// these named styles can be reached.
    /// </summary>
    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarLeftButton { get; set; } = new GUIStyle();
        public GUIStyle horizontalScrollbarRightButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarUpButton { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton { get; set; } = new GUIStyle();

        /// <summary>
        /// Only the seven styles set here get padding, margins and alignment. The scrollbar styles
        /// keep empty defaults and font stays null, unlike Unity's built-in skin, whose scrollbars
        /// have set sizes.
        /// </summary>
        internal static GUISkin BuiltIn()
        {
            var skin = new GUISkin { name = "GameSkin" };
            skin.box = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true, padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4) };
            skin.label = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 2), margin = new RectOffset(4, 4, 2, 2) };
            skin.label.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            skin.textField = new GUIStyle { clipping = TextClipping.Clip, padding = new RectOffset(3, 3, 3, 3), margin = new RectOffset(4, 4, 2, 2) };
            skin.textArea = new GUIStyle(skin.textField) { wordWrap = true };
            skin.button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 3, 3) };
            skin.toggle = new GUIStyle { padding = new RectOffset(15, 0, 3, 0), margin = new RectOffset(4, 4, 2, 2) };
            skin.window = new GUIStyle { alignment = TextAnchor.UpperCenter, padding = new RectOffset(8, 8, 20, 8) };
            foreach (GUIStyle style in new[] { skin.box, skin.label, skin.textField, skin.textArea, skin.button, skin.toggle, skin.window })
            {
                style.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            }
            return skin;
        }

        internal override Object CloneObject()
        {
            var copy = (GUISkin)base.CloneObject();
            copy.box = new GUIStyle(box);
            copy.label = new GUIStyle(label);
            copy.textField = new GUIStyle(textField);
            copy.textArea = new GUIStyle(textArea);
            copy.button = new GUIStyle(button);
            copy.toggle = new GUIStyle(toggle);
            copy.window = new GUIStyle(window);
            copy.horizontalScrollbar = new GUIStyle(horizontalScrollbar);
            copy.horizontalScrollbarThumb = new GUIStyle(horizontalScrollbarThumb);
            copy.horizontalScrollbarLeftButton = new GUIStyle(horizontalScrollbarLeftButton);
            copy.horizontalScrollbarRightButton = new GUIStyle(horizontalScrollbarRightButton);
            copy.verticalScrollbar = new GUIStyle(verticalScrollbar);
            copy.verticalScrollbarThumb = new GUIStyle(verticalScrollbarThumb);
            copy.verticalScrollbarUpButton = new GUIStyle(verticalScrollbarUpButton);
            copy.verticalScrollbarDownButton = new GUIStyle(verticalScrollbarDownButton);
            return copy;
        }
    }
}
