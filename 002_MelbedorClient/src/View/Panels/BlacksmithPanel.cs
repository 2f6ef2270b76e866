/*
 * Drives the blacksmith NPC window in three modes: enchanting (drilling holes and inlaying or
 * removing gems on one equipment piece), repairing, and ThanBinh forging. The host supplies the
 * bag, worn slots, gold and a detail lookup through Bind, calls Draw during IMGUI, forwards Enter,
 * arrow and Escape through the Key methods, and polls TakeRequest for the single pending
 * BlacksmithIntentPacket. The server's BlacksmithQuotePacket comes back through Apply; it always
 * refreshes the stone list and repair-all price, and fills the hole and price data only for the
 * currently selected item. Each frame the mode's draw method rebuilds _action, _actionCost and the
 * info lines from that quote, and DoAction and KeyEnter act on what was computed. Drill and inlay
 * first play a fuse animation lasting FuseSeconds, and Draw queues their request when it ends; an
 * optional VIP loop then alternates remove and inlay, advancing only when a new quote confirms the
 * previous step.
 */
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// NPC Thợ rèn — đục lỗ, khảm/tháo ngọc trong lỗ của một món trang bị, sửa đồ và ghép Thần Binh. Giá do server trả về.
    /// </summary>
    public sealed class BlacksmithPanel : IFramedPanel
    {
        /// <summary>
        /// ThanBinh and Repair both count as non-enchant modes through the Repair property below.
        /// </summary>
        public enum Mode { Enchant, Repair, ThanBinh }
        /// <summary>
        /// True in both Repair and ThanBinh modes, so every `!Repair` check (stone cells, list
        /// menus, Enchanting) turns off in both of them.
        /// </summary>
        bool Repair => _mode != Mode.Enchant;

        /// <summary>
        /// The window width equals the two columns plus padding: 16 + 270 + 16 + 402 + 16 = 720.
        /// </summary>
        const float Width = 720f, Pad = 16f;
        const float Left = 270f, Right = 402f;
        /// <summary>
        /// Item grid cell size and spacing; a cell is drawn Cell wide and Cell * 0.8 tall.
        /// </summary>
        const float Cell = 52f, Gap = 8f;
        const float ListHeight = 350f;
        const float ActionHeight = 30f;

        Mode _mode;
        /// <summary>
        /// Array indexes here are the slot numbers sent to the server, cast to byte.
        /// </summary>
        SlotView[] _bag = System.Array.Empty<SlotView>();
        SlotView[] _worn = System.Array.Empty<SlotView>();
        long _gold;

        /// <summary>
        /// Index of the item placed on the forge, -1 when none; _selectedWorn tells whether it
        /// indexes _worn or _bag.
        /// </summary>
        int _selectedSlot = -1;
        bool _selectedWorn;
        /// <summary>
        /// _quote is only trusted when _hasQuote is set; Apply sets both, and placing another item
        /// clears the flag until its quote arrives.
        /// </summary>
        bool _hasQuote;
        BlacksmithQuotePacket _quote;
        /// <summary>
        /// Indexes _quote.Holes; DrawQuote resets it when out of range and picks an empty hole
        /// automatically when it is -1.
        /// </summary>
        int _hole = -1;                       // món đồ: lỗ đang chọn
        /// <summary>
        /// Repair-all cost comes with every quote, whether or not an item is selected.
        /// </summary>
        bool _hasRepairAll;
        long _repairAllCost;

        /// <summary>
        /// Stones the player can use, as listed by the latest quote; Apply replaces the whole list.
        /// </summary>
        List<BlacksmithStone> _stones = new List<BlacksmithStone>();
        /// <summary>
        /// 0 means no stone is placed; Apply clears it when the stone vanishes from the list.
        /// </summary>
        ushort _stoneId;                       // viên đá đang đặt ở ô đá

        bool _focusWorn;                       // ô đang chọn thuộc đồ đang mặc hay túi
        Vector2 _leftScroll, _rightScroll;

        // Bấm một lần vào ô để chọn/mở menu, bấm hai lần liền để đặt món vào ô rèn.
        int _focusSlot = -1;
        /// <summary>
        /// Click keys: a bag cell uses its index and a worn cell uses WornKey + index, so the two
        /// grids never collide while the bag has fewer than 1000 slots. _focusSlot marks the last
        /// clicked cell, separately from the placed item.
        /// </summary>
        const int WornKey = 1000;

        // Bấm vào món/đá đang nằm ở ô đặt để MỞ MENU, bấm nút hiện ra mới gỡ nó xuống.
        const int ItemPlaceKey = 2000, StonePlaceKey = 2001;
        /// <summary>
        /// 0 when closed, otherwise ItemPlaceKey or StonePlaceKey for the placed cell whose "take
        /// out" menu is open.
        /// </summary>
        int _placeMenu;

        // Menu "Đặt vào" của một ô bên lưới trái.
        int _listMenu = -1;
        /// <summary>
        /// _listMenu holds the grid key whose menu is open (-1 when closed). _listMenuCell is that
        /// cell's rect in scroll-content coordinates, and _listMenuStone is 0 for equipment or the
        /// stone id the menu was opened for.
        /// </summary>
        Rect _listMenuCell;
        Rect _listMenuRect;
        /// <summary>
        /// Set by PopupFor when the tooltip must carry the Put/Close buttons instead of a separate
        /// menu box.
        /// </summary>
        bool _popupPut;
        ushort _listMenuStone;

        /// <summary>
        /// State for Twice: the last clicked key and its time, shared by the grid cells and the
        /// placed cells.
        /// </summary>
        int _lastClickKey = -1;
        float _lastClickTime;
        /// <summary>
        /// While _fusing is set, the request for _fuseAction on _fuseHole with _fuseStone is held
        /// back until FuseSeconds have passed since _fuseStart.
        /// </summary>
        const float FuseSeconds = 0.55f;      // thời gian viên đá bay vào lỗ
        bool _fusing;
        float _fuseStart;
        BlacksmithAction _fuseAction;
        byte _fuseHole;
        ushort _fuseStone;

        /// <summary>
        /// Only one request is held; a later Request call replaces an earlier one that TakeRequest
        /// has not yet collected.
        /// </summary>
        bool _hasRequest;
        BlacksmithIntentPacket _request;
        /// <summary>
        /// Info lines rebuilt every frame by the active draw method and rendered by DrawInfo.
        /// </summary>
        readonly List<string> _info = new List<string>();
        string _actionLabel = "";
        /// <summary>
        /// Action, hole and cost the main button would perform, recomputed each frame; None
        /// disables the button.
        /// </summary>
        BlacksmithAction _action;
        int _actionHole = -1;
        long _actionCost;
        /// <summary>
        /// Scroll content height of the quote column, measured at the end of the previous
        /// DrawQuote.
        /// </summary>
        float _quoteHeight = 400f;

        /// <summary>
        /// Set by the host; VIP level 5 or more shows the auto-flash toggle and lets inlay start
        /// the auto loop.
        /// </summary>
        public int VipLevel;
        public bool ShowTabs;

        /// <summary>
        /// State of the auto-flash toggle; it is only read when an inlay starts.
        /// </summary>
        bool _autoFlash;

        // Tooltip gom lại và vẽ ở cuối Draw() thay vì trong lúc vẽ từng ô, để nó luôn nằm trên cùng.
        bool _hasPopup;
        /// <summary>
        /// Popup data gathered by PopupFor through ShowPopup during the grid pass and shown once at
        /// the end of Draw.
        /// </summary>
        Rect _popupRect;
        SlotView _popupSlot;
        ItemDetailPacket _popupDetail;
        bool _popupHas;
        bool _popupPinned;

        // Detail của từng món: tra ở máy, thiếu thì xin server khi mở panel.
        ItemDetailLookup _lookup;
        /// <summary>
        /// Callback taking a slot index and a worn flag, used by Bind to ask for item details.
        /// </summary>
        System.Action<byte, bool> _requestDetail;
        bool _needsPreload;

        // Tự động lấp lánh: tháo rồi khảm lại tới khi ra ngọc lấp lánh, hết đá hoặc hết vàng.
        bool _autoRunning;
        /// <summary>
        /// The auto loop works on one hole with one stone type; _autoDeadline bounds the wait for
        /// the next server answer, after which Draw stops the loop.
        /// </summary>
        int _autoHole;
        ushort _autoStone;
        float _autoDeadline;
        int _autoExpect;                      // bước đang chờ server xác nhận: 1 = ra lỗ trống, 2 = đã có ngọc
        const float AutoTimeout = 6f;

        // Hộp xác nhận tháo ngọc: true khi nút "Tháo" đang được chọn.
        bool _confirmOnRemove;

        // Kích thước ô đặt món đồ/viên đá.
        const float PlaceWidth = 64f;
        const float PlaceHeight = 51f;

        // Gem holes grid: 6 per row, two rows of 36px squares.
        const float HoleCell = 36f;
        /// <summary>
        /// Hole grid: at most six columns, and space is always reserved for MaxHoles holes, so the
        /// placed cells do not move as holes are drilled.
        /// </summary>
        const int HolesPerRow = 6;
        const int MaxHoles = 12;         // Two rows of six.
        const float InfoHeight = 84f;
        const float SectionGap = 14f;

        /// <summary>
        /// Index of the hole whose removal waits for confirmation, -1 when no dialog is shown.
        /// </summary>
        int _confirmRemove = -1;

        /// <summary>
        /// Button labels for the pinned tooltip; index 0 is the put action that OnPutAction checks,
        /// any other index only closes.
        /// </summary>
        static readonly string[] PutActionsVi = { Loc.N("Đặt vào"), Loc.N("Đóng") };

        public bool Visible { get; private set; }

        /// <summary>
        /// False in Repair and ThanBinh modes even while visible.
        /// </summary>
        public bool Enchanting => Visible && !Repair;

        public string Name => Loc.T("thợ rèn");

        /// <summary>
        /// true opens Repair and false opens Enchant; ThanBinh can only be reached through the Mode
        /// overload.
        /// </summary>
        public void Open(bool repair) { Open(repair ? Mode.Repair : Mode.Enchant); }

        /// <summary>
        /// Resets every selection, menu and animation, then queues a quote for slot 0 of the bag.
        /// With _selectedSlot at -1, Apply takes only the stone list and repair-all price from its
        /// answer.
        /// </summary>
        public void Open(Mode mode)
        {
            _mode = mode;
            AutoStop();
            _selectedSlot = -1;
            _hasQuote = false;
            _hasRepairAll = false;
            _hole = -1;
            _stoneId = 0;
            _stones.Clear();
            _focusSlot = -1;
            _lastClickKey = -1;
            _placeMenu = 0;
            _listMenu = -1;
            _fusing = false;
            _confirmRemove = -1;
            _popupPinned = false;
            // Asks the next Bind to preload details for every equipment piece again.
            _needsPreload = true;
            Visible = true;
            Request(BlacksmithAction.Quote, 0, false, 0, 0);
        }

        /// <summary>
        /// Dropping the pending request and the fuse means nothing is sent after the window closes,
        /// including an inlay still in its animation.
        /// </summary>
        public void Close()
        {
            Visible = false;
            _hasRequest = false;
            _fusing = false;
        }

        /// <summary>
        /// Null arrays become empty so the grid loops need no null checks. Preloading happens once
        /// after each Open or InventoryChanged, on the first Bind that has a callback.
        /// </summary>
        public void Bind(SlotView[] bag, SlotView[] worn, long gold, ItemDetailLookup lookup, System.Action<byte, bool> requestDetail)
        {
            _bag = bag ?? new SlotView[0];
            _worn = worn ?? new SlotView[0];
            _gold = gold;
            _lookup = lookup;
            _requestDetail = requestDetail;

            // Mở panel là xin luôn detail của mọi trang bị, cả đồ đang mặc lẫn trong túi.
            if (_needsPreload && _requestDetail != null)
            {
                // Cleared before the loops so a callback that leads back into Bind does not repeat
                // the preload.
                _needsPreload = false;
                for (var i = 0; i < _worn.Length; i++)
                    if (_worn[i].IsEquipment) _requestDetail((byte)i, true);
                for (var i = 0; i < _bag.Length; i++)
                    if (_bag[i].IsEquipment) _requestDetail((byte)i, false);
            }
        }

        /// <summary>
        /// Inventory changes re-request the quote for the placed item, or slot 0 of the bag when
        /// nothing is placed, so prices, stones and holes stay current.
        /// </summary>
        public void InventoryChanged()
        {
            if (!Visible) return;
            _needsPreload = true;
            // Skipped when a request is already waiting, so a player action queued this frame is
            // not overwritten by the refresh.
            if (!_hasRequest) Request(BlacksmithAction.Quote, (byte)System.Math.Max(0, _selectedSlot), _selectedSlot >= 0 && _selectedWorn, 0, 0);
        }

        /// <summary>
        /// Stone and repair-all data are accepted from any quote; hole data only from a quote for
        /// the exact slot and worn flag now placed.
        /// </summary>
        public void Apply(BlacksmithQuotePacket quote)
        {
            if (!Visible) return;
            _repairAllCost = quote.RepairAllWornCost;
            _hasRepairAll = true;
            _stones = quote.Stones ?? new List<BlacksmithStone>();
            // A placed stone that the new list no longer contains is removed from the stone cell.
            if (_stoneId != 0 && StoneIndex(_stoneId) < 0) _stoneId = 0;

            // Gói cũ có thể tới muộn (bấm món A rồi bấm B): chỉ nhận đúng món đang chọn.
            if (!quote.Found || _selectedSlot < 0 || quote.Slot != _selectedSlot || quote.Equipped != _selectedWorn)
                return;
            _quote = quote;
            _hasQuote = true;
            // A fresh quote closes any open removal dialog, since its hole data may have changed.
            _confirmRemove = -1;

            // Every accepted quote moves the auto loop one step.
            if (_autoRunning) AutoNext();
        }

        /// <summary>
        /// Also clears the expected step, so a late quote cannot resume the loop.
        /// </summary>
        void AutoStop() { _autoRunning = false; _autoExpect = 0; }

        /// <summary>
        /// One step of the auto loop, called from Apply. Trace: an empty hole is inlaid through the
        /// fuse, expect becomes 2; a quote showing level 1 or 2 passes the check, so removal is
        /// requested and expect becomes 1; a quote showing level 0 passes again and the next inlay
        /// starts. A level of 3 or more moves on to the next suitable hole.
        /// </summary>
        void AutoNext()
        {
            if (_quote.Holes == null || _autoHole < 0 || _autoHole >= _quote.Holes.Count) { AutoStop(); return; }
            // Waits while the animation plays or a request has not yet been collected; the next
            // quote calls this again.
            if (_fusing || _hasRequest) return;

            var hole = _quote.Holes[_autoHole];

            // Chỉ đi tiếp khi server đã xác nhận KẾT QUẢ của bước trước.
            if (_autoExpect == 1 && hole.Level != 0) return;
            // A quote that does not yet show the expected result is ignored, so a quote from some
            // other refresh cannot trigger a second action.
            if (_autoExpect == 2 && hole.Level == 0) return;

            if (hole.Level >= 3) // ngọc lấp lánh đã gắn: chuyển sang lỗ khác
            {
                var next = NextAutoHole();
                if (next < 0) { AutoStop(); return; }
                _autoHole = next;
                _hole = next;
                _autoExpect = 0;
                // Re-reads the new hole so the checks below apply to it.
                hole = _quote.Holes[next];
            }

            // A level of -1 on the current or new hole ends the loop.
            if (hole.Level == -1) { AutoStop(); return; }

            // The stone must still be listed by the quote, which comes from what the player holds.
            var inBag = StoneIndex(_autoStone) >= 0;

            if (hole.Level == 0)
            {
                // Lỗ trống: khảm viên đá của vòng tự động, thiếu đá hoặc thiếu vàng thì dừng.
                if (!inBag || hole.InlayCost > _gold) { AutoStop(); return; }
                // Inlay goes through the same fuse path as a manual inlay, so Draw queues the
                // request after the animation; the deadline therefore adds FuseSeconds.
                _stoneId = _autoStone;
                _fusing = true;
                _fuseStart = Time.unscaledTime;
                _fuseAction = BlacksmithAction.InlayGem;
                _fuseHole = (byte)_autoHole;
                _fuseStone = _autoStone;
                _autoExpect = 2;
                _autoDeadline = Time.unscaledTime + FuseSeconds + AutoTimeout;
                return;
            }

            // Đã có ngọc chưa tới lấp lánh: tháo ra để khảm lại ở vòng sau.
            if (!inBag || hole.RemoveCost + hole.InlayCost > _gold) { AutoStop(); return; }
            // Removal needs both fees, so the following inlay is affordable: with RemoveCost 100,
            // InlayCost 300 and 350 gold the loop stops here instead of emptying a hole it cannot
            // refill.
            Request(BlacksmithAction.RemoveGem, (byte)_selectedSlot, _selectedWorn, (byte)_autoHole, 0);
            _autoExpect = 1;
            _autoDeadline = Time.unscaledTime + AutoTimeout;
        }

        /// <summary>
        /// Draws a rectangle border as four strips of the given width, only during Repaint, and
        /// restores GUI.color.
        /// </summary>
        static void Outline(Rect rect, Color color, float width)
        {
            if (Event.current.type != EventType.Repaint) return;
            var prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, width), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - width, rect.width, width), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, width, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - width, rect.y, width, rect.height), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        static readonly Color SelectedTint = new Color(0.4f, 0.8f, 1f);
        static readonly Color SelectedHoleEdge = new Color32(211, 14, 23, 255);

        // Lỗ kế tiếp (tính vòng) còn tầm 0–2 mà viên đá tự động vừa; hết một vòng không thấy thì -1.
        int NextAutoHole()
        {
            // Searches the holes after _autoHole in wrap-around order for one at level 0, 1 or 2
            // that the auto stone fits; returns -1 if none or if the stone is gone. With 4 holes
            // and _autoHole 2 it tries 3, 0, 1, then 2 itself last.
            var at = StoneIndex(_autoStone);
            int count = _quote.Holes.Count;
            if (at < 0) return -1;
            for (var step = 1; step <= count; step++)
            {
                var i = (_autoHole + step) % count; // bắt đầu từ lỗ sau lỗ hiện tại
                sbyte level = _quote.Holes[i].Level;

                // Only levels 0 to 2 qualify; any other value, such as 3 or -1, is skipped.
                if (level != 0 && level != 1 && level != 2) continue;

                if (!Fits(_stones[at], i)) continue;
                return i;
            }
            return -1;
        }

        /// <summary>
        /// Position of a stone id in _stones, or -1; linear search, first match wins.
        /// </summary>
        int StoneIndex(ushort itemId)
        {
            for (var i = 0; i < _stones.Count; i++)
                if (_stones[i].ItemId == itemId) return i;
            return -1;
        }

        /// <summary>
        /// Hands over the pending request once and clears it, so each request is sent only once.
        /// </summary>
        public bool TakeRequest(out BlacksmithIntentPacket request)
        {
            request = _request;
            var had = _hasRequest;
            _hasRequest = false;
            return had;
        }

        /// <summary>
        /// Builds the packet and overwrites any pending one; slot and hole are bytes, so callers
        /// cast their ints.
        /// </summary>
        void Request(BlacksmithAction action, byte slot, bool equipped, byte hole, ushort stoneId)
        {
            _hasRequest = true;
            var r = new BlacksmithIntentPacket();
            r.Action = action;
            r.Slot = slot;
            r.Equipped = equipped;
            r.Hole = hole;
            r.StoneId = stoneId;
            _request = r;
        }

        /// <summary>
        /// Centres a 720 × 476 window in the HUD safe area; vertically it is never placed above the
        /// safe area's top, even when the safe area is shorter than 476.
        /// </summary>
        public Rect Bounds
        {
            get
            {
                var safe = HudLayout.Safe;
                const float height = 476f;
                return new Rect(safe.x + (safe.width - Width) * 0.5f, safe.y + Mathf.Max(0f, (safe.height - height) * 0.5f), Width, height);
            }
        }

        /// <summary>
        /// BringToFront does nothing for this panel.
        /// </summary>
        public bool ContainsMouse(Vector2 mouse) { return Visible && Bounds.Contains(mouse); }
        public void BringToFront() { }

        /// <summary>
        /// Order each frame: finish the fuse, check the auto deadline, paint the frame and body,
        /// show the collected tooltip, draw the confirm dialog last, then handle the click that
        /// unpins a tooltip.
        /// </summary>
        public void Draw()
        {
            if (!Visible) return;
            // Styles need GUI.skin, so they are built lazily here inside the GUI pass.
            EnsureStyles();

            // Once the animation time is up, the held drill or inlay request is queued for
            // whatever item is placed now. The auto deadline check that follows stops the loop
            // without clearing _autoExpect.
            if (_fusing && Time.unscaledTime - _fuseStart >= FuseSeconds)
            {
                _fusing = false;
                Request(_fuseAction, (byte)_selectedSlot, _selectedWorn, _fuseHole, _fuseStone);
            }

            // Server không trả lời kịp thì thôi chạy tự động.
            if (_autoRunning && Time.unscaledTime > _autoDeadline) _autoRunning = false;

            var box = Bounds;
            // Title follows the mode; Repair alone does not identify the mode because ThanBinh
            // also sets it.
            UiFrame.Paint(box, _mode == Mode.ThanBinh ? Loc.T("Thần Binh") : (Repair ? Loc.T("Sửa đồ") : Loc.T("Phụ Ma")), 18f);

            // Chỉ gác thế giới bên dưới khi hộp xác nhận THẬT sự đang hiện (xem GuiShield.Draw).
            bool confirming = _confirmRemove >= 0;
            // The confirm flag is passed on while the body is drawn inside GuiShield.Draw.
            GuiShield.Draw(confirming, () => DrawBody(box));

            // Drawn after the body so it sits above every cell; hidden while the removal dialog is
            // open. The pinned id 3000 + _listMenu gives each grid cell its own id, apart from the
            // 1000 and 2000 click keys.
            if (_hasPopup && !confirming)
            {
                if (_popupPut)
                    ItemInfoPopup.ShowPinned(_popupRect, 3000 + _listMenu, _popupSlot, _popupHas, _popupDetail, PutActions, OnPutAction);
                else
                    ItemInfoPopup.Show(_popupRect, _popupSlot, _popupHas, _popupDetail, false);
            }
            // Reset every frame; the grid must call ShowPopup again on the next frame for the
            // tooltip to stay.
            _hasPopup = false;

            // Hộp xác nhận vẽ sau cùng để nằm trên mọi thứ.
            if (confirming) DrawConfirm(box);

            // Bấm ra ngoài panel thì bỏ ghim mô tả.
            if (!confirming && !ItemInfoPopup.HoverOpens && _popupPinned
                && !ItemInfoPopup.Under(Event.current.mousePosition)
                && GuiShield.EatOutside(box))
                _popupPinned = false;
        }

        /// <summary>
        /// Lays out the gold line, mode tabs, item grid on the left and the mode's detail column on
        /// the right, with the action button row under both.
        /// </summary>
        void DrawBody(Rect box)
        {
            var x = box.x + Pad;
            var y = box.y + Pad;

            // Nút X của khung: bấm là đóng panel.
            if (UiFrame.Close(box)) Close();

            // Leaves room for the frame title before the gold line.
            y += 28f;

            var itemsX = x;
            var rightX = x + Left + Pad;

            GUI.Label(new Rect(itemsX, y, Left + Right + Pad, 20f), Loc.T("Vàng: ") + Money.Format(_gold), _dim);

            // Chuyển tab là mở lại panel ở chế độ đó.
            if (ShowTabs)
            {
                // Three 96-wide tabs at offsets 0, 102 and 204 span 300 = 288 + 12, right-aligned
                // inside the padding.
                var tabX = box.xMax - Pad - 288f - 12f;
                // Clicking a tab of another mode calls Open, which clears the placed item and all
                // menus.
                if (UiFrame.Tab(new Rect(tabX, y - 2f, 96f, 24f), Loc.T("Phụ Ma"), _mode == Mode.Enchant) && Repair) Open(Mode.Enchant);
                if (UiFrame.Tab(new Rect(tabX + 102f, y - 2f, 96f, 24f), Loc.T("Sửa đồ"), _mode == Mode.Repair) && _mode != Mode.Repair) Open(Mode.Repair);
                if (UiFrame.Tab(new Rect(tabX + 204f, y - 2f, 96f, 24f), Loc.T("Thần Binh"), _mode == Mode.ThanBinh) && _mode != Mode.ThanBinh) Open(Mode.ThanBinh);
            }
            y += 26f;

            var listRect = new Rect(itemsX, y, Left, ListHeight);
            var rightRect = new Rect(rightX, y, Right, ListHeight);

            // Drawn before the right column so its cell clicks, and the placement they cause, are
            // seen by this frame's DrawQuote, DrawRepair or DrawThanBinh.
            DrawItems(listRect);

            y += ListHeight + 10f;

            if (_mode == Mode.ThanBinh)
            {
                // DrawThanBinh sets _action and _actionLabel for this frame, so it must run before
                // the button reads them.
                DrawThanBinh(rightRect);
                GUI.enabled = _action == BlacksmithAction.ForgeThanBinh && !_hasRequest;
                if (UiButton.Draw(new Rect(rightX, y, Right, ActionHeight), _actionLabel))
                    Request(BlacksmithAction.ForgeThanBinh, (byte)_selectedSlot, _selectedWorn, 0, 0);
                GUI.enabled = true;
                return;
            }

            if (Repair)
            {
                DrawRepair(rightRect);

                // Two buttons share the row: (402 - 16) / 2 = 193 each, split by Pad.
                var half = (Right - Pad) * 0.5f;
                // Single repair needs the computed action, enough gold and no pending request.
                GUI.enabled = _action == BlacksmithAction.Repair && _actionCost <= _gold && !_hasRequest;
                if (UiButton.Draw(new Rect(rightX, y, half, ActionHeight), _action == BlacksmithAction.Repair ? Loc.T("Sửa — ") + Money.Format(_actionCost) + Loc.T(" vàng") : Loc.T("Sửa")))
                    DoAction();
                // Without a quote the repair-all cost counts as 0 and its button stays disabled.
                var repairAll = _hasRepairAll ? _repairAllCost : 0;
                GUI.enabled = repairAll > 0 && repairAll <= _gold && !_hasRequest;
                if (UiButton.Draw(new Rect(rightX + half + Pad, y, half, ActionHeight), repairAll > 0 ? Loc.T("Sửa hết — ") + Money.Format(repairAll) + Loc.T(" vàng") : Loc.T("Sửa hết đồ đang mặc")))
                    Request(BlacksmithAction.RepairAll, 0, false, 0, 0);
                GUI.enabled = true;
            }
            else
            {
                // DrawQuote fills _action and its cost for the button below.
                DrawQuote(rightRect);

                // Ô tự động chỉ hiện với VIP ≥ 5; nút hành động co lại nhường chỗ cho nó.
                var autoX = rightX;
                var autoW = Right;
                // The toggle takes 150 + 8 px from the left of the action row and the button
                // narrows by the same amount.
                if (VipLevel >= 5)
                {
                    _autoFlash = GUI.Toggle(new Rect(rightX, y + 4f, 150f, 22f), _autoFlash, Loc.T(" Lấp lánh (tự động)"));
                    autoX += 150f + 8f;
                    autoW -= 150f + 8f;
                }

                // While the loop runs, the action button is replaced by a stop button.
                if (_autoRunning)
                {
                    if (UiButton.Draw(new Rect(autoX, y, autoW, ActionHeight), Loc.T("Dừng tự động"))) AutoStop();
                }
                else
                {
                    // Disabled during the animation and while a request waits, so one click cannot
                    // queue two actions.
                    GUI.enabled = _action != BlacksmithAction.None && _actionCost <= _gold && !_fusing && !_hasRequest;
                    if (UiButton.Draw(new Rect(autoX, y, autoW, ActionHeight), _actionLabel)) DoAction();
                    GUI.enabled = true;
                }
            }
        }

        /// <summary>
        /// Draws worn items, a bag label, then bag items in one scroll view. With the 270 width,
        /// stride = (270 - 20) / 60 = 4 columns and each row is 52 × 0.8 + 8 = 49.6 tall; content
        /// height is all rows plus 28 for the bag label.
        /// </summary>
        void DrawItems(Rect area)
        {
            int stride = Mathf.Max(1, (int)((area.width - 20f) / (Cell + Gap)));
            float rowH = Cell * 0.8f + Gap;
            var rows = (_worn.Length + stride - 1) / stride;
            var bagRows = (_bag.Length + stride - 1) / stride;
            var content = new Rect(0, 0, area.width - 20f, (rows + bagRows) * rowH + 28f);

            // Menu của ô đang mở: bấm ra ngoài menu (hoặc ngoài tooltip khi không mở bằng rê chuột) và ngoài ô thì đóng.
            if (_listMenu >= 0 && !Repair)
            {
                _listMenuRect = ListMenuRect(content);
                if (Event.current.type == EventType.MouseDown)
                {
                    // The mouse is converted into scroll-content coordinates, the space the menu
                    // and cell rects live in.
                    var point = Event.current.mousePosition - area.position + _leftScroll;
                    // In hover mode the menu box must hold the click; otherwise the tooltip
                    // carrying the buttons must, judged in screen coordinates.
                    bool keep = ItemInfoPopup.HoverOpens
                        ? _listMenuRect.Contains(point)
                        : ItemInfoPopup.Under(Event.current.mousePosition);
                    // Clicking the cell that opened the menu is left to the cell itself, which
                    // toggles the menu.
                    if (!keep && !_listMenuCell.Contains(point)) _listMenu = -1;
                }
            }

            _leftScroll = TouchScroll.Begin(area, _leftScroll, content);

            // Called twice: the non-repaint pass before the cells takes the menu button's click
            // before the cells under it see it, and the repaint pass after the cells draws the
            // menu on top.
            bool clicked = ListMenu(content, false);      // nhận bấm trước khi các ô bên dưới lấy mất
            var y = 0f;
            y = DrawGrid(_worn, true, stride, y, rowH, area);
            GUI.Label(new Rect(0f, y + 4f, content.width, 20f), Loc.T("Túi"), _dim);
            y += 28f;
            DrawGrid(_bag, false, stride, y, rowH, area);
            ListMenu(content, true);                      // rồi mới vẽ đè lên trên

            TouchScroll.End(true);

            // The placement runs after the scroll view ends, using the key saved in _listMenu.
            if (clicked) PutFromListMenu();
        }

        // Chỉ phần click (paintOnly=false) trả true; vẽ thì tách ra nhánh paintOnly.
        bool ListMenu(Rect content, bool paintOnly)
        {
            // The menu box is used only when tooltips open on hover; in the other mode the pinned
            // tooltip carries the put button.
            if (_listMenu < 0 || Repair || !ItemInfoPopup.HoverOpens) return false;
            // Runs only when the current event type matches the requested pass.
            if (paintOnly != (Event.current.type == EventType.Repaint)) return false;
            var rect = _listMenuRect;

            UiSkin.DrawSlot(rect);
            var btn = new Rect(rect.x + 4f, rect.y + 4f, rect.width - 8f, rect.height - 8f);
            // The click is ignored while the animation plays.
            return UiButton.Exact(btn, Loc.T("Đặt vào")) && !_fusing;
        }


        /// <summary>
        /// Localised each time it is read.
        /// </summary>
        static string[] PutActions => Loc.Array(PutActionsVi);

        /// <summary>
        /// Callback from the pinned tooltip: button 0 places the item or stone of the open menu;
        /// any button closes the menu.
        /// </summary>
        void OnPutAction(int clicked)
        {
            if (clicked == 0 && !_fusing && _listMenu >= 0) PutFromListMenu();
            _listMenu = -1;
        }

        /// <summary>
        /// Places the 104 × 34 menu under its cell, or above it when it would pass the content
        /// bottom. Example: a cell spanning y 0 to 41.6 in 300-high content gives y = 43.6; x is
        /// the cell centre minus Cell, clamped to 0 … width - 104.
        /// </summary>
        Rect ListMenuRect(Rect content)
        {
            // Menu nằm ngay dưới ô, không đủ chỗ thì lên trên.
            const float w = 104f, h = 34f;
            float rx = Mathf.Clamp(_listMenuCell.center.x - Cell, 0, Mathf.Max(0, content.width - w));
            bool below = _listMenuCell.yMax + 2 + h <= content.height;
            float ry = below ? _listMenuCell.yMax + 2 : _listMenuCell.y - h - 2;
            return new Rect(rx, ry, w, h);
        }

        /// <summary>
        /// Decodes the saved key back into grid and index, then places what is still in that slot;
        /// the menu is closed first in every case.
        /// </summary>
        void PutFromListMenu()
        {
            var key = _listMenu;
            _listMenu = -1;

            bool worn = key >= WornKey;
            var slot = worn ? key - WornKey : key;
            var source = worn ? _worn : _bag;
            // The inventory may have changed since the menu opened, so the slot is checked again.
            if (slot < 0 || slot >= source.Length || source[slot].IsEmpty) return;

            // Menu của đá: chỉ đặt khi ô vẫn là đúng viên đá đó.
            if (_listMenuStone != 0)
            {
                // A stone menu places only if the slot still holds that same stone id and the
                // quote still lists it.
                if (!source[slot].IsEquipment && source[slot].Id == _listMenuStone
                    && StoneIndex(_listMenuStone) >= 0)
                    PutStone(_listMenuStone);
                return;
            }

            // Any other non-equipment item is ignored.
            if (!source[slot].IsEquipment) return;
            PutEquipment(slot, worn);
            _popupPinned = false;
            // Focus follows the placed item so its cell stays highlighted.
            _focusSlot = slot;
            _focusWorn = worn;
        }


        // Bấm lại đúng ô đang mở menu thì đóng menu.
        void ToggleListMenu(int key, Rect cell, ushort stoneId)
        {
            // Clicking the cell whose menu is open closes it; any other cell moves the menu there
            // and remembers what the cell held.
            if (_listMenu == key) { _listMenu = -1; return; }
            _listMenu = key;
            _listMenuCell = cell;
            _listMenuStone = stoneId;
        }

        /// <summary>
        /// Lays out a grid in rows of the given column count starting at top, handles clicks and
        /// tooltips, and returns the y just below its last row. Example with 4 columns: index 5
        /// lands at row 1, column 1, i.e. x 60 and y top + 49.6.
        /// </summary>
        float DrawGrid(SlotView[] slots, bool worn, int columns, float top, float rowHeight, Rect view)
        {
            // GUI.color is restored after each cell, since the cell drawing may change it.
            var saved = GUI.color;
            var rows = (slots.Length + columns - 1) / columns;
            for (var i = 0; i < slots.Length; i++)
            {
                int r = i / columns, c = i % columns;
                var rect = new Rect(c * (Cell + Gap), top + r * rowHeight, Cell, Cell * 0.8f);
                var slot = slots[i];

                // Empty slots get only a frame and take no clicks or tooltip.
                if (slot.IsEmpty) { UiSkin.DrawSlot(rect); continue; }

                int key = worn ? WornKey + i : i;

                if (!slot.IsEquipment)
                {
                    // Chỉ đá rèn bấm được (ngoài chế độ sửa); vật phẩm khác vẽ mờ.
                    var stone = !Repair && slot.Kind == ItemKind.Goods && StoneIndex(slot.Id) >= 0;
                    // A stone is clickable only outside the non-enchant modes and only when the
                    // quote lists it; a double click places it, a single click opens its menu.
                    if (stone)
                    {
                        if (ItemView.DrawCell(rect, slot, true, _stoneId == slot.Id, "", 1f))
                        {
                            if (Twice(key)) PutStone(slot.Id);
                            else ToggleListMenu(key, rect, slot.Id);
                        }
                    }
                    else ItemView.DrawCell(rect, slot, false, false, "", 0.7f);

                    GUI.color = saved;
                    // Stones and other goods in the bag also show a tooltip on hover.
                    PopupFor(rect, slot, i, worn, key, view, false);         // đá/vật phẩm ở túi cũng có mô tả khi rê
                    continue;
                }

                var isSelected = _selectedSlot == i && _selectedWorn == worn;
                // A cell is highlighted when it is placed on the forge or was clicked last.
                var focus = _focusSlot == i && _focusWorn == worn;

                // In the non-enchant modes a single click on an unselected item places it; in
                // Enchant mode placing needs a double click.
                if (ItemView.DrawCell(rect, slot, true, isSelected || focus, "", 1f))
                {
                    // Sửa: bấm một lần là đặt. Rèn: bấm hai lần liền mới đặt.
                    if (Repair ? !isSelected : Twice(key))
                    {
                        PutEquipment(i, worn);
                        _popupPinned = false;
                        _focusSlot = i;
                        _focusWorn = worn;
                    }
                    else
                    {
                        // Bấm một lần: chọn ô; ở chế độ sửa thì bật/tắt ghim mô tả, ở chế độ rèn thì mở menu.
                        _popupPinned = Repair && focus && !ItemInfoPopup.HoverOpens && !_popupPinned;
                        // The pin toggles only when the same focused cell is clicked again in a
                        // non-enchant mode and tooltips do not open on hover; any other click
                        // unpins.
                        _focusSlot = i;
                        _focusWorn = worn;
                        if (!Repair) ToggleListMenu(key, rect, 0);
                    }
                }

                GUI.color = saved;
                // Only the focused cell may show a pinned tooltip.
                PopupFor(rect, slot, i, worn, key, view, focus && _popupPinned);
            }
            return top + rows * rowHeight;
        }

        // Mô tả của ô: khi rê chuột, khi đang ghim, hoặc khi menu của ô đó đang mở.
        void PopupFor(Rect rect, SlotView slot, int index, bool worn, int key, Rect view, bool pinned)
        {
            // Shows a cell's tooltip when it is hovered in hover mode, pinned, or when its put
            // menu is open in click mode.
            bool under = ItemInfoPopup.HoverOpens && ItemInfoPopup.Hovering(
                ItemInfoPopup.ToScreen(rect, view, _leftScroll),
                ItemInfoPopup.ToScreen(Event.current.mousePosition, view, _leftScroll));
            // Menu mở ở một ô thì hiện luôn mô tả của ô đó.
            bool pinnedBy = !ItemInfoPopup.HoverOpens && !Repair && _listMenu == key;
            if (!under && !pinned && !pinnedBy) return;

            // Đang mở menu: không hiện mô tả khi rê lên chính ô đó hay lên menu.
            if (!pinnedBy && _listMenu >= 0 && !Repair)
            {
                if (_listMenu == key) return;
                if (_listMenuRect.Contains(Event.current.mousePosition)) return;
            }

            ItemDetailPacket fullDetail = default(ItemDetailPacket);
            // Without a lookup or a cached detail, the tooltip gets an empty detail and the has
            // flag set to false.
            var hasDetail = _lookup != null && _lookup.Invoke((byte)index, worn, out fullDetail);
            if (!hasDetail) fullDetail = default(ItemDetailPacket);
            ShowPopup(ItemInfoPopup.ToScreen(rect, view, _leftScroll), slot, hasDetail, fullDetail);
            // Set after ShowPopup and kept by whichever cell calls last this frame, telling Draw
            // to show the put buttons.
            _popupPut = pinnedBy;   // mô tả kèm nút "Đặt vào"
        }

        /// <summary>
        /// Double-click test: the same key clicked again within 0.35 s. After a match the key
        /// resets to -1, so clicks at 1.00, 1.30 and 1.50 give false, true, then false again.
        /// </summary>
        bool Twice(int key)
        {
            float now = UnityEngine.Time.unscaledTime;
            bool twice = key == _lastClickKey && now - _lastClickTime <= 0.35f;
            _lastClickKey = twice ? -1 : key;
            _lastClickTime = now;
            return twice;
        }

        /// <summary>
        /// Places an equipment piece: closes the menus, forgets the old quote and hole, and asks
        /// for this item's quote; Apply accepts only the answer for this slot and worn flag.
        /// Ignored while fusing.
        /// </summary>
        void PutEquipment(int slot, bool worn)
        {
            if (_fusing) return;
            _placeMenu = 0;
            _listMenu = -1;
            _selectedSlot = slot;
            _selectedWorn = worn;
            _hasQuote = false;
            _hole = -1;
            Request(BlacksmithAction.Quote, (byte)slot, worn, 0, 0);
        }

        /// <summary>
        /// Places a stone in the stone cell; ignored while fusing. A drill stone keeps the chosen
        /// hole.
        /// </summary>
        void PutStone(ushort itemId)
        {
            if (_fusing) return;
            _placeMenu = 0;
            _listMenu = -1;
            _stoneId = itemId;
            var at = StoneIndex(itemId);

            // Đá khảm: lỗ đang chọn phải còn trống, không thì bỏ chọn để tự chọn lại lỗ trống.
            if (at >= 0 && !_stones[at].Drill && _hole >= 0 && _hasQuote && _quote.Holes != null)
            {
                // A gem stone cannot go into a filled hole, so such a hole is dropped and
                // DrawQuote picks the first empty hole this stone fits.
                if (_hole >= _quote.Holes.Count || _quote.Holes[_hole].Level != 0) _hole = -1;
            }
        }

        public bool Confirming => Visible && _confirmRemove >= 0;

        /// <summary>
        /// Returns whether Enter was used. In the dialog it presses the focused button; when the
        /// main action cannot run it still returns true in Enchant mode.
        /// </summary>
        public bool KeyEnter()
        {
            if (!Visible) return false;
            if (_confirmRemove >= 0)
            {
                if (_confirmOnRemove) ConfirmRemove();
                else _confirmRemove = -1;
                return true;
            }
            if (Repair || _fusing || _hasRequest || _action == BlacksmithAction.None || _actionCost > _gold) return !Repair;
            DoAction();
            return true;
        }

        /// <summary>
        /// Left or right only switches the dialog's focused button.
        /// </summary>
        public void KeyMove() { if (Confirming) _confirmOnRemove = !_confirmOnRemove; }

        /// <summary>
        /// Escape cancels the dialog and is used only while it is open.
        /// </summary>
        public bool KeyEscape()
        {
            if (!Confirming) return false;
            _confirmRemove = -1;
            return true;
        }

        void ConfirmRemove()
        {
            // The dialog closes before the request is queued; a negative hole sends nothing.
            var hole = _confirmRemove;
            _confirmRemove = -1;
            if (hole >= 0) Request(BlacksmithAction.RemoveGem, (byte)_selectedSlot, _selectedWorn, (byte)hole, 0);
        }

        // Viền vàng bao ngoài nút đang được chọn trong hộp xác nhận.
        static void FocusFrame(Rect rect)
        {
            // Draws a 2 px border 3 px outside the rect, leaving a 1 px gap around the button, and
            // restores GUI.color.
            var saved = GUI.color;
            GUI.color = new Color(1f, 0.9f, 0.45f);
            GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x - 3f, rect.yMax + 1f, rect.width + 6f, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 3f, 2f, rect.height + 6f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax + 1f, rect.y - 3f, 2f, rect.height + 6f), Texture2D.whiteTexture);
            GUI.color = saved;
        }

        /// <summary>
        /// 360 × 150 dialog centred in the panel, naming the gem and the one-based hole, with the
        /// removal fee from the quote.
        /// </summary>
        void DrawConfirm(Rect box)
        {
            // Hộp xác nhận riêng, nằm giữa panel.
            var dialog = new Rect(box.x + (box.width - 360f) * 0.5f, box.y + (box.height - 150f) * 0.5f, 360f, 150f);
            UiSkin.DrawSlot(dialog);
            UiSkin.DrawSlot(dialog);

            var textX = dialog.x + Pad;
            var textW = dialog.width - Pad * 2f;
            var cy = dialog.y + Pad;
            var hole = _confirmRemove;
            // Without a quote or with a hole past the list, the fee shows 0 and the gem name is
            // empty.
            var fee = _hasQuote && _quote.Holes != null && hole < _quote.Holes.Count ? _quote.Holes[hole].RemoveCost : 0;
            var gemName = _hasQuote && _quote.Holes != null && hole < _quote.Holes.Count
                ? NpcFunctionText.GemName(_quote.Holes[hole].Level).ToUpper()
                : "";

            GUI.Label(new Rect(textX, cy, textW, 24f), Loc.T("Tháo ngọc ") + gemName + Loc.T(" ở lỗ ") + (hole + 1) + "?", _bold);
            cy += 26f;
            GUI.Label(new Rect(textX, cy, textW, 40f), Loc.T("Viên đá sẽ MẤT — chỉ còn lại lỗ trống. Tốn ") + Money.Format(fee) + Loc.T(" vàng. Không hoàn tác được."), _dimOnDark);
            // Buttons sit at the dialog bottom: remove on the left, cancel on the right.
            cy = dialog.yMax - Pad - ActionHeight;

            var yes = new Rect(textX, cy, 120f, ActionHeight);
            var no = new Rect(dialog.xMax - Pad - 120f, cy, 120f, ActionHeight);

            // Rê chuột lên nút nào thì chọn nút đó; phím ← → đảo lại.
            var mouse = Event.current.mousePosition;
            // Hovering a button moves the focus to it; KeyMove flips it; Enter acts on it.
            if (yes.Contains(mouse)) _confirmOnRemove = true;
            else if (no.Contains(mouse)) _confirmOnRemove = false;
            FocusFrame(_confirmOnRemove ? yes : no);

            if (UiButton.Danger(yes, Loc.T("Tháo"))) ConfirmRemove();
            else if (UiButton.Draw(no, Loc.T("Huỷ"))) _confirmRemove = -1;
        }

        /// <summary>
        /// Warning added to every drill, inlay and forge description.
        /// </summary>
        static string BindsLine => Loc.T("Xong là món đồ bị khoá, không giao dịch được.");


        /// <summary>
        /// Only stores the tooltip; Draw shows it after the body so it is on top.
        /// </summary>
        void ShowPopup(Rect screenRect, SlotView slot, bool has, ItemDetailPacket detail)
        {
            _hasPopup = true;
            _popupRect = screenRect;
            _popupSlot = slot;
            _popupHas = has;
            _popupDetail = detail;
        }

        // --- Ô tiến hành ------------------------------------------------------

        // Món đang đặt ở ô rèn. Món đã rời chỗ (ô không còn là trang bị) thì bỏ chọn và huỷ hiệu ứng đang chạy.
        bool Placed(out SlotView slot, out bool ready)
        {
            // Returns whether an item is placed and whether the quote matches it. A slot that now
            // holds no equipment, or is out of range, is dropped and any running animation stops.
            var source = _selectedWorn ? _worn : _bag;
            if (_selectedSlot >= source.Length || _selectedSlot >= 0 && !source[_selectedSlot].IsEquipment)
            {
                _selectedSlot = -1;
                _fusing = false;
            }

            var placed = _selectedSlot >= 0;
            slot = placed ? source[_selectedSlot] : default(SlotView);
            // Ready only when the quote was found and is for this slot and worn flag, which guards
            // against a stale quote.
            ready = placed && _hasQuote && _quote.Found && _quote.Slot == _selectedSlot && _quote.Equipped == _selectedWorn;
            return placed;
        }

        // Bấm lần 1 để MỞ MENU; bấm lần 2 vào đúng ô = lệnh mặc định.
        // Trả true khi là cú hai (nên chạy lệnh mặc định).
        bool PlaceClicked(int key)
        {
            // Placed-cell clicks: a double click returns true for the default action (take out); a
            // single click toggles the cell's menu. Both are ignored while fusing.
            if (_fusing) return false;
            if (Twice(key)) { _placeMenu = 0; return true; }
            _placeMenu = _placeMenu == key ? 0 : key;   // bấm lần 1 mở/đóng menu
            return false;
        }

        bool PlaceMenu(int key, Rect cell)
        {
            // Draws the "take out" menu under the placed cell when it is open; returns true when
            // its button is clicked outside the animation.
            if (_placeMenu != key) return false;
            var rect = new Rect(cell.center.x - Cell, cell.yMax + 2f, 104f, 34f);
            UiSkin.DrawSlot(rect);
            if (!UiButton.Exact(new Rect(rect.x + 4f, rect.y + 4f, rect.width - 8f, rect.height - 8f), Loc.T("Tháo ra")) || _fusing) return false;
            _placeMenu = 0;
            return true;
        }

        /// <summary>
        /// Takes the item off the forge; the slot stays in the bag or on the body.
        /// </summary>
        void TakeOutItem() { _selectedSlot = -1; _hasQuote = false; _hole = -1; }

        // Ô trống: khung + nhãn; có món thì vẽ món và tên.
        void DrawPlacedItem(Rect cell, Rect caption, bool has, SlotView slot)
        {
            // An empty cell shows a frame and label; a placed item can be taken out by a double
            // click or through its menu.
            if (!has)
            {
                UiSkin.DrawSlot(cell);
                GUI.Label(caption, Loc.T("Trang bị"), _center);
                return;
            }

            // Menu vẽ trước DrawCell để nút của nó nhận bấm trước.
            var menu = PlaceMenu(ItemPlaceKey, cell);
            // The menu is drawn before the cell, so its button gets the click before the cell
            // under it.
            if (ItemView.DrawCell(cell, slot, true, false, "", 1f) && PlaceClicked(ItemPlaceKey)) menu = true;
            // The name is hidden while the menu covers the caption area.
            if (_placeMenu != ItemPlaceKey)
            {
                // Tên dưới món, tô theo phẩm chất.
                var saved = GUI.color;
                var ink = UiInk.OnPaper(ItemView.QualityColor(slot));
                // The quality colour goes through GUI.color, keeping the current alpha;
                // _centerTinted has white text so the tint shows unchanged.
                GUI.color = new Color(ink.r, ink.g, ink.b, saved.a);
                GUI.Label(caption, ItemView.FullName(slot), _centerTinted);
                GUI.color = saved;
            }

            if (menu) TakeOutItem();
        }

        /// <summary>
        /// Draws the enchant column (holes, item and stone cells, info) and decides the action. The
        /// info chain is checked in order: no item, waiting for quote, drill stone placed, no hole,
        /// flash gem, other gem, no gem stone, stone does not fit, ready to inlay.
        /// </summary>
        void DrawQuote(Rect area)
        {
            _action = BlacksmithAction.None;
            _actionLabel = Loc.T("Phụ Ma");
            _actionHole = -1;
            _actionCost = 0;

            SlotView placed;
            bool ready;
            var placedAt = Placed(out placed, out ready);

            // No holes count until the quote matches, so no hole is drawn or clicked for a stale
            // quote.
            var holeCount = !ready || _quote.Holes == null ? 0 : _quote.Holes.Count;
            if (_hole >= holeCount) _hole = -1;
            var stoneAt = _stoneId == 0 ? -1 : StoneIndex(_stoneId);
            // A placed stone is either a drill stone or a gem stone; without one both flags are
            // false.
            var drill = stoneAt >= 0 && _stones[stoneAt].Drill;      // viên đá này đục lỗ, không khảm
            var gemStone = stoneAt >= 0 && !drill;                    // viên đá này khảm vào lỗ đục sẵn

            // Chưa chọn lỗ: lấy lỗ trống đầu tiên hợp với viên đá khảm, không có thì lỗ trống đầu tiên.
            if (ready && _hole < 0) _hole = FirstEmptyHole(gemStone ? stoneAt : -1);
            // If no empty hole fits the stone, any empty hole is taken; when there is none, _hole
            // stays -1.
            if (ready && _hole < 0) _hole = FirstEmptyHole(-1);

            // Chiều cao nội dung lấy theo lần vẽ trước, không thấp hơn vùng nhìn.
            var height = Mathf.Max(area.height, _quoteHeight);
            var content = new Rect(0, 0, area.width - 20f, height);
            _rightScroll = TouchScroll.Begin(area, _rightScroll, content);

            var y = 0f;
            var width = content.width;

            GUI.Label(new Rect(0f, y, width, 20f), Loc.T("Lỗ phụ ma"), _dim);
            y += 24f;

            // With the 382-wide content, (382 + 8) / 44 = 8, clamped to 6 columns, so rows = 12 /
            // 6 = 2.
            int columns = Mathf.Clamp((int)((width + 8f) / (HoleCell + 8f)), 1, HolesPerRow);
            var rows = Mathf.CeilToInt((float)MaxHoles / columns);
            float rowsTop = y;
            if (holeCount > 0)
            {
                columns = Mathf.Clamp((int)((width + 8f) / (HoleCell + 8f)), 1, HolesPerRow);
                for (var h = 0; h < holeCount; h++)
                {
                    // Each hole is 36 square on a 44 × 52 pitch, leaving room for its number; hole
                    // 7 with 6 columns sits at x 44, one row down.
                    var rect = new Rect(h % columns * (HoleCell + 8f), y + h / columns * (HoleCell + 16f), HoleCell, HoleCell);
                    UiSkin.DrawSlot(rect);
                    GemDots.DrawHole(rect, _quote.Holes[h].Level);
                    if (_hole == h) Outline(rect, SelectedHoleEdge, 2f);
                    GUI.Label(new Rect(rect.x, rect.yMax + 1, rect.width, 14f), (h + 1).ToString(), _center);
                    // An invisible button over the hole picks it, ignored during the animation;
                    // the selected hole gets the red outline.
                    if (GUI.Button(rect, GUIContent.none, GUIStyle.none) && !_fusing) _hole = h;
                }
            }
            else
            {
                // Không có lỗ nào (hoặc đang chờ bảng giá).
                GUI.Label(new Rect(0f, y, width, HoleCell), ready ? Loc.T("Món này chưa có lỗ.") : "", _dim);
            }
            // The cells below start after the full reserved grid, whatever the hole count.
            y = rowsTop + rows * (HoleCell + 16f);

            y += SectionGap;

            // Ô trang bị bên trái, ô đá bên phải, dấu "+" ở giữa.
            var actionX = Mathf.Round(width * 0.25f - PlaceWidth * 0.5f);
            // The item cell is centred at a quarter of the width and the stone cell at three
            // quarters: with width 382 they land at x 64 and 254.
            var stoneX = Mathf.Round(width * 0.75f - PlaceWidth * 0.5f);
            var itemCell = new Rect(actionX, Mathf.Round(y), PlaceWidth, PlaceHeight);
            var stoneCell = new Rect(stoneX, Mathf.Round(y), PlaceWidth, PlaceHeight);
            var captionY = y + PlaceHeight + 4f;
            var caption = new Rect(0f, captionY, width * 0.5f, 18f);
            var stoneCaption = new Rect(width * 0.5f, captionY, width * 0.5f, 18f);

            GUI.Label(new Rect(itemCell.xMax, y, stoneCell.x - itemCell.xMax, PlaceHeight), "+", _plus);

            DrawPlacedItem(itemCell, caption, placedAt, placed);

            if (stoneAt >= 0)
            {
                // The stone cell shows the listed stone with the count the quote reports.
                var stone = new SlotView { Kind = ItemKind.Goods, Id = _stoneId, Quantity = _stones[stoneAt].Count };
                var menu = PlaceMenu(StonePlaceKey, stoneCell);   // vẽ trước DrawCell, cùng lý do DrawPlacedItem
                if (ItemView.DrawCell(stoneCell, stone, true, false, "", 1f) && PlaceClicked(StonePlaceKey)) menu = true;
                if (_placeMenu != StonePlaceKey) GUI.Label(stoneCaption, StoneName(_stoneId), _center);
                // Taking out the stone only clears the stone cell.
                if (menu) _stoneId = 0;          // gỡ viên đá khỏi ô
            }
            else
            {
                UiSkin.DrawSlot(stoneCell);
                GUI.Label(stoneCaption, Loc.T("Đá"), _center);
            }
            y += PlaceHeight + 32f;

            _info.Clear();
            if (!placedAt) _info.Add(Loc.T("Chưa chọn trang bị."));
            else if (!ready) _info.Add(Loc.T("Đang hỏi giá..."));
            else if (drill)
            {
                var stone = _stones[stoneAt];
                _actionLabel = Loc.T("Đục lỗ");
                // A NextHole of 255 is treated as no hole left to drill.
                if (_quote.NextHole == 255) _info.Add(Loc.T("Đã đục hết lỗ."));
                else if (!Fits(stone, _quote.NextHole))
                {
                    // Ranges are shown one-based, so a stone for holes 0 to 2 reads 1–3.
                    _info.Add(Loc.T("Viên này chỉ đục lỗ ") + (stone.HoleFrom + 1) + "–" + (stone.HoleTo + 1) + ".");
                    _info.Add(Loc.T("Lỗ ") + (_quote.NextHole + 1) + Loc.T(" cần ") + Names(_quote.DrillStoneIds) + ".");
                }
                else
                {
                    // Drilling is allowed only when the stone fits the next hole; the cost is the
                    // quote's drill price.
                    _action = BlacksmithAction.DrillHole;
                    _actionCost = _quote.DrillCost;
                    _info.Add(Loc.T("Đục lỗ ") + (_quote.NextHole + 1));
                    _info.Add(CostLine(_actionCost));
                    _info.Add(Loc.T("Cần: 1 × ") + StoneName(stone.ItemId) + Loc.T(" (đang có ") + stone.Count + ")");
                    _info.Add(BindsLine);
                }
            }
            else if (_hole < 0)
            {
                // Chưa có lỗ để chọn: nhắc đục lỗ.
                _info.Add(holeCount == 0 ? Loc.T("Đặt đá đục lỗ vào ô đá để đục lỗ đầu tiên.") : Loc.T("Chọn một lỗ ở trên."));
                // The drill hint appears whenever a hole can still be drilled.
                if (_quote.NextHole != 255) _info.Add(DrillLine());
            }
            else if (_quote.Holes[_hole].Level == 3)
            {
                // Ngọc lấp lánh: không tháo được.
                _info.Add(Loc.T("Lỗ ") + (_hole + 1) + Loc.T(": ngọc ") + NpcFunctionText.GemName(3));
                _info.Add(Loc.T("Ngọc lấp lánh đã gắn chặt, không tháo được."));
            }
            else if (_quote.Holes[_hole].Level != 0)
            {
                var hole = _quote.Holes[_hole];
                // Any other non-zero level can be removed for the hole's removal fee; DoAction
                // asks for confirmation at level 2.
                _action = BlacksmithAction.RemoveGem;
                _actionLabel = Loc.T("Tháo");
                _actionHole = _hole;
                _actionCost = hole.RemoveCost;
                _info.Add(Loc.T("Lỗ ") + (_hole + 1) + Loc.T(": ngọc ") + NpcFunctionText.GemName(hole.Level));
                _info.Add(CostLine(_actionCost));
                _info.Add(Loc.T("Tháo ra là viên ngọc MẤT, chỉ còn lỗ trống."));
            }
            else if (!gemStone)
            {
                // An empty hole without a gem stone shows its inlay price and names the needed
                // stones when none fits.
                _info.Add(Loc.T("Phụ ma lỗ ") + (_hole + 1) + ": " + Money.Format(_quote.Holes[_hole].InlayCost) + Loc.T(" vàng")
                    + (HasStoneFor(false, _hole) ? "" : Loc.T(" — cần ") + Names(_quote.Holes[_hole].GemStoneIds)));
                if (_quote.NextHole != 255) _info.Add(DrillLine());
                _info.Add(Loc.T("Chưa chọn đá."));
            }
            else if (!Fits(_stones[stoneAt], _hole))
            {
                var stone = _stones[stoneAt];
                _info.Add(Loc.T("Viên này chỉ khảm lỗ ") + (stone.HoleFrom + 1) + "–" + (stone.HoleTo + 1) + ".");
                _info.Add(Loc.T("Lỗ ") + (_hole + 1) + Loc.T(" cần ") + Names(_quote.Holes[_hole].GemStoneIds) + ".");
            }
            else
            {
                var stone = _stones[stoneAt];
                // All checks passed: inlay into the chosen hole at its inlay price, with the
                // stone's odds shown.
                _action = BlacksmithAction.InlayGem;
                _actionHole = _hole;
                _actionCost = _quote.Holes[_hole].InlayCost;
                _info.Add(Loc.T("Phụ ma lỗ ") + (_hole + 1));
                _info.Add(CostLine(_actionCost));
                _info.Add(Loc.T("Cần: 1 × ") + StoneName(stone.ItemId) + Loc.T(" (đang có ") + stone.Count + ")");
                _info.Add(Loc.T("Tỉ lệ: ") + OddsLine(stone.ItemId));
                _info.Add(BindsLine);
            }

            y = DrawInfo(y, width);

            // The fuse animation runs from the stone cell to the item cell in the same scroll
            // coordinates, on top of the column.
            if (_fusing) DrawFuse(stoneCell, itemCell);

            // Stored for the next frame's content height.
            _quoteHeight = y + 10f;
            TouchScroll.End(true);
        }

        /// <summary>
        /// Repair column: one centred cell for the placed item and a price line; the action is set
        /// only when the quote shows a positive repair cost.
        /// </summary>
        void DrawRepair(Rect area)
        {
            _action = BlacksmithAction.None;
            _actionLabel = Loc.T("Sửa");
            _actionHole = -1;
            _actionCost = 0;

            SlotView placed;
            bool ready;
            var placedAt = Placed(out placed, out ready);

            // Một ô giữa Quầy rèn
            var y = area.y + SectionGap;
            // This column is not scrolled, so it uses the area's own coordinates.
            var cell = new Rect(Mathf.Round(area.x + (area.width - PlaceWidth) * 0.5f), Mathf.Round(y), PlaceWidth, PlaceHeight);
            DrawPlacedItem(cell, new Rect(area.x, y + PlaceHeight + 4f, area.width, 18f), placedAt, placed);
            y += PlaceHeight + 32f;

            _info.Clear();
            if (!placedAt) _info.Add(Loc.T("Chọn món cần sửa ở bên trái."));
            else if (!ready) _info.Add(Loc.T("Đang hỏi giá..."));
            else if (_quote.RepairCost <= 0) _info.Add(Loc.T("Độ bền còn nguyên."));
            else
            {
                _action = BlacksmithAction.Repair;
                _actionCost = _quote.RepairCost;
                _info.Add(CostLine(_actionCost));
            }

            // DrawInfo draws from x 0, so a group shifts it under the cell.
            GUI.BeginGroup(new Rect(area.x, y, area.width, area.yMax - y));
            DrawInfo(0f, area.width);
            GUI.EndGroup();
        }

        /// <summary>
        /// ThanBinh column: checks the placed item against the weapon and item catalogs, previews
        /// the forged item, and sets the forge action only when enough shards are held.
        /// </summary>
        void DrawThanBinh(Rect area)
        {
            _action = BlacksmithAction.None;
            _actionLabel = Loc.T("Ghép Thần Binh");
            _actionHole = -1;
            _actionCost = 0;

            SlotView placed;
            bool ready;
            var placedAt = Placed(out placed, out ready);

            ushort next = 0;
            int pieces = 0;
            ThanBinhCheck check = ThanBinhCheck.NotLegendary;
            // Until both catalogs load the result stays NotLegendary, so nothing can be forged.
            bool loaded = WeaponCatalog.IsLoaded && ItemCatalog.IsLoaded;
            if (placedAt && loaded)
                check = ThanBinhForge.Check(placed.Kind, placed.Id, WeaponCatalog.Current, ItemCatalog.Current, out next, out pieces);

            var y = area.y + SectionGap;
            var width = area.width;

            // Món vào bên trái ô giữa Quầy rèn, món ra bên phải
            var cellIn = new Rect(Mathf.Round(area.x + width * 0.25f - PlaceWidth * 0.5f), Mathf.Round(y), PlaceWidth, PlaceHeight);
            var cellOut = new Rect(Mathf.Round(area.x + width * 0.75f - PlaceWidth * 0.5f), Mathf.Round(y), PlaceWidth, PlaceHeight);

            GUI.Label(new Rect(cellIn.xMax, y, cellOut.x - cellIn.xMax, PlaceHeight), "→", _plus);

            DrawPlacedItem(cellIn, new Rect(area.x, y + PlaceHeight + 4f, width * 0.5f, 18f), placedAt, placed);
            var caption = new Rect(area.x + width * 0.5f, y + PlaceHeight + 4f, width * 0.5f, 18f);

            if (check == ThanBinhCheck.Ok)
            {
                // The preview keeps the input's kind, durability and gems and only changes the id
                // to the next tier.
                var forged = new SlotView { Kind = placed.Kind, Id = next, Quantity = 1, Durability = placed.Durability, Gems = placed.Gems };
                ItemView.DrawCell(cellOut, forged, false, false, "", 1f);
                var saved = GUI.color;
                var ink = UiInk.OnPaper(ItemView.QualityColor(forged));
                GUI.color = new Color(ink.r, ink.g, ink.b, saved.a);
                GUI.Label(caption, ItemView.FullName(forged), _centerTinted);
                GUI.color = saved;
            }
            else
            {
                UiSkin.DrawSlot(cellOut);
                GUI.Label(caption, Loc.T("Bậc cao nhất"), _center);
            }
            y += PlaceHeight + 32f;

            var shards = ThanBinhShards();
            _info.Clear();
            // With nothing placed, the requirements and the shard count are listed instead.
            if (!placedAt)
            {
                _info.Add(Loc.T("Đặt món Truyền Thuyết cấp ") + 75 + Loc.T("+ ở bậc KỀ cao nhất"));
                _info.Add(Loc.T("(bậc quầy đổi đồ / rương boss cho ra) để ghép lên bậc cao nhất."));
                _info.Add(Loc.T("Mảnh Thần Binh: ") + shards);
            }
            else switch (check)
            {
                case ThanBinhCheck.NotLegendary:
                    _info.Add(Loc.T("Chỉ ghép được đồ Truyền Thuyết."));
                    break;
                case ThanBinhCheck.TooLow:
                    _info.Add(Loc.T("Chỉ đồ Truyền Thuyết từ cấp ") + 75 + Loc.T(" mới ghép Thần Binh."));
                    _info.Add(Loc.T("Đồ cấp thấp hơn đổi bậc cao nhất ở quầy đổi đồ."));
                    break;
                case ThanBinhCheck.Done:
                    _info.Add(Loc.T("Món này đã ở bậc chỉ số cao nhất."));
                    break;
                case ThanBinhCheck.NotTop:
                    _info.Add(Loc.T("Món phải ở bậc KỀ cao nhất mới ghép được."));
                    _info.Add(Loc.T("Đổi lại ở quầy đổi đồ cho tới khi ra bậc ấy."));
                    break;
                // Reached for any other result, which includes Ok.
                default:
                    _info.Add(Loc.T("Cần: ") + pieces + Loc.T(" × Mảnh Thần Binh (đang có ") + shards + ")");
                    _info.Add(Loc.T("Giữ nguyên lỗ, ngọc khảm và độ bền."));
                    _info.Add(BindsLine);
                    // The label shows the piece count even when the button stays disabled for lack
                    // of shards.
                    _actionLabel = Loc.T("Ghép Thần Binh — ") + pieces + Loc.T(" mảnh");
                    if (shards >= pieces) _action = BlacksmithAction.ForgeThanBinh;
                    else _info.Add(Loc.T("Không đủ Mảnh Thần Binh."));
                    break;
            }

            GUI.BeginGroup(new Rect(area.x, y, area.width, area.yMax - y));
            DrawInfo(0f, area.width);
            GUI.EndGroup();
        }

        /// <summary>
        /// Sums the quantity of every bag stack holding the shard goods; returns 0 when the goods
        /// catalog is not loaded or has no such entry. Worn slots are not counted.
        /// </summary>
        int ThanBinhShards()
        {
            GoodsDefinition shard;
            if (!GoodsCatalog.IsLoaded || !GoodsCatalog.Current.TryGet("ManhThanBinh", out shard)) return 0;
            var quantity = 0;
            for (var i = 0; i < _bag.Length; i++)
                if (_bag[i].Kind == ItemKind.Goods && _bag[i].Id == shard.Id) quantity += _bag[i].Quantity;
            return quantity;
        }

        /// <summary>
        /// Draws the info lines joined by newlines, at least InfoHeight tall, and returns the y
        /// below them.
        /// </summary>
        float DrawInfo(float y, float w)
        {
            var text = string.Join("\n", _info.ToArray());
            var height = Mathf.Max(InfoHeight, _infoStyle.CalcHeight(new GUIContent(text), w));
            GUI.Label(new Rect(0f, y, w, height), text, _infoStyle);
            return y + height;
        }

        string DrillLine()
        {
            // Names the needed drill stones when the player holds none that fits the next hole.
            return Loc.T("Đục lỗ ") + (_quote.NextHole + 1) + ": " + Money.Format(_quote.DrillCost) + Loc.T(" vàng")
                + (HasStoneFor(true, _quote.NextHole) ? "" : Loc.T(" — cần ") + Names(_quote.DrillStoneIds));
        }

        /// <summary>
        /// Performs the frame's action: repair and plain removal queue a request at once, a level 2
        /// removal opens the dialog, and drill and inlay start the animation that queues the
        /// request later.
        /// </summary>
        void DoAction()
        {
            switch (_action)
            {
                case BlacksmithAction.Repair:
                    Request(BlacksmithAction.Repair, (byte)_selectedSlot, _selectedWorn, 0, 0);
                    break;
                case BlacksmithAction.RemoveGem:
                    if (_quote.Holes[_actionHole].Level == 2)  // ngọc tầm 2 thì hỏi lại trước khi tháo
                    {
                        _confirmRemove = _actionHole;
                        // The dialog opens with cancel focused, so a stray Enter does not remove
                        // the gem.
                        _confirmOnRemove = false;      // mặc định là Huỷ, không phải "Tháo"
                    }
                    else Request(BlacksmithAction.RemoveGem, (byte)_selectedSlot, _selectedWorn, (byte)_actionHole, 0);
                    break;
                case BlacksmithAction.DrillHole:
                case BlacksmithAction.InlayGem:
                    // Khảm khi đang bật ô Lấp lánh (VIP ≥ 5) là bắt đầu chạy tự động.
                    if (_action == BlacksmithAction.InlayGem && _autoFlash && VipLevel >= 5)
                    {
                        _autoRunning = true;
                        _autoHole = _actionHole;
                        _autoStone = _stoneId;
                        _autoExpect = 2;
                        _autoDeadline = Time.unscaledTime + FuseSeconds + AutoTimeout;
                    }
                    _fusing = true;
                    _fuseStart = Time.unscaledTime;
                    _fuseAction = _action;
                    // Drill sends hole 0; inlay sends the chosen hole.
                    _fuseHole = (byte)(_action == BlacksmithAction.InlayGem ? _actionHole : 0);
                    _fuseStone = _stoneId;
                    break;
            }
        }

        /// <summary>
        /// Animates the stone from the stone cell to the item cell over FuseSeconds; only paints on
        /// Repaint.
        /// </summary>
        void DrawFuse(Rect from, Rect to)
        {
            if (Event.current.type != EventType.Repaint) return;
            // t runs from 0 to 1, and positions use t * t so the stone speeds up; at t = 0.5 the
            // head is a quarter of the way.
            float t = Mathf.Clamp01((Time.unscaledTime - _fuseStart) / FuseSeconds);
            Vector2 p0 = from.center, p1 = to.center;

            // Luồng sáng đi theo một đường cong kéo theo vết sao băng
            for (var i = 8; i >= 1; i--)
            {
                // Eight trail dots lag 0.035 each behind the head, wobble by a sine that fades as
                // they arrive, and shrink and fade with distance.
                var at = Mathf.Clamp01(t - i * 0.035f);
                var pos = Vector2.Lerp(p0, p1, at * at);
                pos.y += Mathf.Sin(at * 14f + i) * 6f * (1 - at);
                var fade = 1f - i / 9f;
                UiShape.Dot(pos, Mathf.Lerp(4f, 12f, fade), new Color(1f, 0.85f, 0.4f, fade * 0.8f));
            }

            var head = Vector2.Lerp(p0, p1, t * t);
            // The stone icon shrinks from 34 to 16 px on the way.
            var scale = Mathf.Lerp(34f, 16f, t);
            var stone = ItemView.Icon(new SlotView { Kind = ItemKind.Goods, Id = _fuseStone, Quantity = 1 });
            UiShape.Dot(head, scale * 1.5f, new Color(1f, 0.9f, 0.55f, 0.45f));
            if (stone != null)
                ItemView.DrawIcon(new Rect(head.x - scale * 0.5f, head.y - scale * 0.5f, scale, scale), stone, 0f);
            // For the last quarter a flash at the target grows from 24 to 96 px while fading out.
            if (t > 0.75f)
            {
                var pop = (t - 0.75f) / 0.25f;
                UiShape.Dot(p1, Mathf.Lerp(24f, 96f, pop), new Color(1f, 0.95f, 0.7f, (1f - pop) * 0.85f));
            }
        }

        /// <summary>
        /// Inclusive range: a stone with HoleFrom 0 and HoleTo 2 fits holes 0, 1 and 2.
        /// </summary>
        static bool Fits(BlacksmithStone stone, int hole) { return hole >= stone.HoleFrom && hole <= stone.HoleTo; }

        // Lỗ trống đầu tiên mà viên đá vừa (hoặc lỗ trống đầu tiên nếu không có viên nào)
        int FirstEmptyHole(int stoneAt)
        {
            // First level 0 hole the given stone fits, or any level 0 hole when stoneAt is
            // negative; -1 when none or the quote has no holes.
            if (_quote.Holes == null) return -1;
            for (var i = 0; i < _quote.Holes.Count; i++)
                if (_quote.Holes[i].Level == 0 && (stoneAt < 0 || Fits(_stones[stoneAt], i))) return i;
            return -1;
        }

        bool HasStoneFor(bool drill, int hole)
        {
            // True when any listed stone of the given kind, drill or gem, fits the hole.
            for (var i = 0; i < _stones.Count; i++)
                if (_stones[i].Drill == drill && Fits(_stones[i], hole)) return true;
            return false;
        }

        string CostLine(long cost)
        {
            // Adds a warning when the cost exceeds the current gold.
            return Loc.T("Tốn: ") + Money.Format(cost) + Loc.T(" vàng") + (cost > _gold ? Loc.T(" — KHÔNG ĐỦ VÀNG") : "");
        }

        string OddsLine(ushort itemId)
        {
            // Looks up the stone in the quote's odds list; "?" when it is not there.
            if (_quote.Odds != null)
                for (var i = 0; i < _quote.Odds.Count; i++)
                {
                    var odds = _quote.Odds[i];
                    if (odds.ItemId == itemId)
                        return Loc.T("mẻ ") + odds.Chipped + Loc.T("% · thường ") + odds.Success + Loc.T("% · lấp lánh ") + odds.Flash + "%";
                }
            return "?";
        }

        static string StoneName(ushort itemId)
        {
            var def = ItemStatsText.Goods(itemId);
            // Falls back to "#" and the id when the goods definition is unknown.
            return def != null ? def.DisplayName : "#" + itemId;
        }

        string Names(List<ushort> ids)
        {
            // Lists one name, two joined by "or", or three and more after a lead-in, each with its
            // odds; an empty or null list gives a generic stone label.
            if (ids == null || ids.Count == 0) return Loc.T("đá thích hợp");

            if (ids.Count == 1) return StoneName(ids[0]) + OddsText(ids[0]);
            if (ids.Count == 2) return StoneName(ids[0]) + OddsText(ids[0]) + Loc.T(" hoặc ") + StoneName(ids[1]) + OddsText(ids[1]);
            var joined = Loc.T("một trong: ");
            for (var i = 0; i < ids.Count; i++) joined += (i > 0 ? ", " : "") + StoneName(ids[i]) + OddsText(ids[i]);
            return joined;
        }

        string OddsText(ushort itemId)
        {
            // Unlike OddsLine, this also needs a received quote and returns empty text otherwise.
            if (!_hasQuote || _quote.Odds == null) return "";
            for (var i = 0; i < _quote.Odds.Count; i++)
            {
                var odds = _quote.Odds[i];
                if (odds.ItemId == itemId) return Loc.T(" [mẻ ") + odds.Chipped + Loc.T("% · thường ") + odds.Success + Loc.T("% · lấp lánh ") + odds.Flash + "%]";
            }
            return "";
        }

        /// <summary>
        /// Built once by EnsureStyles; _cellStyle and _title are created but not used by the
        /// drawing code here.
        /// </summary>
        GUIStyle _title, _bold, _dim, _cellStyle, _center, _infoStyle, _plus, _dimOnDark, _centerTinted;

        void EnsureStyles()
        {
            // _title is set first in the build, so a non-null value means all styles exist.
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 16 };
            _bold = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
            _bold.normal.textColor = new Color(1f, 0.93f, 0.78f);
            _dim = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            _dim.normal.textColor = UiInk.Dim;
            // Trên nền TỐI (hộp xác nhận) thì phải giữ xám nhạt.
            _dimOnDark = new GUIStyle(_dim);
            _dimOnDark.normal.textColor = new Color(0.72f, 0.72f, 0.76f);
            _cellStyle = new GUIStyle(GUI.skin.button) { fontSize = 12, wordWrap = true };
            _center = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.UpperCenter, clipping = TextClipping.Clip };
            _center.normal.textColor = UiInk.Dim;
            _centerTinted = new GUIStyle(_center);
            _centerTinted.normal.textColor = Color.white;         // phẩm chất tô qua GUI.color, không qua màu chữ
            _infoStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, alignment = TextAnchor.UpperCenter };
            _plus = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter };
            _plus.normal.textColor = UiInk.Dim;
        }
    }
}
