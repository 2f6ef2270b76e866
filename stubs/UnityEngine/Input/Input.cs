// Stand-in for the Unity engine: Input, the keyboard and mouse state of the current frame, fed by the host
// player's events. mousePosition has its origin at the bottom left, as Unity's does. There are no touches.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        static readonly bool[] MouseHeld = new bool[3];
        static readonly bool[] MouseDown = new bool[3];
        static readonly bool[] MouseUp = new bool[3];
        static List<HostEvent> s_Events = new List<HostEvent>();
        static Vector2 s_MouseGui;

        public static Vector3 mousePosition { get { return new Vector3(s_MouseGui.x, Screen.height - s_MouseGui.y, 0f); } }
        public static Vector2 mouseScrollDelta { get { return Vector2.zero; } }
        public static int touchCount { get { return 0; } }
        public static IMECompositionMode imeCompositionMode { get; set; }

        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }

        public static bool GetMouseButton(int button) { return button >= 0 && button < 3 && MouseHeld[button]; }
        public static bool GetMouseButtonDown(int button) { return button >= 0 && button < 3 && MouseDown[button]; }

        public static Touch GetTouch(int index)
        {
            throw new ArgumentException("Index out of bounds.");
        }

        // The pointer where the host player last put it, in GUI coordinates (origin top-left).
        internal static Vector2 mouseGui { get { return s_MouseGui; } }

        internal static bool MouseReleasedThisFrame(int button) { return MouseUp[button]; }

        // This frame's events, in order (the uGUI input field reads its keys from them).
        internal static List<HostEvent> FrameEvents { get { return s_Events; } }

        internal static void BeginFrame(List<HostEvent> events, Vector2 mouseGui)
        {
            Down.Clear();
            Array.Clear(MouseDown, 0, MouseDown.Length);
            Array.Clear(MouseUp, 0, MouseUp.Length);
            s_Events = events;
            foreach (HostEvent e in events)
            {
                switch (e.type)
                {
                    case EventType.MouseDown:
                        MouseDown[e.button] = true;
                        MouseHeld[e.button] = true;
                        break;
                    case EventType.MouseUp:
                        MouseHeld[e.button] = false;
                        MouseUp[e.button] = true;
                        break;
                    case EventType.KeyDown:
                        if (e.keyCode != KeyCode.None && Held.Add(e.keyCode)) Down.Add(e.keyCode);
                        break;
                    case EventType.KeyUp:
                        Held.Remove(e.keyCode);
                        break;
                }
            }
            s_MouseGui = mouseGui;
        }
    }

    public enum IMECompositionMode
    {
        Auto = 0,
        On = 1,
        Off = 2
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public enum TouchPhase
    {
        Began = 0,
        Ended = 3,
        Canceled = 4
    }
}
