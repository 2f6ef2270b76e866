/*
 * Converts between screen pixels and scaled GUI units. Factor is recomputed on every read from the
 * screen size, its dpi and TouchInput.Wanted; Apply puts that factor into GUI.matrix, and Width,
 * Height, SafeArea and ToGui divide by the same factor, so they agree with the matrix as long as
 * the screen has not changed in between.
 */
using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    // One coordinate system for every panel, scaled off the screen size.
    public static class UiScale
    {
        const float ReferencePixels = 720f;
        const float ReferenceInches = 6f;
        const float MinFactor = 1f;
        const float MaxFactor = 2f;

        // Anything this size or smaller is treated as a handheld device.
        const float HandheldInches = 5f;
        const float TouchShrink = 0.85f;

        // Limits on the GUI height in GUI units.
        const float MinGuiHeight = 500f;
        const float MaxTouchGuiHeight = 640f;
        const float DesktopGuiHeight = 720f;

        public static float ScreenInches
        {
            get
            {
                float dpi = Screen.dpi;
                // Written as !(dpi > 40) so that a zero, low or NaN dpi gives 0, meaning unknown
                // size.
                if (!(dpi > 40f))
                    return 0f;
                return Screen.height / dpi;
            }
        }

        public static bool IsHandheld
        {
            get
            {
                float inches = ScreenInches;
                // An unknown size is never treated as handheld.
                return inches > 0f && inches < HandheldInches;
            }
        }

        public static float Factor
        {
            get
            {
                if (!TouchInput.Wanted)
                {
                    if (Screen.height <= 0)
                        return 1f;
                    // Without touch, screen height maps to 720 units, e.g. 1080 pixels gives 1.5
                    // and 600 pixels gives about 0.83.
                    return Screen.height / DesktopGuiHeight;
                }

                float inches = ScreenInches;
                // With touch, e.g. dpi 400 and height 2400 give 6 inches, so factor 1; clamped to
                // 1..2 then times 0.85 gives 0.85, raised to 2400 / 640 = 3.75, and the cap 2400 /
                // 500 = 4.8 leaves 3.75, i.e. 640 units tall.
                float factor = inches > 0f
                    ? ReferenceInches / inches
                    : Screen.height / ReferencePixels;
                factor = Mathf.Clamp(factor, MinFactor, MaxFactor);
                if (TouchInput.Wanted)
                {
                    factor *= TouchShrink;
                    // Never past 640 units tall.
                    factor = Mathf.Max(factor, Screen.height / MaxTouchGuiHeight);
                }
                if (Screen.height <= 0)
                    return factor;
                // Keeps the GUI at least 500 units tall.
                return Mathf.Min(factor, Screen.height / MinGuiHeight);
            }
        }

        public static float Width
        {
            get { return Screen.width / Factor; }
        }

        public static float Height
        {
            get { return Screen.height / Factor; }
        }

        // GUI coordinates of the usable region: notch, status bar and home indicator
        // are stripped out.
        public static Rect SafeArea
        {
            get
            {
                Rect cut = Screen.safeArea;
                if (cut.width <= 0f || cut.height <= 0f)
                    return new Rect(0f, 0f, Width, Height);
                float f = Factor;
                // Screen.safeArea counts y from the bottom, so the top is flipped: with height
                // 2400 and yMax 2300, y becomes 100 / f.
                return new Rect(cut.x / f, (Screen.height - cut.yMax) / f, cut.width / f, cut.height / f);
            }
        }

        public static void Apply()
        {
            float factor = Factor;
            GUI.matrix = Matrix4x4.Scale(new Vector3(factor, factor, 1f));
        }

        public static Vector2 ToGui(Vector2 screenPixels)
        {
            // Only divides by the factor; y is not flipped.
            return screenPixels / Factor;
        }
    }
}
