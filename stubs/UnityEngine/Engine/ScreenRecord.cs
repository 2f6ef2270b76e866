// Stand-in for the Unity engine: the texts the last frame put on screen, IMGUI's and uGUI's, each with its
// rectangle in GUI coordinates (origin top-left). The host player's "screen" command prints them.
using System.Collections.Generic;

namespace UnityEngine
{
    internal sealed class ScreenText
    {
        internal string kind;
        internal string text;
        internal Rect rect;
        internal bool disabled;
        internal bool focused;
    }

    internal static class ScreenRecord
    {
        static List<ScreenText> s_Building = new List<ScreenText>();
        static List<ScreenText> s_Last = new List<ScreenText>();
        internal static int s_LastFrame;

        internal static IReadOnlyList<ScreenText> Last { get { return s_Last; } }

        internal static void Begin() { s_Building = new List<ScreenText>(); }

        // A text wholly off the screen is not seen, so it is not noted.
        internal static void Add(string kind, string text, Rect rect, bool disabled, bool focused)
        {
            if (!rect.Overlaps(new Rect(0f, 0f, Screen.width, Screen.height)) && !new Rect(0f, 0f, Screen.width, Screen.height).Contains(rect.position)) return;
            s_Building.Add(new ScreenText { kind = kind, text = text ?? "", rect = rect, disabled = disabled, focused = focused });
        }

        internal static void End()
        {
            s_Last = s_Building;
            s_LastFrame = Time.s_FrameCount;
        }
    }
}
