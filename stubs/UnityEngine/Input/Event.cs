// Stand-in for the Unity engine: Event, the GUI event OnGUI is handling. mousePosition is read in the space of
// the current GUI.matrix, group, scroll view or window; a mouse event outside the visible area of that clip
// reads far away, so controls clipped out do not take it.
namespace UnityEngine
{
    public sealed class Event
    {
        internal EventType m_Type;
        internal EventType m_RawType;
        internal Vector2 m_ScreenPosition;
        internal Vector2 m_ScreenDelta;
        internal int m_Button;
        internal KeyCode m_KeyCode;
        internal char m_Character;
        internal bool m_Shift;

        internal Event(EventType type)
        {
            m_Type = type;
            m_RawType = type;
        }

        public static Event current { get { return GuiState.s_Current; } }

        public EventType type { get { return m_Type; } set { m_Type = value; } }
        public EventType rawType { get { return m_RawType; } }
        public int button { get { return m_Button; } }
        public KeyCode keyCode { get { return m_KeyCode; } }
        public char character { get { return m_Character; } }
        public bool shift { get { return m_Shift; } }

        public Vector2 mousePosition { get { return GuiState.ToLocal(m_ScreenPosition, IsMouse(m_RawType)); } }
        public Vector2 delta { get { return GuiState.ToLocalVector(m_ScreenDelta); } }

        internal static bool IsMouse(EventType type)
        {
            return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.ScrollWheel;
        }

        internal static bool IsKey(EventType type)
        {
            return type == EventType.KeyDown || type == EventType.KeyUp;
        }

        public void Use()
        {
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout) return;
            m_Type = EventType.Used;
        }

        // While a control holds the mouse, mouse events reach only that control; others read Ignore.
        public EventType GetTypeForControl(int controlID)
        {
            if ((IsMouse(m_Type) || IsKey(m_Type)) && !GUI.enabled) return EventType.Ignore;
            if (GUIUtility.hotControl == 0) return m_Type;
            if (IsMouse(m_Type)) return GUIUtility.hotControl == controlID ? m_Type : EventType.Ignore;
            return m_Type;
        }
    }
}
