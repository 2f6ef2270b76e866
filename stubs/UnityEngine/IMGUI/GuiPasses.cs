// Stand-in for the Unity engine: the OnGUI passes of a frame. Each input event of the frame is preceded by a
// Layout pass; the frame ends with Layout and Repaint, and the Repaint's texts (and uGUI's) become the frame's
// screen record. Windows asked for in a pass run after OnGUI, back to front; for an input event they run
// first, front to back, so the window under the pointer takes it before anything beneath.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class GuiPasses
    {
        sealed class Window
        {
            internal int id;
            internal Rect rect;
            internal Vector2 origin;
            internal Rect screenRect;
            internal Matrix4x4 matrix;
            internal GUI.WindowFunction func;
            internal string title;
            internal Color color;
            internal Color backgroundColor;
            internal Color contentColor;
            internal bool enabled;
            internal GUISkin skin;
        }

        static Dictionary<int, Window> s_Windows = new Dictionary<int, Window>();
        static readonly List<int> Order = new List<int>();
        static readonly Dictionary<int, int> IdBases = new Dictionary<int, int>();
        static readonly Dictionary<int, Vector2> Moves = new Dictionary<int, Vector2>();
        static Window s_Running;
        static Vector2 s_DragFrom;
        static Vector2 s_DragRectAt;

        internal static void Frame(List<HostEvent> events, List<MonoBehaviour> guis)
        {
            foreach (HostEvent he in events)
            {
                Dispatch(guis, MakeEvent(EventType.Layout, he.position, he));
                Dispatch(guis, MakeEvent(he.type, he.position, he));
            }
            Dispatch(guis, MakeEvent(EventType.Layout, Input.mouseGui, null));
            ScreenRecord.Begin();
            Dispatch(guis, MakeEvent(EventType.Repaint, Input.mouseGui, null));
            UI.UguiScene.RecordTexts();
            ScreenRecord.End();
            GuiState.s_Current = null;
        }

        static Event MakeEvent(EventType type, Vector2 position, HostEvent he)
        {
            var e = new Event(type) { m_ScreenPosition = position };
            if (he != null && type == he.type)
            {
                e.m_ScreenDelta = he.delta;
                e.m_Button = he.button;
                e.m_KeyCode = he.keyCode;
                e.m_Character = he.character;
            }
            return e;
        }

        static void Dispatch(List<MonoBehaviour> guis, Event e)
        {
            bool input = Event.IsMouse(e.type) || Event.IsKey(e.type);
            // Behaviours get OnGUI in the order of this list; unlike Unity, GUI.depth has no part
            // in it.
            foreach (MonoBehaviour mb in guis)
            {
                if (!mb.isActiveAndEnabled) continue;
                Dictionary<int, Window> earlier = s_Windows;
                s_Windows = new Dictionary<int, Window>();
                GuiState.s_Current = e;
                Window top = null;
                if (input)
                {
                    top = RunWindowsForInput(earlier, e);
                }
                GuiState.BeginPass(0);
                GuiState.s_MouseBlocked = top != null && Event.IsMouse(e.rawType);
                PlayerLoop.Send(mb, Messages.OnGUI);
                GuiState.s_MouseBlocked = false;
                if (!input)
                {
                    var backToFront = new List<Window>(Ordered(s_Windows));
                    backToFront.Reverse();
                    foreach (Window w in backToFront) RunWindow(w);
                }
                GuiState.EndPass();
            }
        }

        // Front to back; returns the window under the pointer for a mouse event (which also takes a press on it).
        static Window RunWindowsForInput(Dictionary<int, Window> windows, Event e)
        {
            Window top = null;
            if (Event.IsMouse(e.rawType))
            {
                foreach (Window w in Ordered(windows))
                {
                    if (w.screenRect.Contains(e.m_ScreenPosition)) { top = w; break; }
                }
            }
            foreach (Window w in Ordered(windows))
            {
                if (e.type == EventType.Used) break;
                GuiState.s_MouseBlocked = Event.IsMouse(e.rawType) && w != top;
                RunWindow(w);
                GuiState.s_MouseBlocked = false;
            }
            if (top != null && e.type == EventType.MouseDown)
            {
                Focus(top.id);
                e.Use();
            }
            return top;
        }

        static IEnumerable<Window> Ordered(Dictionary<int, Window> windows)
        {
            foreach (int id in Order.ToArray())
            {
                if (windows.TryGetValue(id, out Window w)) yield return w;
            }
        }

        static void RunWindow(Window w)
        {
            GuiState.s_Matrix = w.matrix;
            GuiState.ResetClips(w.origin, w.screenRect);
            GuiState.s_Color = w.color;
            GuiState.s_BackgroundColor = w.backgroundColor;
            GuiState.s_ContentColor = w.contentColor;
            GuiState.s_Enabled = w.enabled;
            GuiState.s_Skin = w.skin;
            GuiState.BeginIds(IdBase(w.id));
            if (!string.IsNullOrEmpty(w.title)) GuiState.Record("window", w.title, new Rect(0f, 0f, w.rect.width, w.rect.height));
            s_Running = w;
            try
            {
                w.func(w.id);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            finally
            {
                s_Running = null;
            }
        }

        static int IdBase(int windowId)
        {
            if (!IdBases.TryGetValue(windowId, out int idBase))
            {
                idBase = 1000000 * (IdBases.Count + 1);
                IdBases[windowId] = idBase;
            }
            return idBase;
        }

        internal static Rect RegisterWindow(int id, Rect rect, GUI.WindowFunction func, GUIContent content)
        {
            if (Moves.TryGetValue(id, out Vector2 moved))
            {
                Moves.Remove(id);
                rect.position = moved;
            }
            s_Windows[id] = new Window
            {
                id = id,
                rect = rect,
                origin = GuiState.s_Offset + rect.position,
                screenRect = GuiState.ToScreen(rect),
                matrix = GuiState.s_Matrix,
                func = func,
                title = content != null ? content.text : "",
                color = GuiState.s_Color,
                backgroundColor = GuiState.s_BackgroundColor,
                contentColor = GuiState.s_ContentColor,
                enabled = GuiState.s_Enabled,
                skin = GuiState.s_Skin
            };
            if (!Order.Contains(id)) Order.Insert(0, id);
            return rect;
        }

        internal static void DragWindow(Rect dragArea)
        {
            Window w = s_Running;
            if (w == null) return;
            int id = GuiState.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (dragArea.Contains(e.mousePosition))
                    {
                        GuiState.s_HotControl = id;
                        s_DragFrom = e.m_ScreenPosition;
                        s_DragRectAt = w.rect.position;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GuiState.s_HotControl == id)
                    {
                        Vector2 delta = GuiState.ToLocalVector(e.m_ScreenPosition - s_DragFrom);
                        Moves[w.id] = s_DragRectAt + delta;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GuiState.s_HotControl == id)
                    {
                        GuiState.s_HotControl = 0;
                        e.Use();
                    }
                    break;
            }
        }

        internal static void BringToFront(int id)
        {
            Order.Remove(id);
            Order.Insert(0, id);
        }

        /// <summary>
        /// This only does what BringToFront does, reordering the window. Unity's FocusWindow also
        /// marks the window as the focused one, apart from its place in the order.
        /// </summary>
        internal static void Focus(int id)
        {
            BringToFront(id);
        }
    }
}
