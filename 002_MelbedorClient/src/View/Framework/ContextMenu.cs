using System.Collections.Generic;
using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>One row: the host's id for it, the words on it, and — when nonempty — why it cannot
    /// be chosen right now. A disabled row still names itself, so the person sees why the option
    /// they expected cannot be picked instead of wondering where it went.</summary>
    public struct MenuItem
    {
        public int Id;
        public string Label;
        public string Blocked;

        public MenuItem(int id, string label, string blocked = "")
        {
            Id = id;
            Label = label;
            // Null becomes "", so Draw can test Blocked.Length with no null check.
            Blocked = blocked ?? "";
        }
    }

    /// <summary>
    /// The floating list a right-click on a character or a party member opens: one title and
    /// several rows, put down when a row is picked or the host closes it.
    ///
    /// Deliberately not a window: no title bar, no fixed size, no position to remember. It is
    /// drawn in the skin's box and clamped onscreen like every other popup.
    /// </summary>
    public sealed class ContextMenu : IPanel
    {
        public const float Width = 190f;
        public const float RowHeight = 24f;
        public const float Pad = 6f;
        private const float TitleHeight = 20f;

        private Vector2 _origin;
        private readonly string _name;

        private int _picked;
        private string _pickedContext = "";
        private GUIStyle _titleStyle;
        private GUIStyle _blockedStyle;

        private readonly List<MenuItem> _items = new List<MenuItem>();
        private string _title = "";
        private string _context = "";

        /// <summary>The name is the key this menu reports under.</summary>
        public ContextMenu(string name) { _name = name ?? "menu"; }

        public string Name { get { return _name; } }
        public bool Visible { get; private set; }

        /// <summary>The id of whoever the menu was opened on, or "" when it was not opened on anyone.
        /// Close clears it, so TakeChoice hands over the value captured when the row was picked.</summary>
        public string Context { get { return _context; } }

        /// Put the menu down where the cursor was and fill it. Opening replaces whatever was there:
        /// two right-clicks are one right-click showing the newer mouse, not a stack.
        public void Open(Vector2 origin, string title, string context, IList<MenuItem> items)
        {
            _origin = origin;
            _title = title ?? "";
            _context = context ?? "";
            _items.Clear();
            // The items are copied into the menu's own list, so the caller may reuse or change its
            // list after Open.
            for (int i = 0; i < items.Count; i++) { _items.Add(items[i]); }
            Visible = true;
        }

        public void Close()
        {
            Visible = false;
            _items.Clear();
            _title = "";
            _context = "";
        }

        /// <summary>The chosen item's id, then forgets it, so each choice is read once.</summary>
        public int TakeChoice(out string context)
        {
            // The id and context are read and cleared together; a second call returns 0 and "".
            int id = _picked;
            context = _pickedContext;
            _picked = 0;
            _pickedContext = "";
            return id;
        }

        /// Where the rows are right now, clamped onscreen exactly like a window is clamped: a menu
        /// opened near the right edge must not grow off it, because its buttons would be unclickable.
        public Rect Bounds
        {
            get
            {
                if (!Visible) { return Rect.zero; }
                // Height example with 3 rows: 20 + 3 × 26 + 2 × 6 = 110.
                float height = TitleHeight + _items.Count * (RowHeight + 2f) + 2f * Pad;
                // The Max keeps the clamp's upper bound at 0 or more. On a screen narrower than
                // the menu, the menu sits at the left edge.
                float x = Mathf.Clamp(_origin.x, 0f, Mathf.Max(0f, UiScale.Width - Width));
                float y = Mathf.Clamp(_origin.y, 0f, Mathf.Max(0f, UiScale.Height - height));
                return new Rect(x, y, Width, height);
            }
        }

        // PanelStack's foreground claim: while the pointer is over the box the menu's buttons
        // answer, and the window behind it must not.
        public bool ContainsMouse(Vector2 mouse) => Visible && Bounds.Contains(mouse);
        public void BringToFront() { }   // no z-order among overlaps: one menu, opened deliberately

        public void Draw()
        {
            // With no items nothing is drawn, yet Visible stays true and ContainsMouse still
            // claims the box.
            if (!Visible || _items.Count == 0) { return; }
            EnsureStyles();

            // Start from a clean draw state: no tints left over from whatever drew before, and enabled.
            GUI.color = Color.white;
            GUI.contentColor = Color.white;
            GUI.backgroundColor = Color.white;
            GUI.enabled = true;

            Rect box = Bounds;
            GUI.Box(box, GUIContent.none, UiSkin.Get().box);

            float x = box.x + Pad;
            float w = box.width - 2f * Pad;
            float y = box.y + Pad;
            GUI.Label(new Rect(x, y, w, TitleHeight), _title, _titleStyle);
            y += TitleHeight;

            for (int i = 0; i < _items.Count; i++)
            {
                MenuItem item = _items[i];
                Rect row = new Rect(x, y, w, RowHeight);
                if (item.Blocked.Length == 0)
                {
                    if (GUI.Button(row, item.Label))
                    {
                        _picked = item.Id;
                        _pickedContext = _context;     // one-shot, same lifetime as _picked's
                        Close();
                        return;   // Close() emptied the items; the rows below must not read it
                    }
                }
                else
                {
                    // This draws a greyed, unclickable button that still shows its label. Enabled
                    // is turned back on so later rows, and whatever draws next, stay live.
                    GUI.enabled = false;
                    GUI.Button(row, item.Label);
                    GUI.enabled = true;
                    // The reason is drawn right-aligned over the same row.
                    GUI.Label(new Rect(row.x + 6f, row.y + 3f, row.width - 12f, RowHeight),
                        item.Blocked, _blockedStyle);
                }
                y += RowHeight + 2f;
            }
        }

        private void EnsureStyles()
        {
            // Both styles are built together, so one null test covers both.
            if (_titleStyle != null) { return; }
            _titleStyle = new GUIStyle(UiSkin.Get().label) { fontStyle = FontStyle.Bold };
            _blockedStyle = new GUIStyle(UiSkin.Get().label)
            {
                alignment = TextAnchor.MiddleRight,
                fontSize = 12,
                normal = { textColor = new Color(0.75f, 0.6f, 0.45f) },
            };
        }
    }
}
