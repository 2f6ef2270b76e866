using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Melbedor.Client.View.Ugui.Framework;

/// <summary>
/// Placement of GUI-space rectangles (origin top-left, y down) inside a UGUI RectTransform.
/// </summary>
public static class UiPlace
{
    /// <summary>Anchors <paramref name="rt"/> to its parent's top-left corner and places it at <paramref name="gui"/>.</summary>
    public static void At(RectTransform rt, Rect gui)
    {
        rt.anchorMin = new Vector2(0, 1);
        rt.anchorMax = new Vector2(0, 1);
        rt.pivot = new Vector2(0, 1);
        // The anchor is the parent's top-left and UGUI y points up, so the GUI y (down) is
        // negated.
        rt.anchoredPosition = new Vector2(gui.x, -gui.y);
        // sizeDelta equals the size only because anchorMin and anchorMax coincide.
        rt.sizeDelta = new Vector2(gui.width, gui.height);
    }

    /// <summary>Stretches <paramref name="rt"/> over its whole parent.</summary>
    public static void Fill(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Covers the left <paramref name="fraction"/> of the parent, by anchors rather than by size, so it stays right at any scale.
    /// </summary>
    public static void FillLeft(RectTransform rt, float fraction)
    {
        rt.anchorMin = Vector2.zero;
        // The fraction is clamped to 0..1; for example 0.25 covers the left quarter.
        rt.anchorMax = new Vector2(Mathf.Clamp01(fraction), 1);
        rt.pivot = new Vector2(0, 0.5f);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>A GameObject child filling its parent, on the parent's layer.</summary>
    public static RectTransform Child(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        var rt = (RectTransform)go.transform;
        // Passing false keeps the local values rather than compensating for the parent's
        // transform.
        rt.SetParent(parent, false);
        Fill(rt);
        return rt;
    }
}
