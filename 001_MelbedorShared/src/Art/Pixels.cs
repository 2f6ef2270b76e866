using System;

namespace Melbedor.Shared.Art
{
    /// <summary>
    /// A top-down RGBA picture on the CPU, one uint per pixel (red in the low byte, alpha in the
    /// high byte), where art is composed before it becomes a texture.
    /// </summary>
    public sealed class Pixels
    {
        public int Width { get; }
        public int Height { get; }
        public uint[] Data { get; }

        public Pixels(int width, int height) : this(width, height, new uint[width * height]) { }

        public Pixels(int width, int height, uint[] data)
        {
            Width = width;
            Height = height;
            Data = data;
        }

        public static uint Rgba(byte r, byte g, byte b, byte a)
        {
            return r | (uint)g << 8 | (uint)b << 16 | (uint)a << 24;
        }

        /// <summary>
        /// Draws the width × height region of source at (sourceX, sourceY) onto this picture at
        /// (destX, destY), turned by a <see cref="RegionTransform"/>, alpha over what is there.
        /// Pixels falling outside either picture are skipped.
        /// </summary>
        public void Blit(Pixels source, int sourceX, int sourceY, int width, int height, int transform, int destX, int destY)
        {
            bool swaps = RegionTransform.SwapsAxes(transform);
            int drawnW = swaps ? height : width;
            int drawnH = swaps ? width : height;
            for (int j = 0; j < drawnH; j++)
            {
                int y = destY + j;
                if (y < 0 || y >= Height) continue;
                for (int i = 0; i < drawnW; i++)
                {
                    int x = destX + i;
                    if (x < 0 || x >= Width) continue;
                    // Same mapping as RegionTransform.SourceF, on whole pixels.
                    int u = (transform & 2) != 0 ? drawnW - 1 - i : i;
                    int v = (transform & 4) != 0 ? drawnH - 1 - j : j;
                    int sx = sourceX + (swaps ? v : u);
                    int sy = sourceY + (swaps ? u : v);
                    if (sx < 0 || sy < 0 || sx >= source.Width || sy >= source.Height) continue;
                    int at = y * Width + x;
                    Data[at] = Over(source.Data[sy * source.Width + sx], Data[at]);
                }
            }
        }

        /// <summary>This picture scaled to width × height.</summary>
        public Pixels Resampled(int width, int height)
        {
            return Resample(this, 0, 0, Width, Height, width, height);
        }

        /// <summary>
        /// The source rectangle (fractional, in source pixels) scaled to outWidth × outHeight. Each
        /// output pixel averages the source area it covers, weighted by coverage and alpha; reads
        /// past the edge repeat the edge pixel.
        /// </summary>
        public static Pixels Resample(Pixels source, double x, double y, double width, double height, int outWidth, int outHeight)
        {
            Pixels result = new Pixels(outWidth, outHeight);
            double stepX = width / outWidth;
            double stepY = height / outHeight;
            for (int j = 0; j < outHeight; j++)
            {
                double top = y + j * stepY, bottom = top + stepY;
                for (int i = 0; i < outWidth; i++)
                {
                    double left = x + i * stepX, right = left + stepX;
                    double r = 0, g = 0, b = 0, a = 0, area = 0;
                    for (int sy = (int)Math.Floor(top); sy < bottom; sy++)
                    {
                        double hy = Math.Min(bottom, sy + 1) - Math.Max(top, sy);
                        if (hy <= 0) continue;
                        int row = Math.Clamp(sy, 0, source.Height - 1) * source.Width;
                        for (int sx = (int)Math.Floor(left); sx < right; sx++)
                        {
                            double wx = Math.Min(right, sx + 1) - Math.Max(left, sx);
                            if (wx <= 0) continue;
                            uint c = source.Data[row + Math.Clamp(sx, 0, source.Width - 1)];
                            double w = wx * hy;
                            double ca = (c >> 24) * w;
                            // Colours are weighted by alpha so clear pixels lend no colour.
                            r += (c & 0xFF) * ca;
                            g += (c >> 8 & 0xFF) * ca;
                            b += (c >> 16 & 0xFF) * ca;
                            a += ca;
                            area += w;
                        }
                    }
                    if (a <= 0) continue;
                    result.Data[j * outWidth + i] = Rgba(Byte(r / a), Byte(g / a), Byte(b / a), Byte(a / area));
                }
            }
            return result;
        }

        private static byte Byte(double value)
        {
            return (byte)Math.Clamp((int)Math.Round(value), 0, 255);
        }

        // Straight-alpha "source over destination".
        private static uint Over(uint src, uint dst)
        {
            uint sa = src >> 24;
            if (sa == 255) return src;
            if (sa == 0) return dst;
            uint da = dst >> 24;
            uint rest = da * (255 - sa) / 255;
            uint oa = sa + rest;
            uint r = ((src & 0xFF) * sa + (dst & 0xFF) * rest) / oa;
            uint g = ((src >> 8 & 0xFF) * sa + (dst >> 8 & 0xFF) * rest) / oa;
            uint b = ((src >> 16 & 0xFF) * sa + (dst >> 16 & 0xFF) * rest) / oa;
            return r | g << 8 | b << 16 | oa << 24;
        }
    }
}
