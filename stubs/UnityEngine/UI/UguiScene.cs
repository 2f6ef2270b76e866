// Stand-in for the Unity engine: what uGUI would put on screen. Each frame the texts of the active TextMeshPro
// components under enabled overlay canvases (in canvas order, then hierarchy order) are noted with their
// visible rectangles in GUI coordinates, clipped by RectMask2D and left out when fully transparent.
using System;
using System.Collections.Generic;
using TMPro;

namespace UnityEngine.UI
{
    internal static class UguiScene
    {
        // The rectangle in screen pixels (origin bottom-left), moved in by insets (left, bottom, right, top).
        internal static Rect ScreenRect(RectTransform rt, Vector4 insets)
        {
            Rect r = rt.rect;
            r = Rect.MinMaxRect(r.xMin + insets.x, r.yMin + insets.y, r.xMax - insets.z, r.yMax - insets.w);
            Matrix4x4 m = rt.localToWorldMatrix;
            Vector3 a = m.MultiplyPoint(new Vector3(r.xMin, r.yMin, 0f));
            Vector3 b = m.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0f));
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        internal static void RecordTexts()
        {
            var canvases = new List<Canvas>();
            foreach (GameObject go in PlayerLoop.GameObjects)
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                Canvas canvas = go.GetComponent<Canvas>();
                if (canvas != null && canvas.enabled && go.transform is RectTransform rt && rt.RootCanvas() != null) canvases.Add(canvas);
            }
            var ordered = new List<Canvas>(canvases);
            ordered.Sort((x, y) => x.sortingOrder != y.sortingOrder ? x.sortingOrder.CompareTo(y.sortingOrder) : canvases.IndexOf(x).CompareTo(canvases.IndexOf(y)));
            foreach (Canvas canvas in ordered)
            {
                Walk(canvas.transform, 1f, null);
            }
        }

        static void Walk(Transform node, float alpha, Rect? clip)
        {
            GameObject go = node.gameObject;
            if (!go.activeInHierarchy) return;
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            // Alpha always multiplies down the tree; in Unity a CanvasGroup with
            // ignoreParentGroups set leaves its parents' groups out.
            if (group != null && group.enabled) alpha *= group.alpha;
            Canvas nested = go.GetComponent<Canvas>();
            if (nested != null && !nested.enabled) return;
            if (node is RectTransform rt)
            {
                RectMask2D mask = go.GetComponent<RectMask2D>();
                if (mask != null && mask.enabled)
                {
                    Rect r = ScreenRect(rt, Vector4.zero);
                    clip = clip.HasValue ? GuiState.Intersect(clip.Value, r) : r;
                }
                foreach (Component c in go.m_Components)
                {
                    if (c is TMP_Text text && text.isActiveAndEnabled) Note(text, rt, alpha, clip);
                }
            }
            foreach (Transform child in node.m_Children.ToArray())
            {
                Walk(child, alpha, clip);
            }
        }

        static void Note(TMP_Text text, RectTransform rt, float alpha, Rect? clip)
        {
            string shown = text.VisibleText();
            if (string.IsNullOrEmpty(shown) || alpha * text.color.a <= 0f) return;
            Rect r = ScreenRect(rt, Vector4.zero);
            if (clip.HasValue)
            {
                if (!r.Overlaps(clip.Value)) return;
                r = GuiState.Intersect(r, clip.Value);
            }
            Rect gui = new Rect(r.x, Screen.height - r.yMax, r.width, r.height);
            ScreenRecord.Add(text.InputFieldKind(), shown, gui, false, text.InInputFocus());
        }
    }
}
