// Stand-in for the Unity engine: ImageConversion, PNG/JPEG bytes into a Texture2D and raw pixels into PNG bytes.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        // Resizes the texture to the image; false when the bytes are no image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null) return false;
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // Image files run top-down; a texture's rows run bottom-up.
                int row = (h - 1 - y) * w;
                int source = y * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int o = source + x * 4;
                    pixels[row + x] = new Color32(image.Data[o], image.Data[o + 1], image.Data[o + 2], image.Data[o + 3]);
                }
            }
            tex.Reinitialize(w, h, pixels);
            return true;
        }

        // RGBA8 rows bottom-up (a texture's order) into a PNG, whose rows run top-down.
        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            int w = (int)width, h = (int)height;
            int stride = rowBytes == 0 ? w * 4 : (int)rowBytes;
            var flipped = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                Buffer.BlockCopy(array, (h - 1 - y) * stride, flipped, y * w * 4, w * 4);
            }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(flipped, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }
}
