using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    // A parchment ribbon button with a V-notch cut into its lower end. It is drawn
    // into one small white texture that GUI.DrawTexture stretches to the button,
    // so the silhouette scales for free.
    public static class RibbonButton
    {
        public static readonly Color TextColor = new Color32(243, 203, 98, 255);    // F3CB62, the tab lettering.

        private static readonly Color FillTop = new Color32(78, 46, 23, 242);       // 4E2E17 at 95%.
        private static readonly Color FillBottom = new Color32(44, 24, 11, 242);    // 2C180B at 95%.
        private static readonly Color Rim = new Color32(214, 162, 58, 255);         // D6A23A.
        public const float NotchDepth = 0.18f;                                      // V-cut as a share of height.

        private const int TextureWidth = 60, TextureHeight = 100;
        private const float Border = 4f;

        private static Texture2D _texture;
        private static GUIStyle _label;

        public static bool Draw(Rect rect, string label)
        {
            // The input area is the whole rect, drawn transparently: ribbons stack
            // flush, so restricting clicks to the painted shape would leave dead
            // seams between neighbours.
            bool clicked = GUI.Button(rect, GUIContent.none, GUIStyle.none);
            // GUI.Button has already handled input on every event pass; painting happens only on
            // Repaint, so layout and mouse passes draw nothing.
            if (Event.current.type == EventType.Repaint)
            {
                // The ribbon darkens only while some control holds the pointer and the pointer is
                // over this rect; with no press held it stays at full brightness.
                bool hover = GUIUtility.hotControl != 0 && rect.Contains(Event.current.mousePosition);
                Color prev = GUI.color;
                // The wash scales only RGB through GUI.color, and alpha is carried over from the
                // outer GUI.color, so a faded parent still fades the ribbon.
                float wash = hover ? 0.75f : 1f;
                GUI.color = new Color(wash, wash, wash, prev.a);
                GUI.DrawTexture(rect, Texture());

                // The style is shared by every ribbon, so its fontSize is rewritten on each draw.
                // A 30-wide ribbon gets 14 (30 × 0.46 = 13.8); a 50-wide one would get 23 but is
                // clamped to 20.
                GUIStyle style = LabelStyle();
                // The face scales with the ribbon's width.
                style.fontSize = Mathf.Clamp(Mathf.RoundToInt(rect.width * 0.46f), 10, 20);
                // The text is centred a little above the full rect's middle, so it
                // sits on the ribbon's body rather than on the notch.
                Rect textRect = new Rect(rect.x, rect.y, rect.width, rect.height * (1f - NotchDepth * 0.6f));
                // The style's text colour is white, so TextColor arrives only through GUI.color,
                // darkened by the same wash as the ribbon.
                GUI.color = new Color(TextColor.r * wash, TextColor.g * wash, TextColor.b * wash, prev.a);
                GUI.Label(textRect, label, style);
                // Restoring GUI.color keeps the tint from leaking into whatever is drawn next.
                GUI.color = prev;
            }
            return clicked;
        }

        /// <summary>
        /// Built once and cached. HideAndDontSave keeps the texture out of the scene and stops it
        /// being destroyed on scene loads.
        /// </summary>
        public static Texture2D Texture()
        {
            if (_texture != null) return _texture;

            // The notch's slope over half the width; the rim along its edges is
            // thickened by it so it reads as wide as the straight sides.
            float notch = 18f;
            // The 18 equals NotchDepth × TextureHeight (0.18 × 100), and Draw reads NotchDepth to
            // lift the label, so the two must change together. Slope is 18 / 30 = 0.6, and gilt is
            // 4 × √1.36 ≈ 4.66 px.
            float slope = notch / (TextureWidth / 2f);
            float gilt = Border * Mathf.Sqrt(1f + slope * slope);

            _texture = new Texture2D(TextureWidth, TextureHeight, TextureFormat.RGBA32, false);
            // Clamp stops bilinear sampling at one edge from pulling in texels from the opposite
            // edge.
            _texture.wrapMode = TextureWrapMode.Clamp;
            _texture.filterMode = FilterMode.Bilinear;
            _texture.hideFlags = HideFlags.HideAndDontSave;

            Color[] pixels = new Color[TextureWidth * TextureHeight];
            for (int y = 0; y < TextureHeight; y++) for (int x = 0; x < TextureWidth; x++)
            {
                // Coverage over four by four sub-samples, so the notch, the rim and
                // the corners all anti-alias alike. Border fraction is rim share.
                int inside = 0, onRim = 0;
                for (int j = 0; j < 4; j++) for (int i = 0; i < 4; i++)
                {
                    // SetPixels lays rows out bottom-up, so y 0 is the drawn bottom. Flipping it
                    // makes this coordinate run from the top edge (0) to the notched lower end
                    // (100).
                    float px = x + (i + 0.5f) / 4, pyBottomUp = (TextureHeight - 1 - y) + (j + 0.5f) / 4;
                    // This is the ribbon's length at this column: 100 at both sides, falling to 82
                    // (100 − 18) at the centre, which forms the V.
                    float widthAt = TextureHeight - notch * (1 - Mathf.Abs(2 * px / TextureWidth - 1));
                    if (pyBottomUp >= widthAt) continue;
                    inside++;
                    // A sub-sample counts as rim when it is within Border of the sides or the top
                    // edge, or within gilt of the slanted notch edge.
                    if (px < Border || px > TextureWidth - Border || pyBottomUp < Border || pyBottomUp > widthAt - gilt) onRim++;
                }
                // Alpha is the share of the 16 sub-samples inside the shape; 12 inside gives 0.75.
                float alpha = inside / 16f;
                if (alpha <= 0f) { pixels[y * TextureWidth + x] = Color.clear; continue; }
                float t = (TextureHeight - 1 - y) / (float) (TextureHeight - 1);
                // The fill gradient runs from FillTop at the top to FillBottom at the notch. The
                // rim blend is the share of inside samples that lie on the rim, not of all 16.
                Color colour = Color.Lerp(Color.Lerp(FillTop, FillBottom, t), Rim, onRim / (float) inside);
                // Only alpha is scaled, so the colour stays straight (not premultiplied).
                colour.a *= alpha;
                pixels[y * TextureWidth + x] = colour;
            }
            _texture.SetPixels(pixels);
            // Passing true for makeNoLongerReadable drops the CPU copy, so the pixels cannot be
            // read or set again once this returns.
            _texture.Apply(false, true);
            return _texture;
        }

        /// <summary>
        /// GUI.skin is only available inside OnGUI, so the first call must come from there. The
        /// style is cached and shared by all ribbons.
        /// </summary>
        private static GUIStyle LabelStyle()
        {
            if (_label != null) return _label;
            _label = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,                       // the tab's title: one line, wide letters.
                clipping = TextClipping.Overflow,
                padding = new RectOffset(0, 0, 0, 0)    // down the middle of a narrow ribbon.
            };
            _label.normal.textColor = Color.white;      // tinted through GUI.color when drawn.
            return _label;
        }
    }
}
