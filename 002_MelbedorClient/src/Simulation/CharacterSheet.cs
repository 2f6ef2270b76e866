using System;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.World;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.Simulation
{
    /// <summary>
    /// The character and bag window: the worn ring (<see cref="CharacterPanel"/>) on the left and
    /// the bag (<see cref="BagPanel"/>) on the right, in one movable window. Clicking the portrait
    /// swaps the bag for the full stats (<see cref="CharacterDetailPanel"/>) and back. Items are
    /// dragged between the two halves: a bag item onto another bag slot swaps them, onto a worn
    /// slot that takes it equips it; a worn item dropped on the bag takes it off.
    ///
    /// The client binds the slots and identity every frame and polls the one-shot requests the
    /// two panels and the drags leave here; the sends go through the callbacks of
    /// <see cref="Connect"/>.
    /// </summary>
    public sealed class CharacterSheet : IPanel, IDisposable
    {
        public const int WindowId = 9101;
        // The press has to move this far before it counts as a drag, the same as a swipe.
        private const float DragThreshold = 6f;
        private const float GhostSize = 46f;

        // The ring is the tallest half: 442 against the bag's 418 and the stats' 404.
        private readonly UiWindow _window = new UiWindow(WindowId, Width, CharacterPanel.NaturalHeight);
        private readonly CharacterPanel _character = new CharacterPanel();
        private readonly BagPanel _bagPanel = new BagPanel();
        private readonly CharacterDetailPanel _detail = new CharacterDetailPanel();

        // Bound by the client each frame.
        private SlotView[] _worn = new SlotView[0];
        private SlotView[] _bag = new SlotView[0];
        private string _name = "";
        private string _className = "";
        private string _factionName = "";
        private Sex _sex;
        private int _level;
        private int _maxHp;
        private int _maxMp;

        private CharacterStatsPacket _stats;
        private bool _hasStats;
        private bool _showDetail;
        private bool _closeRequested;

        // Handed in once by Connect.
        private Action<int> _equip;
        private Action<int> _unequip;
        private Action<int> _drop;
        private Action<byte, bool> _requestDetail;
        private Action<int> _showOffBag;
        private Action<int> _showOffWorn;
        private Action<string> _notice;

        // The slot the pointer went down on, bag or worn (-1 for none), and where.
        private int _pressBag = -1;
        private int _pressWorn = -1;
        private Vector2 _pressAt;

        // A swap the player dragged since the client last looked; -1 = none.
        private int _swapFrom = -1;
        private int _swapTo = -1;

        /// <summary>The worn ring beside the bag: 320 + 344.</summary>
        public static float Width { get { return CharacterPanel.Width + BagPanel.Width; } }

        /// <summary>Shown after the name in the title, in angle brackets.</summary>
        public string GuildName = "";

        public string Name { get { return Loc.T("nhân vật"); } }

        public UiWindow Window { get { return _window; } }

        /// <summary>
        /// Opening asks both halves to fetch their items' details again; closing drops their menus
        /// and any drag in progress.
        /// </summary>
        public bool Visible
        {
            get { return _window.Visible; }
            set
            {
                if (value == _window.Visible) return;
                _window.Visible = value;
                if (value)
                {
                    _character.Opened();
                    _bagPanel.Opened();
                    return;
                }
                _character.Closed();
                _bagPanel.Closed();
                CloseMenus();
                EndDrag();
            }
        }

        public Func<SlotView, bool> AutoSellMark { get { return _bagPanel.AutoSellMark; } set { _bagPanel.AutoSellMark = value; } }
        public Action<int> UseItem { get { return _bagPanel.Use; } set { _bagPanel.Use = value; } }
        public Action<int, int> DismantleItem { get { return _bagPanel.Dismantle; } set { _bagPanel.Dismantle = value; } }
        public int VipLevel { get { return _bagPanel.VipLevel; } set { _bagPanel.VipLevel = value; } }
        public string BagLockLabel { get { return _bagPanel.LockLabel; } set { _bagPanel.LockLabel = value; } }

        /// <summary>While the storage box is docked beside the sheet, a bag click deposits.</summary>
        public bool BagDepositMode { get { return _bagPanel.DepositMode; } set { _bagPanel.DepositMode = value; } }

        public bool MenuOpen { get { return _character.MenuOpen || _bagPanel.MenuOpen; } }

        public void Connect(Action<int> equip, Action<int> unequip, Action<int> drop, Action<int, bool> requestDetail,
            Action<int> showOffBag, Action<int> showOffWorn, Action<string> notice)
        {
            _equip = equip;
            _unequip = unequip;
            _drop = drop;
            _requestDetail = (slot, equipped) => requestDetail(slot, equipped);
            _showOffBag = showOffBag;
            _showOffWorn = showOffWorn;
            _notice = notice;
        }

        public void Bind(SlotView[] worn, SlotView[] bag, string name, string className, string factionName, Sex sex,
            int level, int maxHp, int maxMp)
        {
            _worn = worn;
            _bag = bag;
            _bagPanel.Observe(bag);
            _name = name;
            _className = className;
            _factionName = factionName;
            _sex = sex;
            _level = level;
            _maxHp = maxHp;
            _maxMp = maxMp;
        }

        public void ApplyStats(CharacterStatsPacket stats)
        {
            _stats = stats;
            _hasStats = true;
            _character.ApplyStats(stats);
        }

        public void ApplyGold(long gold) { _bagPanel.ApplyGold(gold); }

        public void ApplyGems(long gems) { _bagPanel.ApplyGems(gems); }

        /// <summary>Each half keeps only its own details: worn ones the ring, the rest the bag.</summary>
        public void ApplyDetail(ItemDetailPacket detail)
        {
            _character.ApplyDetail(detail);
            _bagPanel.ApplyDetail(detail);
        }

        /// <summary>The detail of a bag or worn slot, for the shop, the smith and the storage box.</summary>
        public bool TryGetDetail(byte slot, bool equipped, out ItemDetailPacket detail)
        {
            return equipped ? _character.TryGetDetail(slot, out detail) : _bagPanel.TryGetDetail(slot, out detail);
        }

        /// <summary>
        /// The item popup's <see cref="ItemInfoPopup.WornLookup"/>: the piece worn in the slot that
        /// takes the candidate (a weapon the weapon slot, armour its own slot), with its detail.
        /// </summary>
        public bool WornFor(SlotView candidate, out SlotView worn, out bool hasDetail, out ItemDetailPacket detail)
        {
            for (int i = 0; i < _worn.Length; i++)
            {
                if (_worn[i].IsEmpty || !_character.Accepts(i, candidate)) continue;
                worn = _worn[i];
                hasDetail = TryGetDetail((byte)i, true, out detail);
                return true;
            }
            worn = default(SlotView);
            hasDetail = false;
            detail = default(ItemDetailPacket);
            return false;
        }

        /// <summary>The inventory changed: every cached detail may be stale.</summary>
        public void InvalidateDetail()
        {
            _character.InvalidateDetail();
            _bagPanel.InvalidateDetail();
        }

        // ---- one-shot requests, each true (or set) once per press ----

        public bool TakeSkillPanelRequest() { return _character.TakeSkillPanelRequest(); }
        public bool TakeBookPanelRequest() { return _character.TakeBookPanelRequest(); }
        public bool TakeMountPanelRequest() { return _character.TakeMountPanelRequest(); }
        public bool TakeTitlePanelRequest() { return _character.TakeTitlePanelRequest(); }
        public bool TakePetPanelRequest() { return _character.TakePetPanelRequest(); }
        public bool TakeScripturePanelRequest() { return _character.TakeScripturePanelRequest(); }
        public bool TakeBagBuyRequest() { return _bagPanel.TakeBuyRequest(); }
        public bool TakeBagSortRequest() { return _bagPanel.TakeSortRequest(); }
        public bool TakeBagLockRequest() { return _bagPanel.TakeLockRequest(); }
        public int TakeBagVipRequest() { return _bagPanel.TakeVipRequest(); }
        public int TakeBagDeposit() { return _bagPanel.TakeDeposit(); }
        public bool TakeBagSplitRequest(out int slot, out int amount) { return _bagPanel.TakeSplitRequest(out slot, out amount); }

        /// <summary>Two bag slots the player dragged one onto the other, once.</summary>
        public bool TakeBagSwapRequest(out int fromSlot, out int toSlot)
        {
            fromSlot = _swapFrom;
            toSlot = _swapTo;
            _swapFrom = -1;
            _swapTo = -1;
            return fromSlot >= 0 && toSlot >= 0;
        }

        public void CloseMenus()
        {
            _character.CloseMenu();
            _bagPanel.CloseMenu();
        }

        /// <summary>Centred the first time it opens; after that it stays where it was dragged.</summary>
        public void PlaceOnce()
        {
            _window.PlaceCentredOnce();
        }

        public void RenderPortrait(EntityView self) { _character.RenderPortrait(self, _window.Visible); }

        public void Tick()
        {
            // The close box is only noted while drawing; closing here keeps the halves' state
            // whole through an IMGUI pass.
            if (!_closeRequested) return;
            _closeRequested = false;
            Visible = false;
        }

        public void Close() { Visible = false; }

        public bool ContainsMouse(Vector2 mouse) { return _window.ContainsMouse(mouse); }

        public void BringToFront() { _window.BringToFront(); }

        public void Draw()
        {
            if (!_window.Visible) return;
            _window.ClampToScreen();
            string title = string.IsNullOrEmpty(GuildName) ? _name : _name + "  <" + GuildName + ">";
            _window.Draw(title, DrawBody);
        }

        public void Dispose() { _character.Dispose(); }

        private void DrawBody(int id)
        {
            float height = _window.Height;
            Rect left = new Rect(0f, 0f, CharacterPanel.Width, height);
            Rect right = new Rect(CharacterPanel.Width, 0f, BagPanel.Width, height);

            // Before the halves, so a press is seen before the slot's button takes it.
            TrackDrag(right);

            _character.RoleName = _className;
            _character.Draw(left, _worn, _name, _factionName, _level, _maxHp, _maxMp, _requestDetail, _unequip, _showOffWorn,
                ItemInfoPopup.Shift(left.position, _window.Origin));
            if (_character.DetailRequested)
            {
                _character.DetailRequested = false;
                _showDetail = !_showDetail;
                _bagPanel.CloseMenu();
            }

            if (_showDetail)
                _detail.Draw(right, _stats, _hasStats, _name, _className, _factionName, _sex, _level);
            else
                _bagPanel.Draw(right, _bag, _equip, _drop, _requestDetail, _showOffBag, ItemInfoPopup.Shift(right.position, _window.Origin));

            CharacterPanel.DrawSeam(height);
            DrawGhost();

            if (PanelStack.CloseButton(new Rect(0f, 0f, Width, height))) _closeRequested = true;
            UiWindow.DragBar();
        }

        private bool Dragging { get { return _bagPanel.DragSlot >= 0 || _character.DragSlot >= 0; } }

        private int BagSlotAt(Vector2 mouse, Rect bagArea, bool needItem)
        {
            return _showDetail ? -1 : _bagPanel.SlotAtInPanel(mouse - bagArea.position, needItem);
        }

        // A press on an item, then a move past the threshold, starts a drag; the release drops it.
        private void TrackDrag(Rect bagArea)
        {
            Event current = Event.current;
            Vector2 mouse = current.mousePosition;
            switch (current.type)
            {
                case EventType.MouseDown:
                    _pressWorn = current.button == 0 ? _character.SlotAt(mouse, true) : -1;
                    _pressBag = current.button == 0 && _pressWorn < 0 ? BagSlotAt(mouse, bagArea, true) : -1;
                    _pressAt = mouse;
                    break;

                case EventType.MouseDrag:
                    if (!Dragging)
                    {
                        if (_pressBag < 0 && _pressWorn < 0) break;
                        if ((mouse - _pressAt).sqrMagnitude < DragThreshold * DragThreshold) break;
                        _bagPanel.DragSlot = _pressBag;
                        _character.DragSlot = _pressWorn;
                        CloseMenus();
                        // The bag grid would otherwise scroll under the item.
                        TouchScroll.Cancel();
                    }
                    _character.DropSlot = _character.SlotAt(mouse);
                    _bagPanel.DropSlot = BagSlotAt(mouse, bagArea, false);
                    current.Use();
                    break;

                case EventType.MouseUp:
                    if (Dragging) Drop(mouse, bagArea);
                    _pressBag = -1;
                    _pressWorn = -1;
                    break;
            }
        }

        private void Drop(Vector2 mouse, Rect bagArea)
        {
            int from = _bagPanel.DragSlot;
            int worn = _character.DragSlot;
            EndDrag();
            if (from >= 0 && from < _bag.Length)
            {
                int bagTo = BagSlotAt(mouse, bagArea, false);
                int wornTo = _character.SlotAt(mouse);
                if (bagTo >= 0 && bagTo != from)
                {
                    _swapFrom = from;
                    _swapTo = bagTo;
                }
                else if (wornTo >= 0)
                {
                    // The server puts the item where it belongs; the slot only checks it fits.
                    if (_character.Accepts(wornTo, _bag[from])) { if (_equip != null) _equip(from); }
                    else if (_notice != null) _notice(ItemView.ShortName(_bag[from]) + Loc.T(" không mặc vào ô ") + _character.SlotName(wornTo) + ".");
                }
            }
            else if (worn >= 0 && !_showDetail && bagArea.Contains(mouse) && _unequip != null)
            {
                _unequip(worn);
            }
        }

        private void EndDrag()
        {
            _bagPanel.DragSlot = _bagPanel.DropSlot = -1;
            _character.DragSlot = _character.DropSlot = -1;
        }

        // The dragged item follows the pointer.
        private void DrawGhost()
        {
            if (!Dragging || Event.current.type != EventType.Repaint) return;
            SlotView item = _bagPanel.DragSlot >= 0
                ? (_bagPanel.DragSlot < _bag.Length ? _bag[_bagPanel.DragSlot] : default(SlotView))
                : (_character.DragSlot < _worn.Length ? _worn[_character.DragSlot] : default(SlotView));
            Vector2 mouse = Event.current.mousePosition;
            ItemView.DrawCell(new Rect(mouse.x - GhostSize * 0.5f, mouse.y - GhostSize * 0.5f, GhostSize, GhostSize), item, false, false, "", 0.8f);
        }
    }
}
