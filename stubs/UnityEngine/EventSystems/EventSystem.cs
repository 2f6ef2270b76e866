// Stand-in for the Unity engine: EventSystem, which sends the mouse to the uGUI components under it. Each frame
// (before the scripts' Update) it asks the raycasters what lies under the pointer, sends enter/exit, down/up and
// click (a click is a press and a release on the same handler), selects what was pressed, and hands the frame's
// keys to a focused TMP_InputField.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> Enabled = new List<EventSystem>();

        GameObject m_Over;
        List<GameObject> m_Hovered = new List<GameObject>();
        GameObject m_PointerPress;
        GameObject m_ClickCandidate;
        GameObject m_Selected;

        public static EventSystem current { get { return Enabled.Count > 0 ? Enabled[0] : null; } }

        public GameObject currentSelectedGameObject { get { return m_Selected; } }

        // Whether the mouse was over a uGUI raycast target when the EventSystem last looked.
        public bool IsPointerOverGameObject() { return IsPointerOverGameObject(-1); }

        public bool IsPointerOverGameObject(int pointerId)
        {
            // In this stub any pointer id other than -1 gives false. Unity also answers for touch
            // pointer ids.
            return pointerId == -1 && m_Over != null;
        }

        void OnEnable()
        {
            if (!Enabled.Contains(this)) Enabled.Add(this);
        }

        void OnDisable()
        {
            Enabled.Remove(this);
        }

        internal static void ProcessFrame()
        {
            EventSystem system = current;
            if (system != null && system.isActiveAndEnabled) system.Process();
        }

        void Process()
        {
            // Only the left mouse button is followed here. Unity's input module also sends right
            // and middle presses, drags, scrolls and keyboard move and submit events, which this
            // stub never sends.
            var data = new PointerEventData(this)
            {
                position = Input.mousePosition,
                pointerId = -1,
                button = PointerEventData.InputButton.Left
            };
            var results = new List<RaycastResult>();
            RaycastAll(data, results);
            GameObject hit = results.Count > 0 ? results[0].gameObject : null;
            m_Over = hit;

            EnterAndExit(hit, data);
            if (Input.GetMouseButtonDown(0)) Press(hit, data);
            if (Input.MouseReleasedThisFrame(0)) Release(hit, data);

            if (m_Selected != null && !m_Selected.m_Destroyed)
            {
                TMP_InputField field = m_Selected.GetComponent<TMP_InputField>();
                if (field != null && field.isActiveAndEnabled) field.ProcessKeys(Input.FrameEvents);
            }
        }

        void RaycastAll(PointerEventData data, List<RaycastResult> results)
        {
            foreach (GameObject go in PlayerLoop.GameObjects.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is BaseRaycaster raycaster && raycaster.isActiveAndEnabled)
                    {
                        try { raycaster.Raycast(data, results); }
                        catch (Exception e) { Debug.LogException(e); }
                    }
                }
            }
            // Hits are ranked by sortingOrder, then by depth, highest first in both. Unity's
            // comparer also weighs the camera, the sorting layer and the distance.
            results.Sort((a, b) => a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : b.depth.CompareTo(a.depth));
        }

        void EnterAndExit(GameObject hit, PointerEventData data)
        {
            var now = new List<GameObject>();
            for (Transform t = hit != null ? hit.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            foreach (GameObject left in m_Hovered)
            {
                if (!now.Contains(left)) Execute<IPointerExitHandler>(left, h => h.OnPointerExit(data));
            }
            foreach (GameObject entered in now)
            {
                if (!m_Hovered.Contains(entered)) Execute<IPointerEnterHandler>(entered, h => h.OnPointerEnter(data));
            }
            m_Hovered = now;
        }

        void Press(GameObject hit, PointerEventData data)
        {
            GameObject down = HandlerOf<IPointerDownHandler>(hit);
            GameObject click = HandlerOf<IPointerClickHandler>(hit);
            SetSelected(SelectableOf(hit));
            if (down != null) Execute<IPointerDownHandler>(down, h => h.OnPointerDown(data));
            m_PointerPress = down ?? click;
            m_ClickCandidate = click;
        }

        void Release(GameObject hit, PointerEventData data)
        {
            if (m_PointerPress != null) Execute<IPointerUpHandler>(m_PointerPress, h => h.OnPointerUp(data));
            GameObject click = HandlerOf<IPointerClickHandler>(hit);
            if (m_ClickCandidate != null && click == m_ClickCandidate) Execute<IPointerClickHandler>(click, h => h.OnPointerClick(data));
            m_PointerPress = null;
            m_ClickCandidate = null;
        }

        // The nearest GameObject from hit upwards with an active handler of the kind.
        static GameObject HandlerOf<T>(GameObject hit) where T : class
        {
            for (Transform t = hit != null ? hit.transform : null; t != null; t = t.parent)
            {
                foreach (Component c in t.gameObject.m_Components)
                {
                    if (c is T && Usable(c)) return t.gameObject;
                }
            }
            return null;
        }

        static GameObject SelectableOf(GameObject hit)
        {
            for (Transform t = hit != null ? hit.transform : null; t != null; t = t.parent)
            {
                Selectable s = t.gameObject.GetComponent<Selectable>();
                if (s != null && s.isActiveAndEnabled && s.interactable) return t.gameObject;
            }
            return null;
        }

        static bool Usable(Component c)
        {
            if (c.m_Destroyed) return false;
            return !(c is Behaviour b) || b.isActiveAndEnabled;
        }

        static void Execute<T>(GameObject go, Action<T> call) where T : class
        {
            if (go == null || go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is T handler && Usable(c))
                {
                    try { call(handler); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        // A newly selected TMP_InputField takes focus; the one left behind lets it go.
        internal void SetSelected(GameObject selected)
        {
            if (selected == m_Selected) return;
            GameObject old = m_Selected;
            m_Selected = selected;
            if (old != null)
            {
                TMP_InputField field = old.GetComponent<TMP_InputField>();
                if (field != null) field.DeactivateInputField(false);
            }
            if (selected != null)
            {
                TMP_InputField field = selected.GetComponent<TMP_InputField>();
                if (field != null) field.Focus();
            }
        }
    }
}
