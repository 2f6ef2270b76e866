using System.Collections.Generic;
using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    // A small list of clickable rows that pops up on demand and then gets out of
    // the way. Toggling it for the target it is already open for closes it, and
    // clicking a row picks it and shuts the panel. Does not draw while closed,
    // so the empty frame costs nothing.
    public sealed class RowMenu
    {
        private const float Width = 150f;
        private const float RowHeight = 22f;
        private const float Pad = 3f;

        public string Target { get; private set; }
        public bool Visible { get { return !string.IsNullOrEmpty(Target); } }

        // Where the panel was last opened from; the panel is drawn at its top-left.
        public Rect Area { get; private set; }

        public RowMenu() { Target = ""; }

        // Open the panel for `target`, or close it if it was already open for it.
        public void Toggle(string target, Rect area)
        {
            Area = area;
            // Toggling the target that is already open closes the panel. A null target becomes "",
            // which also leaves it closed. Area is replaced even when closing.
            Target = Target == target ? "" : (target ?? "");
        }

        public void Close() { Target = ""; }

        // Draws the panel when open and reports a chosen row. Returns the index into
        // `items` the user picked this frame, or -1. Picking closes the panel.
        public int Draw(IReadOnlyList<string> items)
        {
            Rect area = Area;
            // A closed menu, a null list or an empty list draws nothing and returns -1.
            if (!Visible || items == null || items.Count == 0) return -1;

            // Three items give 3 × 22 + 2 × 3 = 72 px.
            float height = items.Count * RowHeight + Pad * 2f;
            Rect rect = new Rect(
                area.x,
                Mathf.Clamp(area.y, area.y, Mathf.Max(area.y, area.yMax - height)),
                Width, height);

            GUI.Box(rect, GUIContent.none, UiSkin.Get().box);
            float x = rect.x + Pad, w = rect.width - Pad * 2f;
            float y = rect.y + Pad;
            int picked = -1;
            for (int i = 0; i < items.Count; i++)
            {
                Rect row = new Rect(x, y, w, RowHeight);
                if (GUI.Button(row, items[i], ItemStyle())) picked = i;
                y += RowHeight;
            }
            // The menu closes only after the loop, so every row is still drawn on the pass that
            // saw the pick.
            if (picked >= 0) Close();
            return picked;
        }

        private static GUIStyle _itemStyle;
        /// <summary>
        /// The style is static and shared by every RowMenu, and it needs GUI.skin, so it is first
        /// built inside OnGUI.
        /// </summary>
        private static GUIStyle ItemStyle()
        {
            if (_itemStyle != null) return _itemStyle;
            _itemStyle = new GUIStyle(GUI.skin.button) { fontSize = 13, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(6, 4, 2, 2) };
            return _itemStyle;
        }
    }
}
