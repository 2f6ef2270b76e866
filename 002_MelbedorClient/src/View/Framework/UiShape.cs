using System.Collections.Generic;
using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>
    ///     Shaped UI primitives (parallelograms, diamonds, leaves, dots, triangles) drawn as cached
    ///     2x-supersampled textures. Textures are generated once per size/skew and reused, so the IMGUI
    ///     path pays for one DrawTexture per element.
    /// </summary>
    public static class UiShape
    {
        /// <summary>
        ///     A parallelogram filling <paramref name="rect"/>, its sides skewed by
        ///     <paramref name="slant"/> pixels.
        /// </summary>
        public static void Parallelogram(Rect rect, Color color, float slant) => Parallelogram(rect, color, slant, false);

        /// <param name="mirrored">Flip it horizontally.</param>
        public static void Parallelogram(Rect rect, Color color, float slant, bool mirrored)
        {
            // Only the Repaint pass draws, so Layout and input events return before any texture is
            // generated.
            if (Event.current.type != EventType.Repaint) return;
            // Sizes round to whole pixels, at least 2, so rects that differ by a fraction share a
            // cached texture. Every row spans width minus lean, so capping lean at half the width
            // keeps rows at least half wide: width 100 with slant 80 gives lean 50.
            int width = Mathf.Max(2, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(2, Mathf.RoundToInt(rect.height));
            int lean = Mathf.Clamp(Mathf.RoundToInt(slant), 0, width / 2);
            Texture2D texture = Get(1, width, height, lean);
            if (!mirrored)
            {
                Paint(rect, color, texture);
                return;
            }

            // Reuses the unmirrored texture and flips it through texture coordinates, with u
            // running from 1 to 0. As in Paint, alpha is scaled by the enclosing GUI.color alpha.
            Color previous = GUI.color;
            GUI.color = new Color(color.r, color.g, color.b, color.a * previous.a);
            GUI.DrawTextureWithTexCoords(rect, texture, new Rect(1f, 0f, -1f, 1f));
            GUI.color = previous;
        }

        /// <summary>
        ///     A shape whose right edge is slanted by <paramref name="slant"/> pixels, narrowing
        ///     towards the bottom.
        /// </summary>
        public static void SlantRight(Rect rect, Color color, float slant)
        {
            if (Event.current.type != EventType.Repaint) return;
            int width = Mathf.Max(2, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(2, Mathf.RoundToInt(rect.height));
            // The cap is the full width here, so the bottom row can close to a point.
            int lean = Mathf.Clamp(Mathf.RoundToInt(slant), 0, width);
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Get(3, width, height, lean));
            GUI.color = previous;
        }

        /// <summary>
        ///     The shape of <see cref="SlantRight"/>, vertically mirrored.
        /// </summary>
        public static void SlantRightDown(Rect rect, Color color, float slant)
        {
            if (Event.current.type != EventType.Repaint) return;
            int width = Mathf.Max(2, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(2, Mathf.RoundToInt(rect.height));
            int lean = Mathf.Clamp(Mathf.RoundToInt(slant), 0, width);
            Color previous = GUI.color;
            GUI.color = new Color(color.r, color.g, color.b, color.a * previous.a);
            // A coordinate rect starting at v = 1 with height -1 samples upside down, moving the
            // narrow end to the top of the texture SlantRight also uses.
            GUI.DrawTextureWithTexCoords(rect, Get(3, width, height, lean), new Rect(0f, 1f, 1f, -1f));
            GUI.color = previous;
        }

        /// <summary>
        ///     The cached leaf (see <see cref="Leaf"/>) as a bare texture.
        /// </summary>
        public static Texture2D LeafTexture(Rect rect, float radius)
        {
            int width = Mathf.Max(2, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(2, Mathf.RoundToInt(rect.height));
            // Capping the radius at half the shorter side keeps the two corner arcs from
            // overlapping.
            return Get(4, width, height, Mathf.Clamp(Mathf.RoundToInt(radius), 0, Mathf.Min(width, height) / 2));
        }

        /// <summary>
        ///     A diamond filling <paramref name="rect"/>, as a bare texture.
        /// </summary>
        public static Texture2D DiamondTexture(Rect rect) =>
            Get(2, Mathf.Max(2, Mathf.RoundToInt(rect.width)), Mathf.Max(2, Mathf.RoundToInt(rect.height)), 0);

        /// <summary>
        ///     A leaf: a rectangle with two opposite corners rounded by <paramref name="radius"/> pixels.
        /// </summary>
        public static void Leaf(Rect rect, Color color, float radius)
        {
            if (Event.current.type != EventType.Repaint) return;
            int width = Mathf.Max(2, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(2, Mathf.RoundToInt(rect.height));
            int lean = Mathf.Clamp(Mathf.RoundToInt(radius), 0, Mathf.Min(width, height) / 2);
            Paint(rect, color, Get(4, width, height, lean));
        }

        /// <summary>
        ///     The soft round dot as a bare texture.
        /// </summary>
        public static Texture2D DotTexture => Get(5, 16, 16, 0);

        /// <summary>
        ///     The cached slant-right shape as a bare texture (see <see cref="SlantRight"/>).
        /// </summary>
        public static Texture2D SlantRightTexture(Rect rect, float slant)
        {
            int width = Mathf.Max(2, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(2, Mathf.RoundToInt(rect.height));
            return Get(3, width, height, Mathf.Clamp(Mathf.RoundToInt(slant), 0, width));
        }

        /// <summary>
        ///     The cached parallelogram as a bare texture (see <see cref="Parallelogram(Rect, Color, float)"/>).
        /// </summary>
        public static Texture2D ParallelogramTexture(Rect rect, float slant)
        {
            int width = Mathf.Max(2, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(2, Mathf.RoundToInt(rect.height));
            return Get(1, width, height, Mathf.Clamp(Mathf.RoundToInt(slant), 0, width / 2));
        }

        /// <summary>
        /// A soft dot of pixel diameter <paramref name="size"/> centred at <paramref name="centre"/>.
        /// </summary>
        public static void Dot(Vector2 centre, float size, Color color)
        {
            if (Event.current.type != EventType.Repaint) return;
            Paint(new Rect(centre.x - size * 0.5f, centre.y - size * 0.5f, size, size), color, Get(5, 16, 16, 0));
        }

        /// <summary>
        ///     A rectangle with per-corner radii (<paramref name="radii"/>, pixels) holding
        ///     <paramref name="texture"/>, or flat white when none is given.
        /// </summary>
        public static void Rounded(Rect rect, Color color, Vector4 radii, Texture texture = null)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(
                rect,
                texture != null ? texture : Texture2D.whiteTexture,
                ScaleMode.StretchToFill,
                true,
                0f,
                color,
                Vector4.zero,
                radii);
        }

        /// <summary>
        ///     A filled isoceles triangle in one of four directions.
        /// </summary>
        public static void Triangle(Rect rect, Color color, int direction)
        {
            if (Event.current.type != EventType.Repaint) return;
            Paint(rect, color, TriangleTexture(direction));
        }

        /// <summary>The triangle as a bare texture (<see cref="Triangle"/>'s geometry).</summary>
        public static Texture2D TriangleTexture(int direction) => Get(6 + Mathf.Clamp(direction, 0, 3), 24, 24, 0);

        public static void Diamond(Rect rect, Color color)
        {
            if (Event.current.type != EventType.Repaint) return;
            int width = Mathf.Max(2, Mathf.RoundToInt(rect.width));
            int height = Mathf.Max(2, Mathf.RoundToInt(rect.height));
            Paint(rect, color, Get(2, width, height, 0));
        }

        /// <summary>
        /// Scales alpha by the enclosing GUI.color alpha so faded containers fade their shapes too,
        /// then restores GUI.color.
        /// </summary>
        private static void Paint(Rect rect, Color color, Texture2D texture)
        {
            Color previous = GUI.color;
            GUI.color = new Color(color.r, color.g, color.b, color.a * previous.a);
            GUI.DrawTexture(rect, texture);
            GUI.color = previous;
        }

        private static Texture2D Get(int kind, int width, int height, int lean)
        {
            // Kind, width, height and lean each get 16 bits of the key, so keys stay distinct only
            // while each value is non-negative and below 65536.
            long key = ((long)kind << 48) | ((long)width << 32) | ((long)height << 16) | (uint)lean;
            // Unity's overloaded null test means a texture destroyed elsewhere is rebuilt rather
            // than returned.
            if (Cache.TryGetValue(key, out Texture2D texture) && texture != null) return texture;

            // Supersample, then let bilinear filtering at draw time resolve the diagonals.
            int scale = 2;
            int w = width * scale;
            int h = height * scale;
            var pixels = new Color32[w * h];
            if (kind >= 6)
            {
                // Isoceles triangles, one per direction: the shape widens along its advance.
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        float u = (x + 0.5f) / w;
                        // Texture rows run bottom to top, so v is 1 on the bottom row and kind 6
                        // is widest there.
                        float v = 1f - (y + 0.5f) / h;
                        float advance;
                        float half;
                        switch (kind)
                        {
                            case 6:
                                advance = v * 0.5f;
                                half = Mathf.Abs(u - 0.5f);
                                break;
                            case 7:
                                advance = (1f - v) * 0.5f;
                                half = Mathf.Abs(u - 0.5f);
                                break;
                            case 8:
                                advance = u * 0.5f;
                                half = Mathf.Abs(v - 0.5f);
                                break;
                            default:
                                advance = (1f - u) * 0.5f;
                                half = Mathf.Abs(v - 0.5f);
                                break;
                        }
                        // Scaling the signed edge distance by w turns it into pixels, and the +0.5
                        // gives a pixel centred on the edge half coverage. Kinds 8 and 9 measure
                        // vertically but still scale by w, which matches h only because triangles
                        // are square.
                        float alpha = Mathf.Clamp01((advance - half) * w + 0.5f);
                        pixels[y * w + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                    }
                }
            }
            else if (kind == 4 || kind == 5)
            {
                float radius = lean * scale;
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        float px = x + 0.5f;
                        float py = h - (y + 0.5f);  // unflipped y
                        // Only the top-left and bottom-right corner squares are shaped, because py
                        // counts from the top. Inside them, radius minus the distance from the arc
                        // centre, plus 0.5, antialiases the arc. Every other pixel stays opaque.
                        float alpha = 1f;
                        if (kind == 5)
                        {
                            // A soft circle inscribed in the square rect.
                            float radial = Vector2.Distance(new Vector2(px, py), new Vector2(w * 0.5f, h * 0.5f));
                            alpha = Mathf.Clamp01(1f - radial / (w * 0.5f));
                            alpha *= alpha;  // eased, soft rim
                        }
                        else if (px < radius && py < radius)
                            alpha = Mathf.Clamp01(radius - Vector2.Distance(new Vector2(px, py), new Vector2(radius, radius)) + 0.5f);
                        else if (px > w - radius && py > h - radius)
                            alpha = Mathf.Clamp01(radius - Vector2.Distance(new Vector2(px, py), new Vector2(w - radius, h - radius)) + 0.5f);
                        pixels[y * w + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                    }
                }
            }
            else
            {
                for (int y = 0; y < h; y++)
                {
                    float v = (y + 0.5f) / h;  // bottom to top
                    // Span [left, right] at this height, leaned per kind.
                    float left, right;
                    if (kind == 1)  // parallelogram: both edges lean
                    {
                        // Both edges move by the same amount per row, so every row keeps width w -
                        // lean * scale.
                        left = lean * scale * v;
                        right = w - lean * scale * (1f - v);
                    }
                    else if (kind == 3)  // right edge slants, left edge open
                    {
                        // At -1, (x + 1) - left is at least 2 in every column, so the left side
                        // never fades.
                        left = -1f;
                        right = w - lean * scale * (1f - v);
                    }
                    else  // diamond
                    {
                        // inset is the row's half-width: w/2 at mid-height and 0 at the top and
                        // bottom.
                        float inset = w * 0.5f * (1f - Mathf.Abs(v - 0.5f) * 2f);
                        left = w * 0.5f - inset;
                        right = w * 0.5f + inset;
                    }
                    for (int x = 0; x < w; x++)
                    {
                        // This is the part of pixel span [x, x+1] inside [left, right]: with left
                        // at 3.4, pixel 3 gets 0.6. Interior values above 1 clamp to opaque.
                        float alpha = Mathf.Min((x + 1f) - left, right - x);
                        pixels[y * w + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(alpha) * 255f));
                    }
                }
            }

            // Clamp keeps bilinear sampling at one edge from pulling in the opposite edge.
            // HideAndDontSave keeps the texture out of scenes, and Apply below drops the CPU copy,
            // so pixels cannot be read back.
            texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            texture.SetPixels32(pixels);
            texture.Apply(false, true);

            Cache[key] = texture;
            return texture;
        }

        /// <summary>
        /// Entries are never removed, so each distinct rounded size stays alive.
        /// </summary>
        private static readonly Dictionary<long, Texture2D> Cache = new Dictionary<long, Texture2D>();
    }
}
