/*
 * Fills a texture's mip chain on the CPU. Each level halves the previous one with a 2×2 box filter
 * done in linear light and weighted by alpha, using lookup tables for the sRGB conversions. Upload
 * sets level 0 and derives each further level up to texture.mipmapCount.
 */
using UnityEngine;

namespace Melbedor.Client.View.Framework;

public static class LinearMips
{
   private static float[] _toLinear;
   private static byte[] _toSrgb;
   /// <summary>
   /// Linear values are quantised to 4096 steps on the way back to 8-bit sRGB, and the table has
   /// one extra entry for 1.0.
   /// </summary>
   private const int SrgbSteps = 4096;

   private static void EnsureTables()
   {
      if (_toLinear != null) return;
      _toLinear = new float[256];
      for (var i = 0; i < 256; i++)
      {
         var c = i / 255f;
         _toLinear[i] = c <= 0.04045f ? c / 12.92f
            : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
      }
      _toSrgb = new byte[SrgbSteps + 1];
      for (var i = 0; i <= SrgbSteps; i++)
      {
         var lin = i / (float)SrgbSteps;
         var c = lin <= 0.0031308f ? lin * 12.92f
            : 1.055f * Mathf.Pow(lin, 1f / 2.4f) - 0.055f;
         _toSrgb[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(c * 255f), 0, 255);
      }
   }

   private static byte ToSrgb(float linear)
   {
      // Rounds to the nearest step and clamps, so values slightly outside 0..1 map to the ends of
      // the table.
      var index = (int)(linear * SrgbSteps + 0.5f);
      return _toSrgb![index < 0 ? 0 : index > SrgbSteps ? SrgbSteps : index];
   }

   public static void Upload(Texture2D texture, Color32[] level0, int width, int height,
      bool keepReadable)
   {
      EnsureTables();
      texture.SetPixels32(level0);
      var previous = level0;
      var previousWidth = width;
      var previousHeight = height;
      for (var level = 1; level < texture.mipmapCount; level++)
      {
         // Sizes halve with a floor of 1, and source indices clamp to the last row or column, so a
         // 4×1 level becomes 2×1 by reading row 0 twice.
         var nextWidth = Mathf.Max(1, previousWidth >> 1);
         var nextHeight = Mathf.Max(1, previousHeight >> 1);
         var pixels = new Color32[nextWidth * nextHeight];
         for (var y = 0; y < nextHeight; y++)
         {
            var y0 = Mathf.Min(y * 2, previousHeight - 1);
            var y1 = Mathf.Min(y * 2 + 1, previousHeight - 1);
            for (var x = 0; x < nextWidth; x++)
            {
               var x0 = Mathf.Min(x * 2, previousWidth - 1);
               var x1 = Mathf.Min(x * 2 + 1, previousWidth - 1);

               pixels[y * nextWidth + x] = Average(
                  previous[y0 * previousWidth + x0],
                  previous[y0 * previousWidth + x1],
                  previous[y1 * previousWidth + x0],
                  previous[y1 * previousWidth + x1]);
            }
         }
         texture.SetPixels32(pixels, level);
         previous = pixels;
         previousWidth = nextWidth;
         previousHeight = nextHeight;
      }
      // updateMipmaps false keeps the custom levels; unless keepReadable is set, the CPU copy is
      // released.
      texture.Apply(updateMipmaps: false, makeNoLongerReadable: !keepReadable);
   }

   private static Color32 Average(Color32 a, Color32 b, Color32 c, Color32 d)
   {
      // Colour is weighted by alpha so transparent pixels add no colour, while alpha is a plain
      // rounded mean. One opaque red pixel among three transparent ones yields alpha (255 + 2) / 4
      // = 64 and full red. If all four are transparent, they weigh equally.
      float aw = a.a, bw = b.a, cw = c.a, dw = d.a;
      var total = aw + bw + cw + dw;
      var alpha = (byte)((a.a + b.a + c.a + d.a + 2) / 4);
      if (total <= 0f) { aw = bw = cw = dw = 1f; total = 4f; }

      float r = _toLinear![a.r] * aw + _toLinear[b.r] * bw
              + _toLinear[c.r] * cw + _toLinear[d.r] * dw;
      float g = _toLinear[a.g] * aw + _toLinear[b.g] * bw
              + _toLinear[c.g] * cw + _toLinear[d.g] * dw;
      float bl = _toLinear[a.b] * aw + _toLinear[b.b] * bw
               + _toLinear[c.b] * cw + _toLinear[d.b] * dw;

      return new Color32(ToSrgb(r / total), ToSrgb(g / total), ToSrgb(bl / total),
         alpha);
   }
}
