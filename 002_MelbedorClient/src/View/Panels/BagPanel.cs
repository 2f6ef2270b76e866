using System;
using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Items;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// The bag: a scrolled grid of slots under a title bar, with the gold and gem totals in the
    /// footer. Drawn directly by the shell. The actions on an item live either in a menu of the
    /// panel's own or on the item's tooltip, depending on the input in use.
    /// </summary>
    public sealed class BagPanel
    {
        // Six slots to a row, in a viewport that shows six rows at a glance; the rest scroll.
        private const float SlotSize = 46f;
        private const float SlotGap = 4f;
        private const int Columns = 6;
        private const int VisibleRows = 6;
        /// <summary>The panel's width; part of how the shell lays its windows out.</summary>
        public const float Width = 344f;
        private const float Inset = 8f;
        /// <summary>The room the grid's scrollbar takes at the right of the viewport.</summary>
        private const float ScrollbarRoom = 12f;
        private const float GridLeft = 10f;
        private const float SortWidth = 84f;
        private const float SortRight = 30f;
        /// <summary>The gap between a panel's left edge and its first control.</summary>
        private const float SideGap = 18f;
        private const float HeaderRow = 24f;
        private const float HeaderHeight = 66f;
        private const float FooterHeight = 52f;
        private bool _open;
        private bool _needsPreload;
        // The menu sizes itself from its rows, two buttons to a row.
        private const float MenuWidth = 332f;
        private const float MenuRowHeight = 29f;
        private const float MenuGap = 6f;
        private const float MenuTitle = 26f;
        private const int MenuColumns = 2;
        // The split control's row.
        private const float SplitRowHeight = 30f;
        // The scale the split control is drawn at inside the menu.
        private const float MenuInputScale = 1.5f;
        private bool _confirmDrop;
        private bool _confirmDismantle;
        private long _gold;
        private long _gems;
        // The height the panel was given at Draw.
        private float _height;
        private Action<int> _equip;
        private Action<int> _drop;
        private Action<int> _show;
        /// <summary>Asked to use the item at a slot.</summary>
        public Action<int> Use;
        /// <summary>Asked to dismantle the item at a slot: (slot, fragments). Offered only where
        /// the item can be dismantled.</summary>
        public Action<int, int> Dismantle;
        // The panel's offset on screen, so panel-local rects can be turned into screen ones.
        private UnityEngine.Vector2 _origin;
        private Action<byte, bool> _requestDetail;
        // The details asked for each slot; a late reply still lands here whenever it arrives.
        private readonly Dictionary<int, ItemDetailPacket> _details = new Dictionary<int, ItemDetailPacket>();
        private Melbedor.Client.View.World.SlotView[] _bag = new Melbedor.Client.View.World.SlotView[0];
        // One context menu, at most. Clicking the same item a second time puts it away.
        private int _menuSlot = -1;
        private int _shownSlot = -1;
        private readonly List<string> _menuLabels = new List<string>(5);
        private readonly List<int> _menuCodes = new List<int>(5);
        // The item the open menu was built from; the menu closes once that slot holds something else.
        private Melbedor.Client.View.World.SlotView _menuItem;
        private bool _menuCheck;
        // Codes, not indices, so the action list can grow a row without renumbering anything.
        private const int ActEquip = 0, ActShow = 1, ActUse = 2, ActSplit = 3, ActDropAsk = 4, ActDrop = 5, ActClose = 6;
        private const int ActDismantleAsk = 7, ActDismantle = 8;
        // The split control keeps its own state.
        private int _splitSlot = -1;
        private int _splitCount;
        private string _splitText = "";
        // What the panel was asked to split since CharacterSheet last looked.
        private int _splitWantedSlot = -1;
        private int _splitWantedCount;
        // Scrolled position of the grid only — the title bar and footer stay put.
        private UnityEngine.Vector2 _scroll;
        // A wish, not a request: the shell hands us no callback, so the flag waits here until
        // CharacterSheet next reads the panel.
        private bool _sortWanted;
        // Decides which items carry the sell mark; none when unset.
        public Func<Melbedor.Client.View.World.SlotView, bool> AutoSellMark;
        // VIP shortcuts: the storehouse (VIP2), the shop (VIP4) and forging (VIP4, VIP5).
        private const float VipButtonWidth = 46f;
        public int VipLevel;
        private int _vipWanted;
        public bool DepositMode;
        private int _depositWanted = -1;
        // A wish, like sorting: _lockWanted waits here until CharacterSheet reads TakeLockRequest.
        private const float LockButtonWidth = 54f;
        private bool _lockWanted;
        public string LockLabel;
        private int _buyWanted = -1;
        /// <summary>The slot being dragged, or -1.</summary>
        public int DragSlot = -1;
        /// <summary>The slot a drag would drop on, or -1.</summary>
        public int DropSlot = -1;
        private static UnityEngine.GUIStyle _lockedStyle;
        private static UnityEngine.GUIStyle _footerRight;
        private static UnityEngine.GUIStyle _countStyle;

        // The fragments dismantling the item at a slot would give back, or -1 when it can't be done.
        private int DismantleYield(int index)
        {
            if (index < 0 || index >= _bag.Length) return -1;
            Melbedor.Client.View.World.SlotView slot = _bag[index];
            if (slot.IsEmpty) return -1;
            // Both catalogs are needed even for goods, since the chest yield reads them too.
            if (!ItemCatalog.IsLoaded || !WeaponCatalog.IsLoaded) return -1;
            if (!slot.IsEquipment)
            {
                if (!GoodsCatalog.IsLoaded
                    || !GoodsCatalog.Current.TryGetById(slot.Id, out GoodsDefinition ordinary)) return -1;
                int fragments = LegendaryDismantle.ChestFragments(ordinary, GoodsCatalog.Current, WeaponCatalog.Current, ItemCatalog.Current);
                // Zero or fewer fragments reads as not dismantlable, so callers only ever test for
                // a positive yield.
                return fragments > 0 ? fragments : -1;
            }
            int equipmentFragments;
            if (LegendaryDismantle.Check(slot.Kind, slot.Id, WeaponCatalog.Current, ItemCatalog.Current, out equipmentFragments) != DismantleCheck.Possible) return -1;
            // Enhancement counts as 0 until this slot's detail has arrived and been found, so the
            // yield can rise once it lands.
            int enhance = _details.TryGetValue(index, out ItemDetailPacket detail) && detail.Found ? detail.EnhancePermille : 0;
            return LegendaryDismantle.FragmentsFor(equipmentFragments, enhance);
        }

        private static bool Usable(Melbedor.Client.View.World.SlotView slot)
        {
            // Equipment is equipped, never used, and an empty quantity has nothing to use.
            if (slot.IsEquipment || slot.Quantity == 0) return false;
            return GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGetById(slot.Id, out GoodsDefinition goods)
                && goods.Use != null;
        }

        /// <summary>
        /// Uses an item by keyboard — the same act as the menu's use choice.
        /// </summary>
        public bool UseSlot(int index)
        {
            // Without a Use handler nothing is called and the key reports false.
            if (index < 0 || index >= _bag.Length || !Usable(_bag[index]) || Use == null) return false;
            Use(index);
            return true;
        }

        private UnityEngine.Rect SlotScreenRect(int index)
        {
            // The panel's local slot rect converted to screen space, the frame the tooltip lives in.
            return ItemInfoPopup.Shift(SlotRectInPanel(index), _origin);
        }

        /// <summary>
        /// 66 + 6 * 50 + 52 = 418, the height that shows six rows with no slack.
        /// </summary>
        public float NaturalHeight { get { return HeaderHeight + VisibleRows * (SlotSize + SlotGap) + FooterHeight; } }

        public void Opened()
        {
            _open = true;
            _needsPreload = true;
        }
        public void Closed()
        {
            _open = false;
            // Pending confirmations are cleared so a reopened panel never comes back
            // half-confirmed.
            _confirmDrop = _confirmDismantle = false;
        }

        /// <summary>The gold total changed; the footer follows.</summary>
        public void ApplyGold(long gold) => _gold = gold;

        public void ApplyGems(long gems) => _gems = gems;

        /// <summary>
        /// A bag slot's detail arrived. Details of equipped items are not the bag's and are ignored.
        /// </summary>
        public void ApplyDetail(ItemDetailPacket packet)
        {
            // An equipped item's detail would otherwise be stored under its slot number among the
            // bag's entries.
            if (packet.Equipped) return;
            _details[packet.Slot] = packet;
        }

        /// <summary>The detail a bag slot has, for readers outside the panel.</summary>
        public bool TryGetDetail(int slot, out ItemDetailPacket detail) { return _details.TryGetValue(slot, out detail); }

        /// <summary>
        /// Drops the slots' details and asks for them again while the panel is open. The open
        /// menu's own detail is kept, and the menu checks its item again on the next frame.
        /// </summary>
        public void InvalidateDetail()
        {
            // The menu's detail survives the clear so its tooltip keeps its content while fresh
            // details are asked for. The menu's item is captured again and checked against the bag
            // on the next DrawBody.
            var menuDetail = default(ItemDetailPacket);
            bool keepMenu = _menuSlot >= 0 && _details.TryGetValue(_menuSlot, out menuDetail);
            _details.Clear();
            if (keepMenu) _details[_menuSlot] = menuDetail;
            if (_menuSlot >= 0 && _menuSlot < _bag.Length)
            {
                _menuItem = _bag[_menuSlot];
                _menuCheck = true;
            }
            if (_open) _needsPreload = true;
        }

        private static bool SameItem(Melbedor.Client.View.World.SlotView a, Melbedor.Client.View.World.SlotView b)
        {
            // Quantity is not compared, so a stack that only grows or shrinks keeps its menu open.
            return a.Kind == b.Kind && a.Id == b.Id && a.Gems == b.Gems;
        }

        /// <summary>
        /// A bag snapshot that lands between draws.
        /// </summary>
        public void Observe(Melbedor.Client.View.World.SlotView[] bag) { _bag = bag; }

        public void Draw(UnityEngine.Rect area, Melbedor.Client.View.World.SlotView[] bag, Action<int> equip, Action<int> drop, Action<byte, bool> requestDetail,
            Action<int> show, UnityEngine.Vector2 origin)
        {
            // Callbacks and the bag are refreshed every Draw, so actions and requests act on the
            // latest snapshot. Observe replaces only the bag.
            _bag = bag;
            _equip = equip;
            _drop = drop;
            _show = show;
            _requestDetail = requestDetail;
            // The height drives the footer's place, the menu's clamp and the viewport's size.
            _height = area.height;
            _origin = origin;
            // Inside the group, coordinates are panel-local; _origin turns them back into screen
            // space for the tooltip.
            UnityEngine.GUI.BeginGroup(area);
            DrawBody();
            UnityEngine.GUI.EndGroup();
        }

        private void DrawBody()
        {
            // Every occupied slot's detail is asked for once after the panel opens.
            if (_needsPreload && _requestDetail != null)
            {
                // The flag is cleared before the loop, so each opening or invalidation asks once.
                // With no callback yet, the flag waits for the first Draw that brings one.
                _needsPreload = false;
                for (int i = 0; i < _bag.Length; i++)
                {
                    if (!_bag[i].IsEmpty) _requestDetail((byte)i, false);
                }
            }
            // The menu rides the slot it was opened on, but only while its item still sits there.
            if (_menuCheck)
            {
                _menuCheck = false;
                if (_menuSlot >= 0)
                {
                    if (_menuSlot >= _bag.Length || !SameItem(_bag[_menuSlot], _menuItem))
                    {
                        // The old item's detail is dropped with the menu so it never shows on
                        // whatever now sits in the slot.
                        _details.Remove(_menuSlot);
                        CloseMenu();
                    }
                }
            }
            // This also closes the menu without a pending check, once its slot is past a shorter
            // bag or has emptied.
            if (_menuSlot >= _bag.Length || (_menuSlot >= 0 && _bag[_menuSlot].IsEmpty)) CloseMenu();
            bool pinned = PinnedButtons;
            // The split control belongs to the menu's slot only; any change of menu slot drops it.
            if (_splitSlot != _menuSlot) _splitSlot = -1;
            // Pinned, the actions ride the item's tooltip, so there is no menu rect to measure.
            UnityEngine.Rect menu = pinned ? UnityEngine.Rect.zero : MenuRect();
            bool menuOpen = _menuSlot >= 0;
            // This is tested once, before anything draws, so every control and the click-away test
            // at the end see the same value this frame.
            bool infoOver = ItemInfoPopup.Under(ItemInfoPopup.Shift(UnityEngine.Event.current.mousePosition, _origin));
            int hovered = -1;
            GuiShield.Draw(infoOver, () =>
            {
            // The title gives way to the VIP buttons.
            if (VipLevel < 2)
                UnityEngine.GUI.Label(new UnityEngine.Rect(SideGap, HeaderRow, 212, HeaderRow),
                    Melbedor.Shared.Localization.Loc.T("Túi đồ"), CharacterPanel.HeaderStyle());
            float leftButton = SideGap;
            // VIP requests are 1 storehouse, 2 shop and 3 forge; TakeVipRequest hands back 0 when
            // none was asked.
            if (VipLevel >= 2)
            {
                if (UiButton.Plain(new UnityEngine.Rect(leftButton, HeaderRow, VipButtonWidth, HeaderRow),
                    Melbedor.Shared.Localization.Loc.T("Kho"))) { _vipWanted = 1; CloseMenu(); }
                // Each VIP button moves the next one 50 to the right.
                leftButton += VipButtonWidth + 4f;
            }
            if (VipLevel >= 4)
            {
                if (UiButton.Plain(new UnityEngine.Rect(leftButton, HeaderRow, VipButtonWidth, HeaderRow),
                    Melbedor.Shared.Localization.Loc.T("Tiệm"))) { _vipWanted = 2; CloseMenu(); }
                leftButton += VipButtonWidth + 4f;
                string forgeLabel = VipLevel >= 5 ? Melbedor.Shared.Localization.Loc.T("Rèn") : Melbedor.Shared.Localization.Loc.T("Sửa");
                if (UiButton.Plain(new UnityEngine.Rect(leftButton, HeaderRow, VipButtonWidth, HeaderRow), forgeLabel))
                { _vipWanted = 3; CloseMenu(); }
            }
            // The lock button sits at a fixed x of 172 and appears only with a non-empty label.
            if (!string.IsNullOrEmpty(LockLabel)
                && UiButton.Plain(new UnityEngine.Rect(172f, HeaderRow, LockButtonWidth, HeaderRow), LockLabel))
            { _lockWanted = true; CloseMenu(); }
            // Asks the server to pack the occupied slots together.
            if (UiButton.Plain(new UnityEngine.Rect(Width - SortWidth - SortRight, HeaderRow, SortWidth, HeaderRow), Melbedor.Shared.Localization.Loc.T("Sắp xếp")))
            {
                _sortWanted = true;
                CloseMenu();
            }
            hovered = DrawSlots(menu);
            DrawFooter();
            // The menu paints last, over everything else in the panel.
            if (menuOpen && !pinned) DrawMenu(menu);
            });
            // With hover preview, the hovered slot is shown; otherwise the menu's slot is.
            int show = ItemInfoPopup.HoverPreview ? hovered : _menuSlot;
            // While the pointer is over the tooltip, the slot shown last frame stays shown, so the
            // tooltip doesn't vanish as the pointer leaves the cell to reach it.
            if (infoOver && _shownSlot >= 0) show = _shownSlot;
            // Nothing is shown while a slot is being dragged.
            bool shown = DragSlot < 0 && show >= 0 && show < _bag.Length && !_bag[show].IsEmpty;
            if (shown)
            {
                ItemDetailPacket owned;
                bool hasDetail = _details.TryGetValue(show, out owned);
                if (pinned && show == _menuSlot)
                {
                    ShowPinned(show, hasDetail, owned);
                }
                else
                {
                    Melbedor.Client.View.World.SlotView info = _bag[show];
                    // Without hover preview the tooltip sits over the open menu's rect.
                    bool clamp = !pinned && !ItemInfoPopup.HoverPreview;
                    ItemInfoPopup.Show(clamp
                        ? ItemInfoPopup.Shift(menu, _origin) : SlotScreenRect(show), info, hasDetail, owned, false, true, null, clamp);
                }
            }
            // The shown slot is remembered for the next frame's pointer-over-tooltip test.
            _shownSlot = shown ? show : -1;
            // A click that lands outside closes the menu the way any click-away does.
            if (menuOpen && !infoOver && GuiShield.EatOutside(new UnityEngine.Rect(0, 0, Width, _height)))
                CloseMenu();
        }

        public bool MenuOpen { get { return _menuSlot >= 0; } }
        /// <summary>
        /// Closes the item menu and drops its confirmations and split control.
        /// </summary>
        public void CloseMenu() { if (_splitSlot >= 0) UnityEngine.GUIUtility.keyboardControl = 0; _menuSlot = -1; _confirmDrop = _confirmDismantle = false; _splitSlot = -1; }
        /// <summary>
        /// Whether the slot actions ride the item's tooltip rather than the panel's own menu:
        /// everywhere but touch input.
        /// </summary>
        private static bool PinnedButtons { get { return !Melbedor.Client.View.Framework.TouchInput.Wanted; } }
        /// <summary>
        /// The slot's detail carrying the same actions as the menu, or the split control while a
        /// split is open. Actions route through <see cref="OnPinnedAction"/>.
        /// </summary>
        private void ShowPinned(int index, bool has, ItemDetailPacket detail)
        {
            Melbedor.Client.View.World.SlotView slot = _bag[index];
            // The count is clamped again because the stack may have shrunk since the split began.
            // Button 0 commits the split and any other cancels it.
            if (_splitSlot == index && CanSplit(slot)) { ClampSplit(slot.Quantity); ItemInfoPopup.ShowPinned(SlotScreenRect(index), index, slot, has, detail,
                new[] { Melbedor.Shared.Localization.Loc.T("Tách ") + _splitCount, Melbedor.Shared.Localization.Loc.T("Huỷ") }, b => { if (b == 0) RequestSplit(index); else EndSplit(); }, -1, -1, rt => SplitControl(rt, index), false, true, null); return; }
            List<string> labels = new List<string>(5);
            List<int> codes = new List<int>(5);
            int mark = BuildActions(slot, labels, codes);
            // A button index outside the built list acts as close.
            ItemInfoPopup.ShowPinned(SlotScreenRect(index), index, slot, has, detail, labels.ToArray(),
                b => OnPinnedAction(index, b >= 0 && b < codes.Count ? codes[b] : ActClose), mark, -1, null, false, true, null);
        }

        /// <summary>
        /// The per-slot actions, shared by the menu and the tooltip. Returns the row of the
        /// pending confirmation, or -1.
        /// </summary>
        private int BuildActions(Melbedor.Client.View.World.SlotView slot, List<string> labels, List<int> codes)
        {
            int mark = -1;
            if (slot.IsEquipment)
            {
                labels.Add(Melbedor.Shared.Localization.Loc.T("Trang bị"));
                codes.Add(ActEquip);
                labels.Add(Melbedor.Shared.Localization.Loc.T("Khoe"));
                codes.Add(ActShow);
            }
            else if (Usable(slot))
            {
                labels.Add(Melbedor.Shared.Localization.Loc.T("Dùng"));
                codes.Add(ActUse);
            }
            if (CanSplit(slot))
            {
                labels.Add(Melbedor.Shared.Localization.Loc.T("Tách…"));
                codes.Add(ActSplit);
            }
            // The yield is always worked out for the menu's slot: the menu and the pinned tooltip
            // are the only callers, and the tooltip only carries actions when the slot it shows is
            // the menu's slot.
            int yield0 = Dismantle != null ? DismantleYield(_menuSlot) : -1;
            if (yield0 > 0)
            {
                // The confirmation row carries the yield: a yield of 12 gives the label plus "12".
                // Its row index becomes the mark.
                if (_confirmDismantle) { mark = labels.Count; labels.Add(Melbedor.Shared.Localization.Loc.T("PHÂN GIẢI +") + yield0); codes.Add(ActDismantle); }
                else { labels.Add(Melbedor.Shared.Localization.Loc.T("Phân giải…")); codes.Add(ActDismantleAsk); }
            }
            // Drop is always offered, and close is always the last row.
            if (_confirmDrop) { mark = labels.Count; labels.Add(Melbedor.Shared.Localization.Loc.T("BỎ HẲN")); codes.Add(ActDrop); }
            else { labels.Add(Melbedor.Shared.Localization.Loc.T("Bỏ…")); codes.Add(ActDropAsk); }
            labels.Add(Melbedor.Shared.Localization.Loc.T("Đóng"));
            codes.Add(ActClose);
            return mark;
        }

        /// <summary>One action, whichever of the menu or the tooltip carried it.</summary>
        private void OnPinnedAction(int index, int action)
        {
            // The bag may have changed between building the actions and the click; a slot that is
            // gone or empty only closes the menu.
            if (index < 0 || index >= _bag.Length || _bag[index].IsEmpty) { CloseMenu(); return; }
            switch (action)
            {
                case ActEquip:    CloseMenu(); if (_equip != null) _equip(index); break;
                case ActShow:     CloseMenu(); if (_show != null) _show(index); break;
                case ActUse:      CloseMenu(); if (Use != null) Use(index); break;
                case ActSplit:    BeginSplit(index); break;
                // The two confirmations exclude each other, so BuildActions marks at most one row.
                case ActDropAsk:  _confirmDrop = true; _confirmDismantle = false; break;
                case ActDrop:     CloseMenu(); if (_drop != null) _drop(index); break;
                case ActDismantleAsk: _confirmDismantle = true; _confirmDrop = false; break;
                case ActDismantle:
                    // The yield is recomputed at commit rather than taken from the label, and
                    // nothing is sent unless it is still positive.
                    int yield0 = DismantleYield(index);
                    CloseMenu();
                    if (Dismantle != null && yield0 > 0) Dismantle(index, yield0);
                    break;
                default: CloseMenu(); break;
            }
        }

        /// <summary>
        /// Can the item be split into two stacks: a stack of more than one, never equipment.
        /// </summary>
        private static bool CanSplit(Melbedor.Client.View.World.SlotView slot)
        {
            return !slot.IsEmpty && !slot.IsEquipment && slot.Quantity > 1;
        }

        // Opens the split control, starting at half the stack.
        private void BeginSplit(int index)
        {
            _splitSlot = index;
            // Half the stack, rounded down, with a floor of 1: 7 starts at 3, 2 and 3 start at 1.
            _splitCount = UnityEngine.Mathf.Max(1, _bag[index].Quantity / 2);
            _splitText = _splitCount.ToString();
            _confirmDrop = _confirmDismantle = false;
        }

        private void EndSplit()
        {
            _splitSlot = -1;
            // Drop the count field's focus, so the next opening starts clean.
            UnityEngine.GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// Holds the split count inside 1..quantity-1.
        /// </summary>
        private void ClampSplit(int quantity)
        {
            // The Max keeps the upper bound at 1 or more, so a stack of 1 still clamps to 1
            // instead of an empty range. A stack of 10 allows 1..9.
            _splitCount = UnityEngine.Mathf.Clamp(_splitCount, 1, UnityEngine.Mathf.Max(1, quantity - 1));
        }

        private void RequestSplit(int index)
        {
            if (index >= 0 && index < _bag.Length && CanSplit(_bag[index]))
            {
                // The count is clamped to the current quantity at commit, since the stack may have
                // changed while the control was open.
                ClampSplit(_bag[index].Quantity);
                _splitWantedSlot = index;
                _splitWantedCount = _splitCount;
            }
            // The menu closes whether or not a request was recorded.
            CloseMenu();
        }

        private void SplitControl(UnityEngine.Rect rect, int index)
        {
            if (index < 0 || index >= _bag.Length || !CanSplit(_bag[index])) return;
            // The cap is quantity - 1, so the original stack always keeps at least one.
            int ceil = _bag[index].Quantity - 1;
            // The label takes 27% of the row and the total 36%; the field gets the rest, less an 8
            // gap.
            float labelW = UnityEngine.Mathf.Round(rect.width * 0.27f), totalW = UnityEngine.Mathf.Round(rect.width * 0.36f);
            UiInput.Label(new UnityEngine.Rect(rect.x, rect.y, labelW, rect.height), Melbedor.Shared.Localization.Loc.T("Tách ra"));
            // The field takes up to four digits.
            _splitText = UiInput.Digits(new UnityEngine.Rect(rect.x + labelW, rect.y, rect.width - labelW - totalW - 8f, rect.height), _splitText, 4);
            _splitCount = UiInput.ClampNumber(ref _splitText, 1, ceil);
            UiInput.Label(new UnityEngine.Rect(rect.xMax - totalW, rect.y, totalW, rect.height), "/ " + ceil + Melbedor.Shared.Localization.Loc.T(" món"));
        }

        /// <summary>What the panel was asked to split since it was last checked, if anything.</summary>
        public bool TakeSplitRequest(out int slot, out int count)
        {
            slot = _splitWantedSlot;
            count = _splitWantedCount;
            _splitWantedSlot = -1;
            _splitWantedCount = 0;
            // A reset slot of -1 or a count of 0 means nothing was asked, so this returns true
            // once per request.
            return slot >= 0 && count > 0;
        }

        private UnityEngine.Rect MenuRect()
        {
            if (_menuSlot < 0 || _menuSlot >= _bag.Length) return UnityEngine.Rect.zero;
            // A menu showing the split control is its row plus the row of buttons under it.
            float wantTitle;
            // The split height is 26 + 30 + 6 + 29 + 6 = 97.
            if (_splitSlot == _menuSlot && CanSplit(_bag[_menuSlot])) { wantTitle = MenuTitle + SplitRowHeight + MenuGap + MenuRowHeight + MenuGap; }
            else { _menuLabels.Clear(); _menuCodes.Clear(); BuildActions(_bag[_menuSlot], _menuLabels, _menuCodes); int rows = (_menuLabels.Count + MenuColumns - 1) / MenuColumns; wantTitle = MenuTitle + rows * (MenuRowHeight + MenuGap); }
            UnityEngine.Rect slotRect = SlotRectInPanel(_menuSlot);
            const float edgePad = 6f;
            float wantX = UnityEngine.Mathf.Min(slotRect.x + 23, edgePad);
            // The menu's bottom stays 6 above the panel's bottom edge. The Max below keeps its top
            // from rising into the header, which wins when the panel is too short for both.
            float wantY = UnityEngine.Mathf.Min(slotRect.y + 23, _height - wantTitle - edgePad);
            return new UnityEngine.Rect(UnityEngine.Mathf.Max(edgePad, wantX), UnityEngine.Mathf.Max(HeaderHeight, wantY), MenuWidth, wantTitle);
        }

        private void DrawMenu(UnityEngine.Rect menu)
        {
            Melbedor.Client.View.World.SlotView slot = _bag[_menuSlot];
            int slotIndex = _menuSlot;
            UnityEngine.GUI.Box(menu, Melbedor.Client.View.World.ItemView.ShortName(slot), UiSkin.Get().box);
            float left = menu.x + 6;
            const float theRoom = ScrollbarRoom;
            float width = menu.width - theRoom;
            // The rows start just under the menu's title.
            float top = (menu.y + MenuTitle);
            const float lower = MenuGap;

            if (_splitSlot == slotIndex && CanSplit(slot))
            {
                // The split control replaces the action rows: its own row, then the two buttons
                // beneath it. The first commits _splitCount; the second puts the menu back.
                UnityEngine.GUISkin theRaise = UnityEngine.GUI.skin; UnityEngine.GUI.skin = UiSkin.Get();
                UiInput.Begin(MenuInputScale);
                try { SplitControl(new UnityEngine.Rect(left, top, width, SplitRowHeight), slotIndex); }
                finally { UiInput.End(); UnityEngine.GUI.skin = theRaise; }
                top += SplitRowHeight + MenuGap;
                float half = (width - lower) * 0.5f;
                // Because of the else-if, at most one of the two buttons acts on an event.
                if (UiButton.Large(new UnityEngine.Rect(left, top, half, MenuRowHeight), Melbedor.Shared.Localization.Loc.T("Tách ") + _splitCount))
                {
                    RequestSplit(slotIndex);
                }
                else if (UiButton.Large(new UnityEngine.Rect(left + half + lower, top, half, MenuRowHeight), Melbedor.Shared.Localization.Loc.T("Huỷ")))
                {
                    EndSplit();
                }
                return;
            }

            _menuLabels.Clear();
            _menuCodes.Clear();
            int mark = BuildActions(slot, _menuLabels, _menuCodes);
            int rows = _menuLabels.Count;
            // With the 332 menu, width is 320 and each cell is (320 - 6) / 2 = 157 wide.
            float cellWidth = ((width - lower) / MenuColumns);
            int chosen = -1;
            for (int i = 0; i < rows; i++)
            {
                UnityEngine.Rect cell = new UnityEngine.Rect(left + (i % MenuColumns) * (cellWidth + lower),
                    top + (i / MenuColumns) * (MenuRowHeight + MenuGap), cellWidth, MenuRowHeight);
                // With an odd count, the last button spans both columns.
                if (i == rows - 1 && rows % MenuColumns == 1) cell.width = width;
                UnityEngine.Color theColor = UnityEngine.GUI.color;
                // The pending confirmation row is tinted red. The colour is put back after every
                // cell so the tint never spreads.
                if (i == mark) UnityEngine.GUI.color = new UnityEngine.Color(0.95f, 0.45f, 0.4f);
                if (UiButton.Large(cell, _menuLabels[i])) chosen = i;
                UnityEngine.GUI.color = theColor;
            }
            // The action runs after the loop, so every button draws this event before the menu's
            // state changes.
            if (chosen >= 0) OnPinnedAction(slotIndex, _menuCodes[chosen]);
        }

        /// <summary>
        /// The grid, drawn inside its own scrolled region. Returns the slot under the pointer.
        /// </summary>
        private int DrawSlots(UnityEngine.Rect menu)
        {
            int hovered = -1;
            // The unlocked slots, then locked cells up to the grid's full size.
            int visibleSlots = 100;
            int rows = (visibleSlots + Columns - 1) / Columns;
            UnityEngine.Rect viewport = ScrollView;
            // The content is the viewport less the scrollbar room: 328 - 12 = 316 wide.
            UnityEngine.Rect content = new UnityEngine.Rect(0, 0, viewport.width - ScrollbarRoom, rows * (SlotSize + SlotGap));
            // The menu's rect is panel-local; the slots draw in the scrolled viewport's space.
            bool menuOpen = _menuSlot >= 0;
            // Moving the panel-local menu into the content's scrolled space lets overlap be tested
            // against slot rects directly.
            UnityEngine.Rect menuView = new UnityEngine.Rect(menu.x - viewport.x + _scroll.x, menu.y - viewport.y + _scroll.y,
                menu.width, menu.height);
            _scroll = Melbedor.Client.View.Framework.TouchScroll.Begin(viewport, _scroll, content);
            bool dragging = DragSlot >= 0;
            for (int i = 0; i < visibleSlots; i++)
            {
                UnityEngine.Rect rect = SlotRect(i);
                if (i >= _bag.Length)
                {
                    DrawLockedSlot(rect, i);
                    continue;
                }
                Melbedor.Client.View.World.SlotView slot = _bag[i];
                // A cell under the open menu is drawn but takes no clicks.
                if (menuOpen && rect.Overlaps(menuView)) { Melbedor.Client.View.World.ItemView.DrawCell(rect, slot, false, false, "", 1f); continue; }
                bool clicked = Melbedor.Client.View.World.ItemView.DrawCell(rect, slot, true, dragging && i == DropSlot,
                    "", dragging && i == DragSlot ? 0.35f : 1f);
                // The sell mark is tested only on Repaint, so AutoSellMark runs once a frame
                // rather than once per GUI event.
                if (!slot.IsEmpty && AutoSellMark != null && UnityEngine.Event.current.type == UnityEngine.EventType.Repaint
                    && AutoSellMark(slot)) DrawSellMark(rect);
                if (clicked && !slot.IsEmpty)
                {
                    // In deposit mode a click records the slot and closes the menu instead of
                    // opening one.
                    if (DepositMode) { _depositWanted = i; _menuSlot = -1; }
                    else
                    {
                        // A second click on the menu's slot closes it; a click on another slot
                        // moves the menu there. Confirmations reset either way.
                        _menuSlot = _menuSlot == i ? -1 : i;
                        _confirmDrop = _confirmDismantle = false;
                    }
                }
                // A dragged slot shows its ghost instead; no item, nothing to show.
                if (!dragging && ItemInfoPopup.HoverPreview && !slot.IsEmpty
                    && ItemInfoPopup.Hovering(SlotScreenRect(i), ItemInfoPopup.Shift(ItemInfoPopup.ToScreen(UnityEngine.Event.current.mousePosition, viewport, _scroll), _origin)))
                    hovered = i;
            }
            Melbedor.Client.View.Framework.TouchScroll.End(!menuOpen);
            return hovered;
        }

        private static void DrawSellMark(UnityEngine.Rect cell)
        {
            UnityEngine.Sprite sprite = ArtLibrary.Bundled("Ui/Common", "money");
            // The mark is 32% of the cell, rounded: a 46 cell gets 15.
            float size = (UnityEngine.Mathf.Round(cell.width * 0.32f));
            UnityEngine.Rect markRect = new UnityEngine.Rect(cell.xMax - size - 2, cell.y + 2, size, size);
            if (sprite != null)
            {
                UnityEngine.GUI.DrawTexture(markRect, sprite.texture, UnityEngine.ScaleMode.ScaleToFit);
                return;
            }
            // Without the sprite, a gold square stands in. The caller's alpha is kept, and the
            // colour is restored afterwards.
            UnityEngine.Color prior = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(1f, 0.82f, 0.3f, prior.a);
            UnityEngine.GUI.DrawTexture(markRect, UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.color = prior;
        }

        /// <summary>
        /// The slot clicked in deposit mode since CharacterSheet last looked. -1 = none.
        /// </summary>
        public int TakeDeposit() { int slot = _depositWanted; _depositWanted = -1; return slot; }

        /// <summary>
        /// 0 means no request, and reading clears it.
        /// </summary>
        public int TakeVipRequest() { int vip = _vipWanted; _vipWanted = 0; return vip; }

        /// <summary>Where slot <paramref name="index"/>'s cell is, in panel-local space (scroll applied).</summary>
        public UnityEngine.Rect SlotRectInPanel(int index)
        {
            UnityEngine.Rect viewport = ScrollView, cell = SlotRect(index);
            // Content coordinates plus the viewport's origin minus the scroll give panel-local
            // ones.
            return new UnityEngine.Rect(cell.x + viewport.x - _scroll.x, cell.y + viewport.y - _scroll.y, cell.width, cell.height);
        }

        /// <summary>The bag slot under a panel-local point, or -1.</summary>
        public int SlotAtInPanel(UnityEngine.Vector2 point, bool needItem)
        {
            // Points outside the viewport never hit, and the loop covers unlocked slots only.
            if (!ScrollView.Contains(point)) return -1;
            for (int i = 0; i < _bag.Length; i++)
                if (SlotRectInPanel(i).Contains(point) && (!needItem || !_bag[i].IsEmpty)) return i;
            return -1;
        }

        public bool TakeLockRequest() { bool wanted = _lockWanted; _lockWanted = false; return wanted; }

        /// <summary>Whether a sort was asked since CharacterSheet last looked — true once.</summary>
        public bool TakeSortRequest() { bool wanted = _sortWanted; _sortWanted = false; return wanted; }

        /// <summary>Whether a slot purchase was asked since CharacterSheet last looked — true once.</summary>
        public bool TakeBuyRequest()
        {
            // Only the fact of a purchase is handed over, once; the cell index is not returned.
            if (_buyWanted < 0) return false;
            _buyWanted = -1;
            return true;
        }

        /// <summary>
        /// A cell past the unlocked grid, with its gem price. The one right after the grid is the
        /// buy button.
        /// </summary>
        private void DrawLockedSlot(UnityEngine.Rect rect, int index)
        {
            // index + 1 is what is priced, so the cell at index 20 shows GemCost(21).
            int price = (BagRules.GemCost(index + 1));
            // Only the first locked cell can be bought; the rest are dimmer boxes at alpha 0.25
            // against 0.55.
            bool buyable = index == _bag.Length;  // exactly one past the grid
            UnityEngine.Color theColor = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(1f, 1f, 1f, buyable ? 0.55f : 0.25f);
            if (buyable)
            {
                if (UnityEngine.GUI.Button(rect, "🔒\n" + price + " ◈", LockedStyle()))
                    _buyWanted = index;
            }
            else
            {
                UnityEngine.GUI.Box(rect, "🔒\n" + price + " ◈", LockedStyle());
            }
            UnityEngine.GUI.color = theColor;
        }

        /// <summary>
        /// GUI.skin can only be read inside OnGUI, so the static styles are built lazily on first
        /// draw and then shared by every panel.
        /// </summary>
        private static UnityEngine.GUIStyle FooterRight() => _footerRight
            ?? (_footerRight = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label) { alignment = UnityEngine.TextAnchor.UpperRight });

        /// <summary>The locked cells' style: button text, centred.</summary>
        private static UnityEngine.GUIStyle LockedStyle() => _lockedStyle
            ?? (_lockedStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.button) { fontSize = 13, alignment = UnityEngine.TextAnchor.MiddleCenter });

        /// <summary>The gold total on the left, the gem total beside it, and the item count under them.</summary>
        private void DrawFooter()
        {
            // The footer text starts 6 below the footer's top. Gold spans 18..166 and gems
            // 166..314.
            float y = _height - FooterHeight + 6;
            float moneyW = 148;
            Melbedor.Client.View.Framework.UiMoney.Left(new UnityEngine.Rect(SideGap, y, moneyW, 20), true, Melbedor.Client.View.Framework.Money.Format(_gold), 18);
            Melbedor.Client.View.Framework.UiMoney.Right(new UnityEngine.Rect(SideGap + moneyW, y, moneyW, 20), false, Melbedor.Client.View.Framework.Money.Format(_gems), 18);
            // The carried count, right-edged.
            if (_countStyle == null)
            {
                // Built once from the header style, right-aligned and dimmed.
                _countStyle = new UnityEngine.GUIStyle(CharacterPanel.HeaderStyle()) { alignment = UnityEngine.TextAnchor.MiddleRight, wordWrap = false };
                _countStyle.normal.textColor = UiInk.Dim;
            }
            UnityEngine.GUI.Label(new UnityEngine.Rect(SideGap, y + 22, 296f, 20),
                Melbedor.Shared.Localization.Loc.T("Túi đang chứa ") + CountItems(_bag) + "/" + _bag.Length, _countStyle);
        }

        private UnityEngine.Rect ScrollView
        {
            get
            {
                // The viewport is at least six rows (300) tall and grows with any extra height: a
                // height of 418 leaves exactly 300. It is 344 - 16 = 328 wide.
                float grid = VisibleRows * (SlotSize + SlotGap);
                float available = _height - HeaderHeight - FooterHeight;
                return new UnityEngine.Rect(8, HeaderHeight, Width - 2 * Inset, UnityEngine.Mathf.Max(grid, available));
            }
        }

        private static UnityEngine.Rect SlotRect(int index)
        {
            int column = index % Columns;
            int row = index / Columns;
            // Each cell sits 50 apart with a left margin of 10, so index 11 (row 1, column 5) sits
            // at (260, 50).
            return new UnityEngine.Rect(GridLeft + column * (SlotSize + SlotGap), row * (SlotSize + SlotGap),
                SlotSize, SlotSize);
        }

        private void DrawInfo(int index)
        {
            ItemDetailPacket packet;
            bool has = _details.TryGetValue(index, out packet);
            ItemInfoPopup.Show(SlotScreenRect(index), _bag[index], has, packet, false, true, null, false);
        }

        private static int CountItems(Melbedor.Client.View.World.SlotView[] slots)
        {
            int n = 0;
            for (int i = 0; i < slots.Length; i++) if (!slots[i].IsEmpty) n++;
            return n;
        }

        /// <summary>The gems this bag carries.</summary>
        private static int CountGems(Melbedor.Client.View.World.SlotView[] slots)
        {
            if (!GoodsCatalog.IsLoaded) return 0;
            int n = 0;
            for (int i = 0; i < slots.Length; i++)
            {
                Melbedor.Client.View.World.SlotView slot = slots[i];
                if (slot.IsEmpty || slot.Kind != Melbedor.Shared.Protocol.ItemKind.Goods) continue;
                foreach (GoodsDefinition g in GoodsCatalog.Current.All())
                {
                    if (g.Id != slot.Id) continue;
                    if (g.Category.Key == "Ngoc") n += slot.Quantity;
                    break;
                }
            }
            return n;
        }
    }
}
