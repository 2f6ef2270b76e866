// Stand-in for the Unity engine: GraphicRaycaster, the hit test of a canvas: every active graphic with
// raycastTarget whose rectangle holds the pointer, and that every raycast filter above it (RectMask2D, the
// client's own) lets through; later-drawn graphics come first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = gameObject.GetComponent<Canvas>();
            if (canvas == null || !canvas.enabled) return;
            int depth = 0;
            Walk(transform, canvas, eventData.position, resultAppendList, ref depth);
        }

        static void Walk(Transform node, Canvas canvas, Vector2 point, List<RaycastResult> results, ref int depth)
        {
            GameObject go = node.gameObject;
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.m_Components)
            {
                if (!(c is Graphic g) || !g.isActiveAndEnabled) continue;
                depth++;
                if (!g.raycastTarget) continue;
                if (!UguiScene.ScreenRect(g.rectTransform, g.RaycastInsets).Contains(point)) continue;
                if (!PassesFilters(node, point)) continue;
                // Hits go in hierarchy order with depth rising; Unity's GraphicRaycaster sorts
                // them topmost first.
                results.Add(new RaycastResult { gameObject = go, depth = depth, sortingOrder = canvas.sortingOrder });
            }
            foreach (Transform child in node.m_Children.ToArray())
            {
                Walk(child, canvas, point, results, ref depth);
            }
        }

        static bool PassesFilters(Transform node, Vector2 point)
        {
            for (Transform t = node; t != null; t = t.parent)
            {
                foreach (Component c in t.gameObject.m_Components.ToArray())
                {
                    if (!(c is ICanvasRaycastFilter filter) || c.m_Destroyed) continue;
                    if (c is Behaviour b && !b.enabled) continue;
                    if (!filter.IsRaycastLocationValid(point, null)) return false;
                }
                // Stops at any Canvas; Unity's filter walk goes past a nested canvas unless that
                // canvas overrides sorting.
                if (t.gameObject.GetComponent<Canvas>() != null) break;
            }
            return true;
        }
    }
}
