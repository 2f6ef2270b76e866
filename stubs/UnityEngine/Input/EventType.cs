// Stand-in for the Unity engine: the kinds of GUI event, and of control focus.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
        Ignore = 11
    }

    public enum FocusType
    {
        Keyboard = 1,
        Passive = 2
    }
}
