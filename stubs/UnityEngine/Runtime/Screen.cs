// Stand-in for the Unity engine: Screen, the window size the host player was given (--size, 1280x720 by default).
namespace UnityEngine
{
    public sealed class Screen
    {
        internal static int s_Width = 1280;
        internal static int s_Height = 720;

        public static int width { get { return s_Width; } }
        public static int height { get { return s_Height; } }
        public static float dpi { get { return 96f; } }
        public static Rect safeArea { get { return new Rect(0f, 0f, s_Width, s_Height); } }
        public static int sleepTimeout { get; set; }

        // A window, not the full screen.
        public static bool fullScreen { get; set; }

        // The window takes the new size; the GUI and uGUI follow it from then on.
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            s_Width = width;
            s_Height = height;
            fullScreen = fullscreen;
        }
    }

    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
    }
}
