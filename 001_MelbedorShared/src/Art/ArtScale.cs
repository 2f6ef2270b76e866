using System;

namespace Melbedor.Shared.Art
{
    /// <summary>How many picture pixels a piece of art has per authored pixel, on each axis.</summary>
    public readonly struct ArtScale
    {
        public static ArtScale One => new ArtScale(1d, 1d);

        public double X { get; }
        public double Y { get; }

        public ArtScale(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double Max => Math.Max(X, Y);

        public bool IsOne => X == 1d && Y == 1d;

        /// <summary>The scale of a width × height picture drawn for a baseWidth × baseHeight
        /// original; One when the base size is unknown.</summary>
        public static ArtScale Of(int width, int height, int baseWidth, int baseHeight)
        {
            if (baseWidth <= 0 || baseHeight <= 0) return One;
            return new ArtScale((double)width / baseWidth, (double)height / baseHeight);
        }
    }
}
