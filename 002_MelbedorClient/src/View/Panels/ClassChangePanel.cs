/*
 * Lets the player pick a new role within the same faction and hands the confirmed choice to
 * outside code. Open fills the list with the faction's roles, leaving out the current role and any
 * role whose base class the catalog marks hidden. Draw runs each frame: a row's pick button sets
 * the selection, and the confirm button stores that role's raw value and sets Waiting. TakeChoice
 * hands the stored value out once. Failure, Waiting and Done are driven from outside, and Describe
 * turns a ClassChangeResult into the text shown.
 */
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>Thẻ Chuyển Phái — choose the new role within the faction. The server's verdict shows here in
    /// the same words it gave; on success the window closes.</summary>
    public sealed class ClassChangePanel : IPanel, ISessionScoped
    {
        public const int WindowId = 9126;
        private const float Width = 380f;
        private const float Pad = 12f;
        private const float Top = 28f;
        private const float Line = 22f;
        private const float Row = 30f;

        public string Name { get { return "class-change"; } }
        public bool Visible { get { return _window.Visible; } }

        /// <summary>The server's answer is in flight — the picker holds still until it speaks.</summary>
        public bool Waiting { get; set; }

        /// <summary>The reason the server gave, if it said no.</summary>
        public string Failure { get; set; } = "";

        /// <summary>
        /// The starting height of 300 is replaced by Resize in Open and again on every Draw.
        /// </summary>
        private readonly UiWindow _window = new UiWindow(WindowId, Width, 300f);
        private readonly System.Collections.Generic.List<RoleDefinition> _roles = new System.Collections.Generic.List<RoleDefinition>();
        private FactionId _faction;
        private RoleId _current;
        /// <summary>
        /// Index into _roles, or -1 when no row is picked; it is reset in Open because _roles is
        /// rebuilt there and an old index could point at a different role.
        /// </summary>
        private int _selected = -1;
        /// <summary>
        /// Raw value of the confirmed role, with 0 meaning nothing pending; Close keeps it, so a
        /// choice survives the window closing until TakeChoice or ResetForNewSession clears it.
        /// </summary>
        private int _confirmed;
        /// <summary>
        /// Built lazily from GUI.skin on first use inside drawing, then shared by every instance
        /// because the fields are static.
        /// </summary>
        private static GUIStyle _style;
        private static GUIStyle _wrap;

        /// <summary>Open the picker for a faction, listing its other non-hidden roles.</summary>
        public void Open(FactionId faction, RoleId current)
        {
            _faction = faction;
            _current = current;
            // A reopened picker starts with no pick, no error and the buttons enabled.
            _selected = -1;
            Failure = "";
            Waiting = false;
            _roles.Clear();
            // With no catalog loaded the list stays empty, so only the header, the hint and the
            // close button are drawn.
            if (IdCatalog.IsLoaded)
            {
                foreach (RoleDefinition role in IdCatalog.Current.AllRoles())
                {
                    // Hidden classes stay out of the picker.
                    if (role.Faction == faction && role.Role != current && !IsHiddenRole(role.Role))
                    {
                        _roles.Add(role);
                    }
                }
            }

            _window.Visible = true;
            // Size the window to the list.
            _window.Resize(Width, WindowHeight());
            _window.PlaceCentredOnce(0f);
        }

        /// <summary>Whether the role's base class is hidden in the catalog — a card can't go there.</summary>
        public static bool IsHiddenRole(RoleId role)
        {
            // An unloaded catalog or an empty role counts as not hidden, so such roles are never
            // filtered out by this check.
            if (!IdCatalog.IsLoaded || role.IsNone)
            {
                return false;
            }
            IdCatalog catalog = IdCatalog.Current;
            RoleDefinition definition;
            IdEntry<BaseClassId> baseClass;
            // A role missing from the catalog, or a base class missing from its table, also yields
            // false; only a base class found and flagged Hidden yields true.
            return catalog.TryGetRole(role, out definition)
                && catalog.BaseClasses.TryById(definition.BaseClass, out baseClass)
                && baseClass.Hidden;
        }

        public void Close()
        {
            _window.Visible = false;
            _selected = -1;
            Failure = "";
            Waiting = false;
        }

        /// <summary>
        /// Unlike Close, this also drops any confirmed choice not yet taken, so it cannot carry
        /// into the next session.
        /// </summary>
        public void ResetForNewSession() { Close(); _confirmed = 0; }

        /// <summary>The confirmed role (consumed once read).</summary>
        public RoleId TakeChoice() { RoleId value = new RoleId((ushort)_confirmed); _confirmed = 0; return value; }

        /// <summary>The server confirmed — close.</summary>
        public void Done() { Close(); }

        /// <summary>
        /// The fixed parts are header, gap, message area, button row and padding, plus one Row per
        /// role. With 3 roles: 28+28+90+8+110+36+12 = 312, capped at screen height minus 40.
        /// </summary>
        private float WindowHeight()
        {
            return Mathf.Min(Top + 28f + _roles.Count * Row + 8f + 110f + 36f + Pad, UiScale.Height - 40f);
        }

        /// <summary>Whether the pointer is in the picker — its clicks are its own, not the world's.</summary>
        public bool ContainsMouse(Vector2 mouse) { return _window.ContainsMouse(mouse); }
        public void BringToFront() { _window.BringToFront(); }

        /// <summary>Draws the picker.</summary>
        public void Draw()
        {
            if (!_window.Visible)
            {
                return;
            }
            // Resized every frame as well as in Open, so the cap follows any change in
            // UiScale.Height.
            _window.Resize(Width, WindowHeight());
            _window.ClampToScreen();
            _window.BringToFront();
            _window.Draw(Loc.T("Thẻ Chuyển Phái — chọn phái mới"), DrawBody);
            _window.BringToFront();
        }

        private void DrawBody(int id)
        {
            float x = Pad;
            float w = _window.Width - Pad * 2f;
            float y = Top;
            Color prior = GUI.color;
            IdCatalog catalog = IdCatalog.IsLoaded ? IdCatalog.Current : null;

            GUI.color = UiInk.Dim;
            string fromChart = catalog != null ? catalog.Factions.DisplayName(_faction) : "";
            // Without a current role, a 'not chosen' text takes the role name's place.
            string currentChart = (catalog != null && !_current.IsNone) ? catalog.Roles.DisplayName(_current) : Loc.T("chưa chọn phái");
            GUI.Label(new Rect(x, y, w, Line), fromChart + Loc.T(" · đang là ") + currentChart, Style());
            GUI.color = prior;
            // Advances by Top (28) rather than Line (22), leaving a gap under the header.
            y += Top;

            for (int i = 0; i < _roles.Count; i++)
            {
                RoleDefinition role = _roles[i];
                string chart = catalog != null ? catalog.BaseClasses.DisplayName(role.BaseClass) : "";
                GUI.color = i == _selected ? UiInk.Gold : UiInk.Text;
                GUI.Label(new Rect(x, y, w - 76f, Row), role.DisplayName + " (" + chart + ") · " + Weapons(role), Style());
                GUI.color = prior;
                // The pick buttons are not drawn while Waiting, so the selection cannot change
                // once a request is out. Picking clears Failure, so the description of the new
                // pick replaces the old refusal.
                if (!Waiting && UiButton.Draw(new Rect(x + w - 70f, y + 2f, 70f, 26f), Loc.T("Chọn")))
                {
                    _selected = i;
                    Failure = "";
                }
                y += Row;
            }

            y += 8f;
            // Only one message shows: a refusal wins over the selected role's description, which
            // wins over the hint to pick a row.
            if (Failure.Length > 0)
            {
                GUI.color = UiInk.Bad;
                GUI.Label(new Rect(x, y, w, 44f), Failure, Wrap());
                GUI.color = prior;
            }
            else if (_selected >= 0)
            {
                GUI.color = UiInk.Dim;
                GUI.Label(new Rect(x, y, w, 88f),
                    Loc.T("Đổi sang ") + _roles[_selected].DisplayName + Loc.T(": tốn 1 thẻ. Chiêu đã học quên hết, điểm kỹ năng trả về để học lại. ")
                    + Loc.T("Đồ đang mặc đổi sang đồ tương ứng của phái mới (giữ ngọc đã khảm)."), Wrap());
                GUI.color = prior;
            }
            else
            {
                GUI.color = UiInk.Dim;
                GUI.Label(new Rect(x, y, w, 44f), Loc.T("Bấm \"Chọn\" ở phái muốn đổi sang."), Wrap());
                GUI.color = prior;
            }

            // The confirm and the close sit at the floor of the window.
            float floor = _window.Height - Pad - Top;
            // The confirm button needs a pick and no refusal; after a refusal the player must pick
            // a row again to bring it back.
            if (_selected >= 0 && Failure.Length == 0)
            {
                bool wasEnabled = GUI.enabled;
                GUI.enabled = !Waiting;
                // A click stores the role's raw value for TakeChoice and sets Waiting. That greys
                // this button and hides the pick buttons until Close or outside code clears
                // Waiting.
                if (UiButton.Draw(new Rect(x, floor, 120f, 28f), Waiting ? Loc.T("Đang đổi…") : Loc.T("Xác nhận")) && !Waiting)
                {
                    _confirmed = _roles[_selected].Role.Value;
                    Waiting = true;
                }
                GUI.enabled = wasEnabled;
            }
            if (UiButton.Draw(new Rect(x + w - 90f, floor, 90f, 28f), Loc.T("Đóng")))
            {
                Close();
            }
            // A close asked for through the window itself goes through Close too, so the pick,
            // error and waiting state reset the same way.
            if (_window.TakeClose())
            {
                Close();
            }
            UiWindow.DragBar();
        }

        private static string Weapons(RoleDefinition role)
        {
            // Shows a dash when the catalog is unloaded or the role lists no weapons; otherwise
            // the weapon display names are joined with commas in the role's order.
            if (!IdCatalog.IsLoaded || role.Weapons.Count == 0)
            {
                return "—";
            }
            string[] names = new string[role.Weapons.Count];
            for (int i = 0; i < role.Weapons.Count; i++)
            {
                names[i] = IdCatalog.Current.Weapons.DisplayName(role.Weapons[i]);
            }
            return string.Join(", ", names);
        }

        /// <summary>The server's reason in plain Vietnamese.</summary>
        public static string Describe(ClassChangeResult result, string itemName)
        {
            // itemName is used only for GearWontFit. Any result not listed falls to the default
            // message, which says the card is still in the bag.
            switch (result)
            {
                case ClassChangeResult.NoCard: return Loc.T("Bạn không còn Thẻ Chuyển Phái.");
                case ClassChangeResult.Level: return Loc.T("Chưa đủ cấp để dùng Thẻ Chuyển Phái.");
                case ClassChangeResult.SameFaction: return Loc.T("Chỉ đổi được sang phái cùng tộc.");
                case ClassChangeResult.SameRole: return Loc.T("Bạn đang là phái này rồi.");
                case ClassChangeResult.GearWontFit:
                    return Loc.T("Phái mới không mặc được «") + itemName + Loc.T("» và không có món tương ứng. Tháo nó ra rồi dùng lại thẻ.");
                case ClassChangeResult.Busy: return Loc.T("Đang bận (giao dịch / đang đổi). Thử lại sau giây lát.");
                case ClassChangeResult.Dead: return Loc.T("Hồi sinh rồi mới đổi phái được.");
                case ClassChangeResult.TangKinhActive:
                    return Loc.T("Đang dùng class Tàng Kinh Các — về class gốc (bảng Kinh Mạch) rồi mới dùng thẻ.");
                default: return Loc.T("Không đổi được phái lúc này. Thẻ vẫn còn trong túi.");
            }
        }

        private static GUIStyle Style()
        {
            if (_style != null) return _style;
            _style = White(new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft });
            return _style;
        }

        private static GUIStyle Wrap()
        {
            if (_wrap != null) return _wrap;
            _wrap = White(new GUIStyle(GUI.skin.label) { wordWrap = true });
            return _wrap;
        }

        /// <summary>
        /// Text is white in all four states, so the GUI.color set before each label alone decides
        /// the shown colour.
        /// </summary>
        private static GUIStyle White(GUIStyle style)
        {
            style.normal.textColor = Color.white;
            style.hover.textColor = Color.white;
            style.active.textColor = Color.white;
            style.focused.textColor = Color.white;
            return style;
        }
    }
}
