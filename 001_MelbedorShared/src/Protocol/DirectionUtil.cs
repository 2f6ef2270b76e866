/*
 * Turns a movement vector into one of eight compass directions. It also maps each direction to a
 * sprite suffix plus a horizontal flip, so western facings reuse the eastern art.
 */
using Melbedor.Shared.Ids;

namespace Melbedor.Shared.Protocol
{
    /// <summary>Convention: angle measured clockwise from North in degrees, 0..360.
    /// X east, Y north. N=0, NE=45, E=90, SE=135, S=180, SW=225, W=270, NW=315.</summary>
    public static class DirectionUtil
    {
        public static Direction8 FromVector(float x, float y)
        {
            // A zero vector has no angle, so it defaults to facing south.
            if (x == 0f && y == 0f) return Direction8.S;
            var deg = System.Math.Atan2(y, x) * 180.0 / System.Math.PI;   // east-up
            // Atan2 measures counterclockwise from east, and 90 minus that measures clockwise from
            // north. For example, (-1, 0) gives 180, then -90, which is moved to 270, octant 6, W.
            var fromNorth = 90.0 - deg;
            if (fromNorth < 0) fromNorth += 360.0;
            // Near north the rounding can give 8: 350/45 rounds to 8, and % 8 folds it to N. Exact
            // ties go to the even octant, so 22.5 degrees gives N.
            var octant = (int)System.Math.Round(fromNorth / 45.0) % 8;
            switch (octant)
            {
                case 0: return Direction8.N;
                case 1: return Direction8.NE;
                case 2: return Direction8.E;
                case 3: return Direction8.SE;
                case 4: return Direction8.S;
                case 5: return Direction8.SW;
                case 6: return Direction8.W;
                default: return Direction8.NW;
            }
        }

        public static string VisualSuffix(Direction8 dir)
        {
            switch (dir)
            {
                case Direction8.N: return "N";
                case Direction8.NE:
                case Direction8.NW: return "NE";
                case Direction8.E:
                case Direction8.W: return "E";
                case Direction8.SE:
                case Direction8.SW: return "SE";
                default: return "S";
            }
        }

        public static bool FlipX(Direction8 dir)
        {
            return dir == Direction8.NW || dir == Direction8.W || dir == Direction8.SW;
        }
    }
}
