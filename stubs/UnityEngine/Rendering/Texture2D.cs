// Stand-in for the Unity engine: Texture2D, an image held as pixels in memory, rows bottom-up as Unity's are.
// Pixels set on it can be read back; nothing is drawn.
using System;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        int m_Width;
        int m_Height;
        bool m_MipChain;
        internal Color32[] m_Pixels;
        static Texture2D s_White;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_MipChain = mipChain;
            Reinitialize(width, height, null);
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public override int width { get { return m_Width; } set { } }
        public override int height { get { return m_Height; } set { } }

        public override int mipmapCount
        {
            get { return m_MipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(m_Width, m_Height)), 2)) : 1; }
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < s_White.m_Pixels.Length; i++) s_White.m_Pixels[i] = new Color32(255, 255, 255, 255);
                }
                return s_White;
            }
        }

        internal void Reinitialize(int width, int height, Color32[] pixels)
        {
            m_Width = Math.Max(0, width);
            m_Height = Math.Max(0, height);
            m_Pixels = pixels ?? new Color32[m_Width * m_Height];
        }

        public void Apply() { }
        /// <summary>
        /// Both Apply overloads do nothing in this stub, so mip levels are not rebuilt and the
        /// pixels stay readable. Unity uploads the pixels to the GPU, and with makeNoLongerReadable
        /// it frees the CPU copy so later pixel reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public Color GetPixel(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0) return new Color(0f, 0f, 0f, 0f);
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % m_Width) + m_Width) % m_Width;
                y = ((y % m_Height) + m_Height) % m_Height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, m_Width - 1);
                y = Mathf.Clamp(y, 0, m_Height - 1);
            }
            return m_Pixels[y * m_Width + x];
        }

        public Color32[] GetPixels32() { return (Color32[])m_Pixels.Clone(); }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data is wrong");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors) { SetPixels32(colors, 0); }

        // Level 0 is the image; the smaller levels of a mip chain are not kept.
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (miplevel != 0) return;
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data is wrong");
            Array.Copy(colors, m_Pixels, colors.Length);
        }
    }
}
