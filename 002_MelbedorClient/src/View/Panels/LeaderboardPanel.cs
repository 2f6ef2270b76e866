/*
 * Shows a paged leaderboard with one tab per board and a click-through command menu on player
 * rows. It never talks to the server itself: outside code polls TakeRequest each frame and sends
 * the returned board and page, then passes the reply to Apply, which drops replies for any board
 * other than the current one. Player actions chosen in the menu (inspect, whisper, befriend,
 * block, unblock) are parked in single-name slots. The owner drains them with the Take methods,
 * and each Take clears its slot so an action is handled only once. Draw must run inside Unity's
 * GUI pass because the styles are built from GUI.skin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Social;
using Melbedor.Client.View.World;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>Bảng xếp hạng. Tabs theo nhóm: cấp, lực chiến, phụ ma, phó bản, boss, PvP, bang.
    /// Mũi tên Trước/Sau để lật trang; 3 hạng trên in vàng, có dòng "Hạng của bạn".</summary>
    public sealed class LeaderboardPanel : IFramedPanel
    {
        private const float Width = 620f;
        private const float Pad = 14f;
        private const float Row = 26f;
        private const float TabHeight = 28f;

        /// <summary>
        /// Must stay in the same order as TabBoards: DrawBody maps the current board to a tab index
        /// with Array.IndexOf and maps a clicked tab index back through TabBoards.
        /// </summary>
        private static readonly string[] TabNamesVi =
        {
            Loc.N("Cấp"), Loc.N("Lực chiến"), Loc.N("Phụ ma"), Loc.N("Phó bản"),
            Loc.N("Boss"), Loc.N("PvP thắng"), Loc.N("Bang"),
        };
        private static readonly LeaderboardBoard[] TabBoards =
        {
            LeaderboardBoard.Level, LeaderboardBoard.CombatPower, LeaderboardBoard.Enhance, LeaderboardBoard.DungeonBosses,
            LeaderboardBoard.BossKills, LeaderboardBoard.PvpWins, LeaderboardBoard.Guild,
        };
        private static readonly Color MineColor = UiInk.Gold;
        private static readonly Color TopColor = UiInk.Gold;
        /// <summary>
        /// Shared static scratch list, cleared and refilled by BuildMenuItems before each use; its
        /// contents only hold for the current call.
        /// </summary>
        private static readonly List<string> MenuItems = new(4);

        private bool _visible;
        private LeaderboardBoard _board;
        private int _page;
        /// <summary>
        /// Stays false from the moment a tab is opened or changed until a matching reply arrives,
        /// so stale _data is never drawn under a new tab.
        /// </summary>
        private bool _hasData;             // server đã trả lời?
        private LeaderboardPacket _data;
        /// <summary>
        /// One-shot flag, consumed by TakeRequest; set by Open, tab changes and page arrows.
        /// </summary>
        private bool _wantRequest;
        private readonly RowMenu _menu = new RowMenu();

        private SocialState _social;
        private string _myName = "";
        private string _whisper, _befriend, _block, _unblock, _inspect;

        private static string[] TabNames => Loc.Array(TabNamesVi);

        public string Name => Loc.T("xếp hạng");
        public bool Visible => _visible;

        /// <summary>
        /// Every open starts again on the Level board, page 0, with data cleared and a fresh
        /// request queued.
        /// </summary>
        public void Open()
        {
            _visible = true;
            _board = LeaderboardBoard.Level;
            _page = 0;
            _hasData = false;
            _wantRequest = true;
        }

        public void Toggle()
        {
            if (_visible) Close(); else Open();
        }

        public void Close()
        {
            _visible = false;
            _menu.Close();
        }

        public void CloseMenu() => _menu.Close();

        public void Bind(SocialState social, string myName)
        {
            _social = social;
            _myName = myName ?? "";
        }

        /// <summary>Tên cần nhắn riêng.</summary>
        public bool TakeWhisper(out string name)
        {
            name = _whisper;
            _whisper = null;
            return !string.IsNullOrEmpty(name);
        }

        /// <summary>Tên cần xin kết bạn.</summary>
        public bool TakeBefriend(out string name)
        {
            return Take(ref _befriend, out name);
        }

        /// <summary>Tên cần chặn <c>(name, block)</c>.</summary>
        public bool TakeBlock(out string name, out bool block)
        {
            // If both a block and an unblock are pending, the block wins and both slots are
            // cleared anyway.
            block = !string.IsNullOrEmpty(_block);
            name = block ? _block : _unblock;
            _block = null;
            _unblock = null;
            return !string.IsNullOrEmpty(name);
        }

        private static bool Take(ref string slot, out string name)
        {
            name = slot;
            slot = null;
            return !string.IsNullOrEmpty(name);
        }

        private bool IsFriend(string name)
        {
            if (_social == null) return false;
            for (int i = 0; i < _social.Friends.Count; i++)
                if (string.Equals(_social.Friends[i].Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private bool IsMe(string name) => string.Equals(name, _myName, StringComparison.OrdinalIgnoreCase);

        /// <summary>Thực đơn lệnh cho một nhân vật: xem thông tin; với người khác thêm nhắn riêng,
        /// kết bạn (nếu chưa là bạn) và chặn / bỏ chặn.</summary>
        private void BuildMenuItems(string target)
        {
            MenuItems.Clear();
            MenuItems.Add(Loc.T("Xem thông tin"));
            // For your own name the menu holds only the inspect entry.
            if (IsMe(target)) return;
            MenuItems.Add(Loc.T("Nhắn riêng"));
            if (!IsFriend(target)) MenuItems.Add(Loc.T("Kết bạn"));
            // Shows exactly one of unblock or block depending on current state; with no social
            // state bound it always offers block.
            MenuItems.Add(_social != null && _social.IsBlocked(target) ? Loc.T("Bỏ chặn") : Loc.T("Chặn"));
        }

        private void DrawMenu()
        {
            if (!_menu.Visible) return;
            string target = _menu.Target;
            // Rebuilt every frame so the entries follow friend or block changes made while the
            // menu is open.
            BuildMenuItems(target);
            int picked = _menu.Draw(MenuItems);
            if (picked < 0) return;
            string item = MenuItems[picked];
            // Picks are matched by their translated label text, so these strings must match the
            // ones added in BuildMenuItems.
            if (item == Loc.T("Xem thông tin")) _inspect = target;
            else if (item == Loc.T("Nhắn riêng")) _whisper = target;
            else if (item == Loc.T("Kết bạn")) _befriend = target;
            else if (item == Loc.T("Chặn")) _block = target;
            else if (item == Loc.T("Bỏ chặn")) _unblock = target;
        }

        public void Apply(LeaderboardPacket packet)
        {
            if (packet.Board != _board) return;      // trả lời cũ khi đã đổi tab
            _data = packet;
            // The page shown follows the server's reply, not the page that was asked for.
            _page = packet.Page;
            _hasData = true;
        }

        /// <summary>Tên vừa click → mở mục "Xem thông tin" ở panel ngoài.</summary>
        public bool TakeInspect(out string name)
        {
            name = _inspect;
            _inspect = null;
            return !string.IsNullOrEmpty(name);
        }

        /// <summary>UI cần xin trang mới <c>(tab hiện tại, trang hiện tại)</c>.</summary>
        public bool TakeRequest(out LeaderboardBoard board, out byte page)
        {
            board = _board;
            // The page is cast to byte, so only pages 0 to 255 can be requested as stated.
            page = (byte)_page;
            // The flag is cleared even when the panel is hidden, so a request pending at close is
            // dropped rather than sent later.
            bool request = _wantRequest && _visible;
            _wantRequest = false;
            return request;
        }

        public Rect Bounds
        {
            get
            {
                var safe = HudLayout.Safe;
                float height = 442f;
                // Height is 442 capped at the safe height minus 8, and width is 620 capped at the
                // safe width minus 16. Example: a 1280x720 safe area gives a 620x442 box at x
                // offset 330 and y offset (720-442)*0.4 = 111.2, which sits a little above centre.
                height = Mathf.Min(height, safe.height - 8f);
                float w = Mathf.Min(Width, safe.width - 16f);
                return new Rect(safe.x + (safe.width - w) * 0.5f,
                                safe.y + Mathf.Max(0f, (safe.height - height) * 0.4f), w, height);
            }
        }

        public bool ContainsMouse(Vector2 mouse) => _visible && Bounds.Contains(mouse);

        public void BringToFront() { }

        public void Draw()
        {
            if (!_visible) return;
            EnsureStyles();
            var box = Bounds;

            UiFrame.Paint(box, Loc.T("Bảng xếp hạng"), 18f);
            // While the menu is open, the body is drawn shielded so clicks meant for the menu do
            // not also hit rows or tabs underneath.
            GuiShield.Draw(_menu.Visible, () => DrawBody(box));
            DrawMenu();
            // A click outside the panel closes the menu; the menu is drawn after the body so it
            // paints on top.
            if (_menu.Visible && GuiShield.EatOutside(box)) _menu.Close();
        }

        private void DrawBody(Rect box)
        {
            // Content width is the box width minus 28. Example: a 620 box gives w = 592, and the
            // name column below is 592 - 44 - 150 - 130 = 268.
            float x = box.x + Pad, w = box.width - TabHeight;
            float y = box.y + Pad;

            if (UiFrame.Close(box)) Close();
            y += 30f;

            int idx = Array.IndexOf(TabBoards, _board);
            int picked = UiFrame.Tabs(new Rect(x, y, w, TabHeight), TabNames, idx, 6f);
            // Changing tab resets to page 0, hides the old rows and queues a request for the new
            // board.
            if (picked >= 0)
            {
                _board = TabBoards[picked];
                _page = 0;
                _hasData = false;
                _wantRequest = true;
            }
            y += 36f;

            // Header.
            float colRank = 44f, colValue = 150f, colExtra = 130f, colName = w - colRank - colValue - colExtra;
            GUI.Label(new Rect(x, y, colRank, Row), "#", _dimCell);
            GUI.Label(new Rect(x + colRank, y, colName, Row),
                _board == LeaderboardBoard.Guild ? Loc.T("Bang") : Loc.T("Nhân vật"), _dimCell);
            GUI.Label(new Rect(x + colRank + colName, y, colExtra, Row),
                _board == LeaderboardBoard.Guild ? Loc.T("Thành viên") : Loc.T("Nghề"), _dimCell);
            GUI.Label(new Rect(x + w - colValue, y, colValue, Row), ValueHeader(_board), _dimCell);
            y += Row;
            UiRule.Horizontal(x, y - 2f, w);

            if (!_hasData)
                GUI.Label(new Rect(x, y + 4f, w, Row), Loc.T("Đang tải..."), _dim);
            else if (_data.Rows == null || _data.Rows.Count == 0)
                GUI.Label(new Rect(x, y + 4f, w, Row), Loc.T("Chưa có ai trên bảng này."), _dim);
            else
                for (int i = 0; i < _data.Rows.Count; i++)
                {
                    var row = _data.Rows[i];
                    float ry = y + i * Row;
                    // The top three ranks use the bold gold style; all other ranks use the plain
                    // cell style.
                    var style = row.Rank <= 3 ? _top : _cell;

                    // Trừ dòng bang: giống danh sách bạn bè, click tên để mở thực đơn lệnh nhân vật.
                    if (_board != LeaderboardBoard.Guild && GUI.Button(new Rect(x, ry, w, 25f), GUIContent.none, GUIStyle.none))
                    {
                        BuildMenuItems(row.Name);
                        // Menu height is 22 per entry plus 6. Example: four entries give 94.
                        float mh = MenuItems.Count * (20f + 2f) + 6f;
                        // Gần đáy bảng thì đẩy thực đơn lên trên, không lòi khỏi khung.
                        float my0 = Mathf.Min(ry + Row, box.yMax - Pad - mh);
                        _menu.Toggle(row.Name, new Rect(x + colRank, my0, 150f, mh));
                    }
                    // Hover tint is drawn behind the labels that follow and is skipped for guild
                    // rows like the click.
                    if (_board != LeaderboardBoard.Guild && new Rect(x, ry, w, Row).Contains(Event.current.mousePosition))
                    {
                        var c0 = GUI.color;
                        GUI.color = new Color(0.35f, 0.20f, 0.05f, 0.18f);
                        GUI.DrawTexture(new Rect(x, ry, w, 25f), Texture2D.whiteTexture);
                        GUI.color = c0;
                    }

                    GUI.Label(new Rect(x, ry, colRank, Row), row.Rank.ToString(), style);
                    GUI.Label(new Rect(x + colRank, ry, colName, Row), row.Name, style);
                    GUI.Label(new Rect(x + colRank + colName, ry, colExtra, Row), ExtraText(_board, row.Extra), _dimCell);
                    GUI.Label(new Rect(x + w - colValue, ry, colValue, Row), ValueText(_board, row.Value), _cell);
                }

            // The row area has a fixed height of 270 whatever the row count, so the footer and
            // page buttons do not move between pages.
            y += 270f;
            UiRule.Horizontal(x, y - 5f, w);

            // Dòng hạng của mình.
            string mine = _hasData && _data.MyRank > 0
                ? Loc.T("Hạng của bạn: #") + _data.MyRank + "   ·   " + ValueText(_board, _data.MyValue)
                : (_board == LeaderboardBoard.Guild ? Loc.T("Bang của bạn chưa có hạng.") : Loc.T("Bạn chưa có hạng trên bảng này."));
            GUI.Label(new Rect(x, y, w, Row), mine, _mine);
            y += Row;

            // Trang.
            int totalPages = _hasData ? Mathf.Max(1, _data.PageCount) : 1;
            GUI.enabled = _hasData && _page > 0;
            // The arrows only move the local page and queue a request; rows stay until Apply
            // stores the reply, which also sets the page again.
            if (UiButton.Draw(new Rect(x, y, 90f, 24f), Loc.T("‹ Trước"))) { _page--; _wantRequest = true; }
            GUI.enabled = _hasData && _page < totalPages - 1;
            if (UiButton.Draw(new Rect(x + w - 90f, y, 90f, 24f), "Sau ›")) { _page++; _wantRequest = true; }
            // Restores GUI.enabled so later GUI drawing is not left disabled.
            GUI.enabled = true;
            GUI.Label(new Rect(x + 100f, y, w - 200f, 24f), Loc.T("Trang ") + (_page + 1) + " / " + totalPages, _center);
        }

        private static string ValueHeader(LeaderboardBoard board)
        {
            switch (board)
            {
                case LeaderboardBoard.Level: return Loc.T("Cấp");
                case LeaderboardBoard.CombatPower: return Loc.T("Lực chiến");
                case LeaderboardBoard.Enhance: return Loc.T("Tổng phụ ma");
                case LeaderboardBoard.DungeonBosses: return Loc.T("Boss phó bản");
                case LeaderboardBoard.BossKills: return Loc.T("Boss đã hạ");
                case LeaderboardBoard.PvpWins: return Loc.T("Trận thắng");
                // Guild and any board not listed fall to the combined level and fund header.
                default: return Loc.T("Cấp · quỹ");
            }
        }

        public static string ValueText(LeaderboardBoard board, long value)
        {
            switch (board)
            {
                // The value packs the level above 10^12 and, for guilds, the fund below it.
                // Example: 5,000,000,123,456 shows level 5, and for a guild the fund 123,456 is
                // formatted as money.
                case LeaderboardBoard.Level: return Loc.T("Cấp ") + (value / 1000000000000L);
                case LeaderboardBoard.Guild: return Loc.T("Cấp ") + (value / 1000000000000L)
                    + " · " + Money.Format(value % 1000000000000L);
                // The value is clamped to 65535 before the narrowing cast so large totals do not
                // wrap.
                case LeaderboardBoard.Enhance: return "+" + EnhanceText.Percent((ushort)Math.Min(value, ushort.MaxValue));
                default: return Money.Format(value);
            }
        }

        private static string ExtraText(LeaderboardBoard board, ushort extra)
        {
            if (board == LeaderboardBoard.Guild) return extra + Loc.T(" người");
            // Non-guild extras are role ids; 0, an unloaded catalog or an unknown id all show a
            // dash.
            if (extra == 0 || !IdCatalog.IsLoaded) return "—";
            return IdCatalog.Current.Roles.TryById(new RoleId(extra), out var r) ? r.DisplayName : "—";
        }

        private static GUIStyle _title, _cell, _top, _dim, _dimCell, _mine, _center, _tab;
        private static void EnsureStyles()
        {
            // Styles are static and built once, on the first Draw, because GUI.skin is only usable
            // during the GUI pass.
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
            _title.normal.textColor = UiInk.Text;
            _cell = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset(0, 0, 0, 0) };
            _cell.normal.textColor = UiInk.Text;
            _top = new GUIStyle(_cell) { fontStyle = FontStyle.Bold };
            _top.normal.textColor = TopColor;
            _dim = new GUIStyle(GUI.skin.label) { clipping = TextClipping.Clip };
            _dim.normal.textColor = UiInk.Dim;
            _dimCell = new GUIStyle(_cell);
            _dimCell.normal.textColor = UiInk.Dim;
            _mine = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
            _mine.normal.textColor = MineColor;
            _center = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
            _center.normal.textColor = UiInk.Text;
            // Tên tab dài hơn ô: lề ngang hẹp để chữ to vẫn vừa mà vẫn đọc được.
            _tab = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow };
            _tab.padding = new RectOffset(2, 2, _tab.padding.top, _tab.padding.bottom);
        }
    }
}
