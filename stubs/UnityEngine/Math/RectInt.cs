// Stand-in for the Unity engine: RectInt, a rectangle in whole numbers.
using System;

namespace UnityEngine
{
    public struct RectInt : IEquatable<RectInt>
    {
        int m_XMin;
        int m_YMin;
        int m_Width;
        int m_Height;

        public RectInt(int xMin, int yMin, int width, int height)
        {
            m_XMin = xMin; m_YMin = yMin; m_Width = width; m_Height = height;
        }

        public int x { get { return m_XMin; } set { m_XMin = value; } }
        public int y { get { return m_YMin; } set { m_YMin = value; } }
        public int width { get { return m_Width; } set { m_Width = value; } }
        public int height { get { return m_Height; } set { m_Height = value; } }
        public int xMax { get { return Math.Max(m_XMin, m_XMin + m_Width); } }
        public int yMax { get { return Math.Max(m_YMin, m_YMin + m_Height); } }

        public bool Equals(RectInt other)
        {
            return m_XMin == other.m_XMin && m_YMin == other.m_YMin && m_Width == other.m_Width && m_Height == other.m_Height;
        }

        public override bool Equals(object other) { return other is RectInt r && Equals(r); }
        public override int GetHashCode() { return HashCode.Combine(m_XMin, m_YMin, m_Width, m_Height); }
    }
}
