// Stand-in for the Unity engine: the immediate-mode GUI's state during one OnGUI pass: the current event, the
// GUI.matrix, the stack of groups/scroll views/windows (their offsets and visible screen areas), control ids,
// control names, keyboard and hot controls, and the windows asked for in the pass.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class GuiState
    {
        internal static Event s_Current;
        internal static Matrix4x4 s_Matrix = Matrix4x4.identity;
        internal static Color s_Color = Color.white;
        internal static Color s_BackgroundColor = Color.white;
        internal static Color s_ContentColor = Color.white;
        internal static bool s_Enabled = true;
        internal static GUISkin s_Skin;
        static GUISkin s_DefaultSkin;

        // Where (0,0) of the current group lies, before GUI.matrix; and the visible screen area, if clipped.
        internal static Vector2 s_Offset;
        internal static Rect? s_Clip;
        static readonly Stack<(Vector2 offset, Rect? clip)> Clips = new Stack<(Vector2, Rect?)>();

        // Set while a window covers the pointer: the body and the other windows read the mouse far away.
        internal static bool s_MouseBlocked;

        internal static int s_HotControl;
        internal static int s_KeyboardControl;
        static int s_IdBase;
        static int s_NextId;
        static string s_NextName;
        static string s_PendingFocus;
        static readonly Dictionary<int, string> IdNames = new Dictionary<int, string>();
        static readonly Dictionary<string, int> NameIds = new Dictionary<string, int>();
        static readonly Dictionary<(Type, int), object> StateObjects = new Dictionary<(Type, int), object>();

        static readonly Vector2 FarAway = new Vector2(-10000f, -10000f);

        internal static GUISkin DefaultSkin
        {
            get
            {
                if (s_DefaultSkin == null) s_DefaultSkin = GUISkin.BuiltIn();
                return s_DefaultSkin;
            }
        }

        // The start of an OnGUI call (or of a window function): GUI state back to its defaults.
        internal static void BeginPass(int idBase)
        {
            s_Matrix = Matrix4x4.identity;
            s_Color = Color.white;
            s_BackgroundColor = Color.white;
            s_ContentColor = Color.white;
            s_Enabled = true;
            s_Skin = null;
            ResetClips(Vector2.zero, null);
            BeginIds(idBase);
        }

        // The end of an OnGUI call: a focus request for a control that never came is dropped.
        internal static void EndPass()
        {
            s_PendingFocus = null;
            Clips.Clear();
        }

        internal static void BeginIds(int idBase)
        {
            s_IdBase = idBase;
            s_NextId = 0;
            s_NextName = null;
        }

        internal static void ResetClips(Vector2 offset, Rect? clip)
        {
            Clips.Clear();
            s_Offset = offset;
            s_Clip = clip;
        }

        // ----- coordinates -----

        internal static Vector2 ToScreen(Vector2 local)
        {
            Vector3 p = s_Matrix.MultiplyPoint(new Vector3(local.x + s_Offset.x, local.y + s_Offset.y, 0f));
            return new Vector2(p.x, p.y);
        }

        internal static Rect ToScreen(Rect local)
        {
            Vector2 a = ToScreen(new Vector2(local.xMin, local.yMin));
            Vector2 b = ToScreen(new Vector2(local.xMax, local.yMin));
            Vector2 c = ToScreen(new Vector2(local.xMin, local.yMax));
            Vector2 d = ToScreen(new Vector2(local.xMax, local.yMax));
            float xMin = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x));
            float xMax = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float yMin = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y));
            float yMax = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        internal static Vector2 ToLocal(Vector2 screen, bool mouseEvent)
        {
            if (mouseEvent && (s_MouseBlocked || (s_Clip.HasValue && !s_Clip.Value.Contains(screen)))) return FarAway;
            Vector3 p = s_Matrix.inverse.MultiplyPoint(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x - s_Offset.x, p.y - s_Offset.y);
        }

        internal static Vector2 ToLocalVector(Vector2 screen)
        {
            Vector3 v = s_Matrix.inverse.MultiplyVector(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(v.x, v.y);
        }

        internal static Rect Intersect(Rect a, Rect b)
        {
            float xMin = Math.Max(a.xMin, b.xMin), yMin = Math.Max(a.yMin, b.yMin);
            float xMax = Math.Min(a.xMax, b.xMax), yMax = Math.Min(a.yMax, b.yMax);
            return Rect.MinMaxRect(xMin, yMin, Math.Max(xMin, xMax), Math.Max(yMin, yMax));
        }

        // A group, scroll view or window: its content's (0,0) at contentOrigin (local), visible inside visible (local).
        internal static void PushClip(Vector2 contentOrigin, Rect visible)
        {
            Clips.Push((s_Offset, s_Clip));
            Rect screen = ToScreen(visible);
            s_Clip = s_Clip.HasValue ? Intersect(s_Clip.Value, screen) : screen;
            s_Offset = s_Offset + contentOrigin;
        }

        internal static void PopClip()
        {
            if (Clips.Count == 0) return;
            var top = Clips.Pop();
            s_Offset = top.offset;
            s_Clip = top.clip;
        }

        // ----- recording -----

        // Notes a text drawn on this Repaint, with its visible screen rectangle.
        internal static void Record(string kind, string text, Rect local, bool focused = false)
        {
            if (s_Current == null || s_Current.type != EventType.Repaint) return;
            Rect screen = ToScreen(local);
            if (s_Clip.HasValue)
            {
                if (!screen.Overlaps(s_Clip.Value)) return;
                screen = Intersect(screen, s_Clip.Value);
            }
            ScreenRecord.Add(kind, text, screen, !s_Enabled, focused);
        }

        // ----- controls -----

        internal static int GetControlID(FocusType focus)
        {
            int id = s_IdBase + ++s_NextId;
            if (s_NextName != null)
            {
                if (IdNames.TryGetValue(id, out string old) && old != s_NextName) NameIds.Remove(old);
                IdNames[id] = s_NextName;
                NameIds[s_NextName] = id;
                if (s_PendingFocus == s_NextName && focus == FocusType.Keyboard)
                {
                    s_KeyboardControl = id;
                    s_PendingFocus = null;
                }
                s_NextName = null;
            }
            else if (IdNames.TryGetValue(id, out string stale))
            {
                IdNames.Remove(id);
                if (NameIds.TryGetValue(stale, out int at) && at == id) NameIds.Remove(stale);
            }
            return id;
        }

        internal static void SetNextControlName(string name) { s_NextName = name; }

        internal static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                s_KeyboardControl = 0;
                s_PendingFocus = null;
                return;
            }
            if (NameIds.TryGetValue(name, out int id)) s_KeyboardControl = id;
            s_PendingFocus = name;
        }

        internal static string NameOfFocusedControl()
        {
            return s_KeyboardControl != 0 && IdNames.TryGetValue(s_KeyboardControl, out string name) ? name : "";
        }

        internal static object GetStateObject(Type t, int controlID)
        {
            if (!StateObjects.TryGetValue((t, controlID), out object state))
            {
                state = Activator.CreateInstance(t, true);
                StateObjects[(t, controlID)] = state;
            }
            return state;
        }
    }
}
