/*
 * Draws a white gear into a 64x64 texture on the first read of Gear and keeps the sprite in a
 * static field, so later reads return the same one. Each pixel takes 16 sub-samples; a sample
 * counts when it falls in the ring between radius 9 and 22, or between 22 and 30 inside one of
 * eight teeth.
 */
using UnityEngine;

namespace Melbedor.Client.View.Ugui.Framework;

/// <summary>Icons drawn at runtime rather than taken from a font.</summary>
public static class UiIcons
{
    private const int GearSize = 64;

    /// <summary>A white gear, antialiased by 4x4 supersampling; built once and cached.</summary>
    public static Sprite Gear
    {
        get
        {
            if (_gear != null)
                return _gear;
            var texture = new Texture2D(GearSize, GearSize, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            const float centre = GearSize * 0.5f;
            var pixels = new Color32[GearSize * GearSize];
            for (var y = 0; y < GearSize; y++)
                for (var x = 0; x < GearSize; x++)
                {
                    var visible = 0;
                    for (var sy = 0; sy < 4; sy++)
                        for (var sx = 0; sx < 4; sx++)
                        {
                            // Sub-sample offsets are 0.125, 0.375, 0.625 and 0.875 of a pixel,
                            // measured from the texture centre.
                            var dx = x + (sx + 0.5f) / 4 - centre;
                            var dy = y + (sy + 0.5f) / 4 - centre;
                            var distance = Mathf.Sqrt(dx * dx + dy * dy);
                            if (distance < 9 || distance > 30)
                                continue;
                            if (distance <= 22)
                            {
                                visible++;
                                continue;
                            }
                            const float Teeth = Mathf.PI * 2 / 8;
                            // Shifting by half a tooth and wrapping gives the angle from the
                            // nearest tooth centre; keeping up to 0.42 of a period makes each
                            // tooth 84% of its 45-degree sector.
                            if (Mathf.Abs(Mathf.Repeat(Mathf.Atan2(dy, dx) + Teeth * 0.5f, Teeth) - Teeth * 0.5f) <= 0.42f * Teeth)
                                visible++;
                        }
                    // Alpha is the covered share: 8 of 16 samples gives 8 * 255 / 16 = 127.
                    var alpha = (byte)(visible * 255 / 16);
                    Color32 wash = new(255, 255, 255, alpha);
                    pixels[y * GearSize + x] = wash;
                }
            texture.SetPixels32(pixels);
            // Passing true releases the CPU-side pixel copy, so the texture can no longer be read
            // back.
            texture.Apply(false, true);
            _gear = Sprite.Create(texture, new Rect(0, 0, GearSize, GearSize), new Vector2(0.5f, 0.5f), 100);
            return _gear;
        }
    }

    private static Sprite _gear;
}
