using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>
    /// A button as the interface draws one: the chrome's metal grain where it is available,
    /// otherwise a rounded pale outline around a gold, red or brown fill, with a shadowed label
    /// that shrinks to fit.
    /// </summary>
    public static class UiButton
    {
        enum Kind { Gold, Red, Brown }

        static readonly Color Gold = new Color(0.72f, 0.52f, 0.25f, 1f);
        static readonly Color Red = new Color(0.60f, 0.09f, 0.07f, 1f);
        static readonly Color Brown = new Color(0.33f, 0.20f, 0.10f, 1f);

        static readonly Color Edge = new Color(0.98f, 0.8f, 0.4f, 1f);
        static readonly Color GoldGrain = new Color(1f, 0.92f, 0.70f, 0.28f);
        static readonly Color RedGrain = new Color(1f, 0.55f, 0.45f, 0.30f);
        static readonly Color BrownGrain = new Color(1f, 1f, 1f, 0.85f);

        static readonly Color LabelColor = new Color(1f, 0.93f, 0.78f, 1f);

        const float PlainShade = 0.82f;            // the brown button darkens the grain by this much
        const float Border = 1.5f;                 // width of the outline around the fill
        const float PressedShade = 0.68f;          // a pressed button is drawn darker
        const int FontSize = 15;
        const int MinFontSize = 10;

        /// <summary>The metal grain texture, looked up once.</summary>
        static Texture2D _grain;
        static bool _grainLooked;

        static Texture2D Grain()
        {
            if (_grainLooked) return _grain;
            // Set before the lookup, so a missing asset is looked up once rather than every
            // repaint, and the null is kept.
            _grainLooked = true;
            var pale = ArtLibrary.Bundled("Ui/Common", "b21");
            _grain = pale != null ? pale.texture : null;
            return _grain;
        }

        static GUIStyle _bar;

        static GUIStyle BarStyle(Texture2D texture)
        {
            if (_bar != null) return _bar;
            // Three-point edges keep their size while the middle stretches. The style keeps the
            // first texture passed.
            _bar = new GUIStyle { border = new RectOffset(3, 3, 3, 3) };
            _bar.normal.background = texture;
            return _bar;
        }

        static GUIStyle _label;

        static GUIStyle LabelStyle()
        {
            if (_label != null) return _label;
            // White text so GUI.color alone sets the tint of label and shadow. No wrapping, so
            // CalcSize measures one line; overflow lets the shadow and a label that cannot shrink
            // further spill past the rect.
            _label = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                wordWrap = false,
                clipping = TextClipping.Overflow,
            };
            _label.padding = new RectOffset(0, 0, 0, 0);
            _label.normal.textColor = Color.white;
            return _label;
        }

        /// <summary>The smallest height a button is drawn at unless drawn exactly.</summary>
        public const float MinHeight = 28f;

        /// <summary>A gold button, clamped to <see cref="MinHeight"/>.</summary>
        public static bool Draw(Rect rect, string label) => Draw(Fit(rect, MinHeight), label, Kind.Gold);

        /// <summary>A button that follows a field laid out by <c>UiInput</c>.</summary>
        public static bool Field(Rect row, string label) => Draw(UiInput.Fit(row), label, Kind.Gold);

        /// <summary>A gold button drawn as-is, never padded or clamped.</summary>
        public static bool Exact(Rect rect, string label) => Draw(rect, label, Kind.Gold);

        public static bool Danger(Rect rect, string label) => Draw(rect, label, Kind.Red);

        /// <summary>The brown secondary button, clamped to <see cref="MinHeight"/>.</summary>
        public static bool Plain(Rect rect, string label) => Draw(Fit(rect, MinHeight), label, Kind.Brown);

        /// <summary>A gold button whose label may grow with its height.</summary>
        public static bool Large(Rect rect, string label) =>
            Draw(Fit(rect, MinHeight), label, Kind.Gold, Mathf.Max(FontSize, Mathf.FloorToInt(rect.height * 0.4f)));

        /// <summary>
        /// A short rect keeps its centre: height 20 becomes 28, starting 4 higher.
        /// </summary>
        static Rect Fit(Rect rect, float minHeight) =>
            rect.height >= minHeight
                ? rect
                : new Rect(rect.x, rect.center.y - minHeight * 0.5f, rect.width, minHeight);

        static bool Draw(Rect rect, string label, Kind kind, int maxFont = 15)
        {
            // An unstyled button takes the click on every event and draws nothing; all drawing
            // below is repaint-only.
            bool clicked = GUI.Button(rect, GUIContent.none, GUIStyle.none);
            var current = Event.current;
            if (current.type != EventType.Repaint) return clicked;

            float shade = 1f;
            // Darkens whenever any control is held with the pointer over this rect.
            if (GUI.enabled && GUIUtility.hotControl != 0 && rect.Contains(current.mousePosition))
                shade = PressedShade;

            var color = GUI.color;
            // Disabled buttons draw at half opacity.
            float alpha = color.a * (GUI.enabled ? 1f : 0.5f);

            // Gold and brown buttons use the chrome's grain as a nine-slice where it exists.
            bool grained = kind != Kind.Red && Grain() != null;
            // Red never gets the nine-slice; it only gets the tinted grain layer over its fill.
            if (grained)
            {
                float whiten = shade * (kind == Kind.Brown ? PlainShade : 1f);
                GUI.color = new Color(color.r * whiten, color.g * whiten, color.b * whiten, alpha);
                BarStyle(Grain()).Draw(rect, GUIContent.none, false, false, false, false);
                GUI.color = color;
            }
            else
            {
                // Height 28 gives min(8, 8.96) = 8; height 20 gives 6.4.
                float m = Mathf.Min(8f, rect.height * 0.32f);   // corner radius
                var corner = new Vector4(0f, m, 0f, m);
                var hairline = new Rect(rect.x + Border, rect.y + Border,
                                     rect.width - 2f * Border, rect.height - 2f * Border);
                // The outer radius less the border, so both curves share a centre; never negative.
                var inner = new Vector4(0f, Mathf.Max(0f, m - Border), 0f, Mathf.Max(0f, m - Border));

                // The outline, then the fill inset by the border.
                UiShape.Rounded(rect,
                    new Color(Edge.r * color.r, Edge.g * color.g, Edge.b * color.b, alpha),
                    corner, null);

                var fill = kind == Kind.Gold ? Gold : kind == Kind.Red ? Red : Brown;
                UiShape.Rounded(hairline, new Color(fill.r * shade * color.r, fill.g * shade * color.g, fill.b * shade * color.b, alpha), inner, null);

                // A tinted layer of grain over the fill, where the grain exists.
                if (Grain() != null)
                {
                    var smoky = kind == Kind.Red ? RedGrain : kind == Kind.Gold ? GoldGrain : BrownGrain;
                    UiShape.Rounded(hairline, new Color(smoky.r * shade * color.r, smoky.g * shade * color.g, smoky.b * shade * color.b, smoky.a * alpha), inner, Grain());
                }
            }

            if (string.IsNullOrEmpty(label)) return clicked;

            var style = LabelStyle();
            // Starts at 62% of the height, between MinFontSize and maxFont: height 28 gives
            // floor(17.36) = 17, capped to 15. Large at height 60 allows floor(24) = 24.
            style.fontSize = Mathf.Min(maxFont, Mathf.Max(MinFontSize, Mathf.FloorToInt(rect.height * 0.62f)));

            var text = new GUIContent(label);

            // Shrinks one point at a time until the label fits with 3 points spare each side; at
            // MinFontSize it stops, even if the label still overflows.
            while (style.fontSize > MinFontSize && style.CalcSize(text).x > rect.width - 6f)
                style.fontSize -= 1;

            // A dark shadow one point down and right, then the label itself.
            var had = GUI.color;
            GUI.color = new Color(0.15f, 0.08f, 0.02f, 0.85f * alpha);
            style.Draw(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, false, false, false, false);
            // Cream over the grain, white over the plain fills.
            var ink = grained ? LabelColor : Color.white;
            GUI.color = new Color(ink.r, ink.g, ink.b, alpha);
            style.Draw(rect, text, false, false, false, false);
            GUI.color = had;

            return clicked;
        }
    }
}
