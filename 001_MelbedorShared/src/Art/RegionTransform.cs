namespace Melbedor.Shared.Art
{
    /// <summary>
    /// The eight ways a placed piece of art is turned. Bit 0 swaps the axes (the piece is drawn
    /// transposed, so its width becomes its height), bit 1 mirrors it across, bit 2 mirrors it up
    /// and down. The mirrors act on the drawn piece, after the swap.
    /// </summary>
    public static class RegionTransform
    {
        public const int Upright = 0;

        public static bool SwapsAxes(int transform)
        {
            return (transform & 1) != 0;
        }

        /// <summary>
        /// Where the drawn point (u, v), as fractions 0–1 of the drawn piece, is taken from in a
        /// source region of width × height.
        /// </summary>
        public static void SourceF(int transform, float u, float v, double width, double height, ref double sourceX, ref double sourceY)
        {
            double du = (transform & 2) != 0 ? 1d - u : u;
            double dv = (transform & 4) != 0 ? 1d - v : v;
            if (SwapsAxes(transform))
            {
                double t = du;
                du = dv;
                dv = t;
            }
            sourceX = du * width;
            sourceY = dv * height;
        }
    }
}
