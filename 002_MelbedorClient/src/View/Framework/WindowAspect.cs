using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>
    /// Keeps a resizable desktop window within the aspect ratios the layout is made for. The GUI
    /// is always 720 units tall on desktop, so a window narrower than 4:3 would squeeze the panels
    /// off the sides, and one wider than 21:9 would strand the HUD in the corners.
    /// </summary>
    public static class WindowAspect
    {
        const float Narrowest = 4f / 3f;
        const float Widest = 21f / 9f;

        // The size last seen, so a window is only corrected when the player has just resized it.
        static int _width, _height;

        /// <summary>Called once a frame. Mobile screens and full screen are left alone.</summary>
        public static void Tick()
        {
            if (Application.isMobilePlatform || Screen.fullScreen) return;
            int width = Screen.width, height = Screen.height;
            if (width == _width && height == _height) return;
            _width = width;
            _height = height;
            // A minimised window reports no size; there is nothing to correct.
            if (width <= 0 || height <= 0) return;

            float aspect = (float)width / height;
            // The height the player chose is kept and the width follows it: 1000 × 900 becomes
            // 1200 × 900.
            int wanted = aspect < Narrowest ? Mathf.RoundToInt(height * Narrowest)
                : aspect > Widest ? Mathf.RoundToInt(height * Widest)
                : width;
            if (wanted == width) return;
            Screen.SetResolution(wanted, height, false);
            // Remembered as already handled, so the next frame does not act on the same resize.
            _width = wanted;
        }
    }
}
