/*
 * Turns world offsets into pixel offsets from the minimap centre with no GUI state, so the maths
 * can be checked apart from drawing. Scale gives pixels per world unit as the room inside the rim
 * over the world radius. Project and ProjectFree share one routine that flags points beyond the
 * world radius and either pins them to the rim or leaves them at full distance.
 */
using System;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// Phép chiếu của minimap, tách khỏi GUI để kiểm chứng được.
    /// </summary>
    public static class MiniMapProjection
    {
        /// <summary>
        /// Example: guiRadius 60, rimInset 7 and worldRadius 30 give 53/30, about 1.77 pixels per
        /// world unit; a non-positive radius or no room inside the rim gives 0.
        /// </summary>
        public static float Scale(float worldRadius, float guiRadius, float rimInset)
        {
            if (worldRadius <= 0f)
            {
                return 0f;
            }
            float fit = guiRadius - rimInset;
            return fit <= 0f ? 0f : fit / worldRadius;
        }

        /// <summary>
        /// Chiếu có kẹp vào vành, với {@code Y} ngược: X dương sang phải, Y thế giới dương
        /// hướng lên TRÊN màn hình.
        /// </summary>
        public static MiniMapPoint Project(double fromX, double fromY,
            double toX, double toY, float worldRadius, float guiRadius, float rimInset)
        {
            return Chieu(fromX, fromY, toX, toY, worldRadius, guiRadius, rimInset, true);
        }

        /// <summary>
        /// Chiếu không kẹp vành.
        /// </summary>
        public static MiniMapPoint ProjectFree(double fromX, double fromY,
            double toX, double toY, float worldRadius, float guiRadius, float rimInset)
        {
            return Chieu(fromX, fromY, toX, toY, worldRadius, guiRadius, rimInset, false);
        }

        /// <summary>
        /// True when any part of the circle lies within worldRadius of the from point; a from point
        /// inside the circle gives a negative distance and also counts. Example: a centre 40 away
        /// with circleRadius 15 and worldRadius 30 gives 25, so true.
        /// </summary>
        public static bool CircleTouches(double fromX, double fromY,
            double centreX, double centreY, double circleRadius, float worldRadius)
        {
            double dx = centreX - fromX;
            double dy = centreY - fromY;
            double distance = Math.Sqrt(dx * dx + dy * dy) - circleRadius;
            return distance <= worldRadius;
        }

        private static MiniMapPoint Chieu(double fromX, double fromY,
            double toX, double toY, float worldRadius, float guiRadius, float rimInset, bool clampToRim)
        {
            double dx = toX - fromX;
            double dy = toY - fromY;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            MiniMapPoint p = default(MiniMapPoint);
            // Clamped is set for both projections, so ProjectFree callers can still tell that a
            // point lies beyond the radius; a non-positive radius never sets it.
            p.Clamped = worldRadius > 0f && distance > worldRadius;
            // A target at the from point maps to the centre, and returning here also avoids
            // dividing by zero.
            if (distance <= 0d)
            {
                return p;
            }

            // Example with scale about 1.77 and radius 30: a point 60 units north becomes 0,-53 on
            // the rim when clamped, and 0,-106 when free.
            double reach = (clampToRim && p.Clamped ? worldRadius : distance)
                * Scale(worldRadius, guiRadius, rimInset);
            p.X = (float)(dx / distance * reach);
            p.Y = (float)(-dy / distance * reach);
            return p;
        }
    }
}
