using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>
    /// Shared IMGUI skin: dark wooden panels, gold-framed text fields and scroll bars, and
    /// bundled button art.
    /// </summary>
    public static class UiSkin
    {
        // Panel fill: a dark, opaque woody brown.
        private static readonly Color Fill = new Color(0.20f, 0.13f, 0.08f, 0.96f);
        private static readonly Color Gold = new Color(0.93f, 0.66f, 0.24f, 1f);
        private static readonly Color Dark = new Color(0.10f, 0.05f, 0.02f, 1f);
        // Slightly lighter fill for inner boxes (lists, slots), so they read against the panel.
        private static readonly Color BoxFill = new Color(0.27f, 0.18f, 0.11f, 0.92f);
        private static readonly Color Cream = new Color(1.00f, 0.93f, 0.78f, 1f);
        // Dark brown ink, used for the text of pressed buttons.
        private static readonly Color Ink = new Color(0.25f, 0.13f, 0.04f, 1f);
        // Sepia washes for boxes drawn on the parchment skin.
        private static readonly Color PaperBox = new Color(0.45f, 0.30f, 0.14f, 0.16f);
        private static readonly Color PaperBoxEdge = new Color(0.37f, 0.24f, 0.10f, 0.55f);

        /// <summary>
        /// Built on the first Get() and then returned unchanged, so later edits to GUI.skin never
        /// reach it.
        /// </summary>
        private static GUISkin _skin;

        /// <summary>
        /// These are the 9-slice borders. FieldBorder 4 equals Framed's outline, two-pixel band and
        /// inner outline, so only the fill stretches. BoxBorder 2 covers Plain's outline plus one
        /// fill pixel.
        /// </summary>
        public const int BoxBorder = 2;
        public const int ButtonBorder = 3;
        public const int FieldBorder = 4;

        private static Texture2D _box;
        private static Texture2D _field;
        private static Font _font;
        private static Font _defaultFont;

        public static GUISkin Get()
        {
            if (_skin != null) return _skin;

            // Copies whichever skin is active at the first call, so the built-in skin itself is
            // left unmodified.
            _skin = Object.Instantiate(GUI.skin);
            _skin.name = "MelbedorSkin";
            // Recorded before the font is replaced so that SetFont(null) can return to it. The
            // built-in font covers a skin that has none.
            _defaultFont = _skin.font;
            if (_defaultFont == null)
                _defaultFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _skin.font = EffectiveFont;

            // Windows draw no background of their own.
            var clear = Solid(new Color(0f, 0f, 0f, 0f));
            _skin.window.normal.background = clear;
            _skin.window.onNormal.background = clear;
            _skin.window.focused.background = clear;
            _skin.window.onFocused.background = clear;
            _skin.window.border = new RectOffset(4, 4, 4, 4);
            _skin.window.normal.textColor = Cream;
            _skin.window.onNormal.textColor = Cream;

            // Box (and the ScrollView that inherits it) draws the panels; Button draws the bundled
            // button art, and keeps Unity's own look when either texture is missing.
            _skin.box.normal.background = BoxTexture;
            _skin.box.border = new RectOffset(BoxBorder, BoxBorder, BoxBorder, BoxBorder);

            var button = ButtonTexture;
            var buttonPressed = ButtonPressedTexture;
            // Both textures are required. With either one missing, the button style stays wholly
            // Unity's and is never half-skinned.
            if (button != null && buttonPressed != null)
            {
                var b = _skin.button;
                b.normal.background = button;
                b.hover.background = button;
                b.focused.background = button;
                // Pressed and every on-state (a toggled button) share the pressed art. Their text
                // is Ink so it reads on that art.
                b.active.background = buttonPressed;
                b.onNormal.background = buttonPressed;
                b.onHover.background = buttonPressed;
                b.onActive.background = buttonPressed;
                b.onFocused.background = buttonPressed;
                b.border = new RectOffset(ButtonBorder, ButtonBorder, ButtonBorder, ButtonBorder);
                b.normal.textColor = Cream;
                b.hover.textColor = Cream;
                b.focused.textColor = Cream;
                b.active.textColor = Ink;
                b.onNormal.textColor = Ink;
                b.onHover.textColor = Ink;
                b.onActive.textColor = Ink;
                b.onFocused.textColor = Ink;
            }

            // Text fields use a procedural thin gold frame.
            var field = FieldTexture;
            // Every state uses the same texture, so a focused field differs only by its white
            // text.
            _skin.textField.normal.background = field;
            _skin.textField.hover.background = field;
            _skin.textField.focused.background = field;
            _skin.textField.onNormal.background = field;
            _skin.textField.border = new RectOffset(FieldBorder, FieldBorder, FieldBorder, FieldBorder);
            _skin.textField.normal.textColor = Cream;
            _skin.textField.focused.textColor = Color.white;
            _skin.textField.hover.textColor = Cream;

            // Hovering a toggle or label keeps its normal text colour.
            _skin.toggle.hover.textColor = _skin.toggle.normal.textColor;
            _skin.toggle.onHover.textColor = _skin.toggle.onNormal.textColor;
            _skin.label.hover.textColor = _skin.label.normal.textColor;

            // Paper() copies this finished skin, so fonts and scroll bars set here land in both
            // skins.
            ApplyFonts(_skin);
            ApplyScrollbars(_skin);

            return _skin;
        }

        // The body face. Null keeps Unity's default.
        public static void SetFont(Font font)
        {
            // Both cached skins are updated in place. Paper copied the font when it was created
            // and would otherwise keep the old one. Before Get() runs, only _font is stored, and
            // Get() picks it up.
            _font = font;
            if (_skin != null) _skin.font = EffectiveFont;
            if (_paper != null) _paper.font = EffectiveFont;
        }

        private static Font EffectiveFont => _font != null ? _font : _defaultFont;

        // A sibling of Get()'s skin for controls drawn directly onto the parchment, with ink-coloured
        // text and a sepia box.
        private static GUISkin _paper;

        public static GUISkin Paper()
        {
            if (_paper != null) return _paper;

            // Because it copies the finished main skin, it inherits the buttons, fields and scroll
            // bars. Later changes to the main skin reach it only through SetFont.
            _paper = Object.Instantiate(Get());
            _paper.name = "MelbedorPaperSkin";
            _paper.label.normal.textColor = UiInk.Text;
            _paper.label.hover.textColor = UiInk.Text;
            _paper.toggle.normal.textColor = UiInk.Text;
            _paper.toggle.onNormal.textColor = UiInk.Text;
            _paper.toggle.hover.textColor = UiInk.Text;
            _paper.toggle.onHover.textColor = UiInk.Text;
            // The translucent sepia fill and edge let the parchment show through boxes.
            _paper.box.normal.background = Plain(PaperBox, PaperBoxEdge);
            _paper.box.normal.textColor = UiInk.Text;
            return _paper;
        }

        /// <summary>Whether the current IMGUI pass is running under <see cref="Paper"/>.</summary>
        public static bool PaperActive => _paper != null
            && ReferenceEquals(GUI.skin, _paper);

        private static void ApplyFonts(GUISkin skin)
        {
            // Text fields and text areas get the size but stay regular weight. The other listed
            // styles are bold.
            var styles = new[]
            {
                skin.label, skin.button, skin.box, skin.window, skin.toggle, skin.textField, skin.textArea,
            };
            foreach (var s in styles)
            {
                s.fontSize = 14;
                if (s != skin.textField && s != skin.textArea) s.fontStyle = FontStyle.Bold;
            }

            // Labels drop their vertical padding; horizontal padding is kept.
            skin.label.padding = new RectOffset(
                skin.label.padding.left, skin.label.padding.right, 0, 0);
        }

        private static void ApplyScrollbars(GUISkin skin)
        {
            // Smaller, flat bars; the thumb is a gold-bordered slab on a dark track.
            var track = Solid(new Color(0.08f, 0.05f, 0.03f, 0.85f));
            // The thumb fill is 85% of the gold, inside a full-gold band and a dark outline.
            var thumb = Framed(new Color(Gold.r * 0.85f, Gold.g * 0.85f, Gold.b * 0.85f, 1f), Gold, Dark);

            skin.verticalScrollbar.normal.background = track;
            skin.verticalScrollbar.fixedWidth = 8f;
            skin.verticalScrollbar.border = new RectOffset(0, 0, 0, 0);
            skin.verticalScrollbar.margin = new RectOffset(2, 0, 0, 0);
            // Clear default padding around the track.
            skin.verticalScrollbar.padding = new RectOffset(0, 0, 0, 0);

            skin.verticalScrollbarThumb.normal.background = thumb;
            skin.verticalScrollbarThumb.fixedWidth = 8f;
            // Border 4 matches Framed's four-pixel rim, so the thumb stretches only its fill.
            skin.verticalScrollbarThumb.border = new RectOffset(4, 4, 4, 4);
            int capInset = Mathf.RoundToInt(12f);
            skin.verticalScrollbarThumb.padding = new RectOffset(0, 0, capInset, capInset);

            HideScrollButton(skin.verticalScrollbarUpButton);
            HideScrollButton(skin.verticalScrollbarDownButton);
            HideScrollButton(skin.horizontalScrollbarLeftButton);
            HideScrollButton(skin.horizontalScrollbarRightButton);

            // The horizontal bar keeps the skin's default margin and padding.
            skin.horizontalScrollbar.normal.background = track;
            skin.horizontalScrollbar.fixedHeight = 8f;
            skin.horizontalScrollbar.border = new RectOffset(0, 0, 0, 0);

            skin.horizontalScrollbarThumb.normal.background = thumb;
            skin.horizontalScrollbarThumb.fixedHeight = 8f;
            skin.horizontalScrollbarThumb.border = new RectOffset(4, 4, 4, 4);
        }

        // The step arrows are hidden: no background and no size.
        private static void HideScrollButton(GUIStyle button)
        {
            button.normal.background = null;
            button.hover.background = null;
            button.active.background = null;
            button.fixedWidth = 0;
            button.fixedHeight = 0;
            button.stretchWidth = false;
            button.stretchHeight = false;
            button.margin = new RectOffset(0, 0, 0, 0);
            button.padding = new RectOffset(0, 0, 0, 0);
            button.border = new RectOffset(0, 0, 0, 0);
        }

        private static GUIStyle _slot;

        /// <summary>
        /// The slot frame style: the bundled slot art, or a procedural gold frame when it is missing.
        /// </summary>
        public static GUIStyle Slot
        {
            get
            {
                if (_slot != null) return _slot;
                // Starts from the finished main box style, then swaps in the slot art. It is built
                // once and cached.
                _slot = new GUIStyle(Get().box);
                _slot.normal.background = Bundled("b32")
                    ?? Framed(BoxFill, new Color(Gold.r, Gold.g, Gold.b, 0.8f), Dark);
                _slot.border = new RectOffset(4, 4, 4, 4);
                return _slot;
            }
        }

        /// <summary>
        /// Draws a slot frame and marks its two vertical edges with a one-pixel line.
        /// </summary>
        public static void DrawSlot(Rect rect)
        {
            // The box is drawn for every event. Only the edge lines wait for Repaint.
            GUI.Box(rect, GUIContent.none, Slot);
            if (Event.current.type != EventType.Repaint) return;

            // The lines must stay one pixel wide no matter the scale — draw them at screen width
            // by undoing the current (menu-scaled) IMGUI matrix.
            float scale = Mathf.Abs(GUI.matrix.m00);
            float width = Mathf.Max(1f, scale > 0.0001f ? 1f / scale : 1f);
            var previous = GUI.color;
            // The edge colour takes the enclosing alpha so it fades with the rest of the GUI.
            GUI.color = new Color(SlotEdge.r, SlotEdge.g, SlotEdge.b, previous.a);
            GUI.DrawTexture(new Rect(rect.x, rect.y + 2f, width, rect.height - 4f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - width, rect.y + 2f, width, rect.height - 4f), Texture2D.whiteTexture);
            GUI.color = previous;
        }

        private static readonly Color SlotEdge = new Color(0.918f, 0.749f, 0.290f);

        // Bundled art from the common UI sprites; null when it is missing.
        private static Texture2D Bundled(string name)
        {
            var sprite = ArtLibrary.Bundled("Ui/Common", name);
            // Returns a true null rather than a destroyed object, which the ?? fallback in Slot
            // depends on.
            return sprite != null ? sprite.texture : null;
        }

        /// <summary>
        /// A gold frame on a dark fill — the text field background.
        /// </summary>
        public static Texture2D FieldTexture => _field != null
            ? _field
            : (_field = Framed(
                new Color(0.08f, 0.05f, 0.03f, 0.95f),
                new Color(Gold.r, Gold.g, Gold.b, 0.7f),
                Dark));

        /// <summary>
        /// The box background: a plain fill with a dark one-pixel outline.
        /// </summary>
        public static Texture2D BoxTexture => _box != null ? _box : (_box = Plain(BoxFill, Dark));

        /// <summary>The bundled button art.</summary>
        public static Texture2D ButtonTexture => Bundled("b21");

        /// <summary>The bundled pressed-button art.</summary>
        public static Texture2D ButtonPressedTexture => Bundled("b11");

        /// <summary>The cream text colour.</summary>
        public static Color CreamText => Cream;

        /// <summary>The dark ink text colour.</summary>
        public static Color InkText => Ink;

        // An 8×8 fill with a one-pixel outline.
        private static Texture2D Plain(Color fill, Color outline)
        {
            // Point filtering keeps the one-pixel outline crisp under 9-slicing. Apply(false,
            // false) keeps the texture readable.
            var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[64];
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    bool edge = x == 0 || y == 0 || x == 7 || y == 7;
                    pixels[y * 8 + x] = edge ? outline : fill;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, false);
            return texture;
        }

        private static Texture2D Solid(Color color)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixel(0, 0, color);
            texture.Apply(false, false);
            return texture;
        }

        // A 12×12 frame: an outline, a two-pixel edge band, an inner outline, then the fill.
        private static Texture2D Framed(Color fill, Color edge, Color outline)
        {
            int size = 12;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // rim is the distance to the nearest side. Rim 0 is outline, 1–2 the edge
                    // band, 3 the inner outline, and 4 or more fill, which leaves a 4×4 centre.
                    // Pixel (2, 5) has rim 2 and takes the edge colour.
                    int rim = Mathf.Min(Mathf.Min(x, y), Mathf.Min(size - 1 - x, size - 1 - y));
                    pixels[y * size + x] = rim == 0 ? outline : rim <= 2 ? edge : rim == 3 ? outline : fill;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, false);
            return texture;
        }
    }
}
