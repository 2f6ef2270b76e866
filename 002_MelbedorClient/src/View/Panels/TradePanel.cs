/*
 * Draws a two-sided trade table and turns the player's clicks into one-shot requests that the
 * owning window collects. Server snapshots arrive through Apply and replace the whole view. The
 * player's edits are staged as pending slots, quantities and gold, then handed out once by
 * TakeOffer. TakeOffer moves them into a sent copy that the table shows until the next snapshot or
 * a Rejected call clears it. Lock, confirm and cancel choices are queued the same way and read
 * once through TakeAction and TakeCancel. Draw runs inside a Unity GUI pass, laying out both
 * sides, the gold field, the scrolling bag and an optional stack-amount prompt, then shows at most
 * one item popup on top.
 */
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Social;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// A trade table in the mu.online mould: one frame, your items on the left, your partner's on the
    /// right, gold and items, a lock, then agree. The table does not close when you each lock — you
    /// can look it over while they do, change your side, and both confirm again. Only when both have
    /// confirmed the same deal does it run; nothing of the other party's is here until then.
    /// </summary>
    public sealed class TradePanel : IFramedPanel
    {
        private const float Width = 580f;
        private const float Pad = 12f;
        /// <summary>
        /// Each column is 272 wide: (580 − 3 × 12) / 2. Five cells of 51.2 with 4 between them also
        /// total 272, so the item grid fills a column exactly.
        /// </summary>
        private const float Column = (Width - Pad * 3f) / 2f;
        /// <summary>
        /// Five columns by the four rows DrawSide draws gives 20 cells, the same cap that
        /// ToggleSlot and Offer put on the number of offered slots.
        /// </summary>
        private const int GridColumns = 5;
        private const float Cell = 51.2f;
        private const float CellHeight = 40f;
        private const float BagCell = 52f;
        private const float BagHeight = 170f;
        private const float UntradeableAlpha = 0.35f;
        private const float AskWidth = 320f;
        private const float AskRow = 40f;
        private const float AskPad = 12f;

        /// <summary>
        /// Last server snapshot; flags, both sides' entries, the partner's name and both gold
        /// amounts are all read from it.
        /// </summary>
        private TradeStatePacket _state;
        /// <summary>
        /// Index of the opponent cell whose detail popup is held open by a tap; -1 when none is.
        /// </summary>
        private int _openTheirs = -1;
        /// <summary>
        /// Set while the body is drawn when some cell wants a popup, shown after the body so it
        /// sits on top, and reset every Draw.
        /// </summary>
        private bool _hasPopup;
        private Rect _popupRect;
        private SlotView _popupSlot;
        private ItemDetailPacket _popupDetail;
        private bool _popupInspect;
        private bool _popupHasDetail;
        private SlotView[] _bag = new SlotView[0];
        private string _goldText = "0";
        private Vector2 _bagScroll;
        /// <summary>
        /// Edits not yet taken by TakeOffer; null slots together with a pending gold of -1 mean
        /// nothing is waiting.
        /// </summary>
        private List<byte> _pendingSlots;
        private Dictionary<byte, ushort> _pendingQuantities;
        private long _pendingGold = -1L;
        /// <summary>
        /// Bag slot the amount prompt is asking about, or -1 when the prompt is closed; _askMax
        /// holds that stack's size from when the prompt opened.
        /// </summary>
        private int _askSlot = -1;
        private int _askMax;
        private string _askText = "";
        /// <summary>
        /// The offer TakeOffer last handed out, shown in place of the snapshot's own entries until
        /// the next Apply or Rejected; null and -1 mean nothing is in flight.
        /// </summary>
        private List<byte> _sentSlots;
        private Dictionary<byte, ushort> _sentQuantities;
        private long _sentGold = -1L;
        /// <summary>
        /// Set by Close so that snapshots still arriving are ignored; only ServerClosed clears it
        /// again.
        /// </summary>
        private bool _closedLocally;
        private TradeAction _pendingAction;
        private bool _cancelRequested;

        /// <summary>Whether the trade table is open.</summary>
        public bool Visible { get; private set; }

        /// <summary>The frame title.</summary>
        public string Name => Loc.T("giao dịch");

        /// <summary>
        /// Applies a fresh server snapshot. The state is read as a whole each time, but the gold
        /// field is only rewritten when the frame first opens or your gold changes, so what the
        /// player is in the middle of typing is not thrown away.
        /// </summary>
        public void Apply(TradeStatePacket state)
        {
            // After a local close the table stays shut even if the server keeps sending state.
            if (_closedLocally)
                return;
            bool firstOpen = !Visible;
            // Read before the snapshot is replaced so a change in your own gold can be detected
            // below.
            long oldMine = _state.MyGold;
            _state = state;
            Visible = true;
            // The new snapshot already reflects what the server accepted, so the in-flight copy is
            // dropped and the view falls back to the snapshot.
            _sentSlots = null;
            _sentQuantities = null;
            _sentGold = -1L;
            if (firstOpen || state.MyGold != oldMine)
                _goldText = Money.Format(state.MyGold);
        }

        /// <summary>
        /// The server refused part of the offer. Take back what we sent so the table shows what is
        /// actually there, and let the player pick again.
        /// </summary>
        public void Rejected()
        {
            if (!Visible)
                return;
            _sentSlots = null;
            _sentQuantities = null;
            _sentGold = -1L;
            // The typed gold is reset to the server's figure as well, discarding the refused
            // amount.
            _goldText = Money.Format(_state.MyGold);
        }

        /// <summary>The bag to put things in.</summary>
        public void Bind(SlotView[] bag) => _bag = bag ?? new SlotView[0];

        /// <summary>Hides the table. The window checks TakeCancel() to send the decline.</summary>
        public void Close()
        {
            // Only an open table queues a decline, so a second Close before ServerClosed queues
            // nothing more.
            if (Visible)
            {
                _cancelRequested = true;
                _closedLocally = true;
            }

            Visible = false;
        }

        /// <summary>
        /// The server has closed the table on its own. No decline should be sent back; there is
        /// nothing left open on either side.
        /// </summary>
        public void ServerClosed()
        {
            Visible = false;
            _openTheirs = -1;
            _pendingSlots = null;
            _pendingQuantities = null;
            _pendingGold = -1L;
            _pendingAction = TradeAction.None;
            _sentSlots = null;
            _sentQuantities = null;
            _sentGold = -1L;
            _askSlot = -1;
            // Clearing the flag keeps a decline queued earlier from going out after the server has
            // already shut the table; clearing _closedLocally lets the next Apply open it again.
            _cancelRequested = false;
            _closedLocally = false;
        }

        /// <summary>True once when the local player has cancelled.</summary>
        public bool TakeCancel()
        {
            // Reading clears the flag, so each queued decline is handed out once.
            bool cancelled = _cancelRequested;
            _cancelRequested = false;
            return cancelled;
        }

        /// <summary>The lock/confirm action this frame, if the player chose one; None otherwise.</summary>
        public TradeAction TakeAction()
        {
            TradeAction action = _pendingAction;
            _pendingAction = TradeAction.None;
            return action;
        }

        /// <summary>
        /// The proposed contents when the player has changed them, taken once: the items' bag slots,
        /// how many of each of those stacks go, and the gold. Returns false while nothing has been
        /// edited, which is the state to leave the server sync alone in.
        /// </summary>
        public bool TakeOffer(out List<byte> slots, out List<ushort> quantities, out long gold)
        {
            slots = null;
            quantities = null;
            gold = 0L;
            // Neither items nor gold were edited, so the out values stay empty and no offer is
            // sent.
            if (_pendingSlots == null && _pendingGold < 0L)
                return false;

            // Whichever of items or gold was not edited is filled from the current view, so every
            // offer carries the full table, not just the change.
            slots = _pendingSlots ?? CurrentSlots();
            // Edited slots bring their edited amounts; otherwise the amounts come from the sent
            // copy or, failing that, from the snapshot.
            Dictionary<byte, ushort> amounts = _pendingSlots != null ? _pendingQuantities : CurrentQuantities();
            gold = _pendingGold >= 0L ? _pendingGold : CurrentGold();
            quantities = new List<ushort>(slots.Count);
            // Builds quantities parallel to slots. For slots [3, 7] with amounts {3: 5}, the list
            // is [5, 0]; a slot with no amount goes out as 0, the same value Offer stores for a
            // whole stack.
            for (int i = 0; i < slots.Count; i++)
                quantities.Add(amounts != null && amounts.TryGetValue(slots[i], out ushort q) ? q : (ushort)0);
            // The handed-out offer becomes the sent state, so the bag ticks keep showing it until
            // the server answers.
            _sentSlots = new List<byte>(slots);
            _sentQuantities = amounts != null ? new Dictionary<byte, ushort>(amounts) : new Dictionary<byte, ushort>();
            _sentGold = gold;
            _pendingSlots = null;
            _pendingQuantities = null;
            _pendingGold = -1L;
            return true;
        }

        /// <summary>True once you have locked your side; offering anything else is then refused.</summary>
        private bool MyLocked => (_state.Flags & TradeFlags.MyLocked) != 0;

        /// <summary>True once you have agreed to this exact table.</summary>
        private bool MyConfirmed => (_state.Flags & TradeFlags.MyConfirmed) != 0;

        /// <summary>True once the other trader has locked their side.</summary>
        private bool TheirLocked => (_state.Flags & TradeFlags.TheirLocked) != 0;

        /// <summary>True once the other trader has confirmed.</summary>
        private bool TheirConfirmed => (_state.Flags & TradeFlags.TheirConfirmed) != 0;

        /// <summary>
        /// Slots the player currently sees as offered: the in-flight copy if there is one, else the
        /// snapshot's entries. Each call returns a fresh list, so callers may change it freely.
        /// </summary>
        private List<byte> CurrentSlots() => _sentSlots == null ? MySlots() : new List<byte>(_sentSlots);

        /// <summary>
        /// A sent gold of -1 means nothing is in flight, so the snapshot's gold is used.
        /// </summary>
        private long CurrentGold() => _sentGold < 0L ? _state.MyGold : _sentGold;

        private Dictionary<byte, ushort> CurrentQuantities()
        {
            // Copied so ToggleSlot and Offer can edit the result without touching the sent state.
            if (_sentQuantities != null)
                return new Dictionary<byte, ushort>(_sentQuantities);
            var amounts = new Dictionary<byte, ushort>();
            if (_state.Mine != null)
                for (int i = 0; i < _state.Mine.Count; i++)
                    amounts[_state.Mine[i].BagSlot] = _state.Mine[i].Quantity;
            return amounts;
        }

        private List<byte> MySlots()
        {
            var slots = new List<byte>();
            if (_state.Mine != null)
                for (int i = 0; i < _state.Mine.Count; i++)
                    slots.Add(_state.Mine[i].BagSlot);
            return slots;
        }

        /// <summary>Screen-space bounds, centred on the safe area.</summary>
        public Rect Bounds
        {
            get
            {
                Rect safe = HudLayout.Safe;
                // Fixed height; Max keeps the frame's top at the safe area's top when that area is
                // shorter than 516.
                float height = 516f;
                return new Rect(safe.x + (safe.width - Width) * 0.5f,
                                safe.y + Mathf.Max(0f, (safe.height - height) * 0.5f), Width, height);
            }
        }

        /// <summary>True when the pointer is over the frame.</summary>
        public bool ContainsMouse(Vector2 mouse) => Visible && Bounds.Contains(mouse);

        /// <summary>One panel at a time — there is nothing to layer.</summary>
        public void BringToFront()
        {
        }

        /// <summary>Draws the frame.</summary>
        public void Draw()
        {
            if (!Visible)
                return;

            EnsureStyles();
            Rect box = Bounds;
            UiFrame.Paint(box, Loc.T("Giao dịch với ") + _state.PartnerName, 18f);

            // The amount prompt must still belong to a slot that can be offered: if the table
            // locked, or the stack emptied, while it was open, drop it rather than offer from a zero.
            if (_askSlot >= 0)
            {
                // Drops the prompt if the table locked, the slot index is past the bag, or the
                // stack emptied while the prompt was open.
                if (MyLocked || _askSlot >= _bag.Length || _bag[_askSlot].IsEmpty)
                    _askSlot = -1;
            }

            bool askOpen = _askSlot >= 0;
            // The prompt state is fixed for the frame before the body draws, since the body may
            // change _askSlot.
            GuiShield.Draw(askOpen, () => DrawBody(box));
            // Drawn after its shield, on top of it.
            if (askOpen)
                DrawQuantityPrompt(box);

            // A popup requested by DrawSide or DrawBag during the body is shown last so nothing is
            // drawn over it.
            if (_hasPopup)
                ItemInfoPopup.Show(_popupRect, _popupSlot, _popupHasDetail, _popupDetail, _popupInspect);
            _hasPopup = false;

            // A touch carries no hover: the opponent panel's peek holds its item open, and a tap
            // anywhere else on the table lets it go.
            if (!ItemInfoPopup.HoverOpens && _openTheirs >= 0 && !ItemInfoPopup.Under(Event.current.mousePosition)
                && GuiShield.EatOutside(box))
                _openTheirs = -1;
        }

        private void DrawBody(Rect box)
        {
            float x = box.x + Pad;
            float y = box.y + Pad;
            if (UiFrame.Close(box))
                Close();
            // Space under the frame title for the side headers.
            y += 28f;

            float leftX = x;
            float rightX = x + Column + Pad;
            DrawSide(leftX, y, Loc.T("Bạn đưa"), _state.Mine, _state.MyGold, MyLocked, MyConfirmed, true);
            DrawSide(rightX, y, _state.PartnerName + Loc.T(" đưa"), _state.Theirs, _state.TheirGold,
                     TheirLocked, TheirConfirmed, false);
            // Moves below both item grids: 22 for the side title plus four rows of 44 gives 198.
            y += 22f + 4f * (CellHeight + 4f);

            // Gold; items come from the bag below, clicking a cell there to offer it.
            GUI.enabled = !MyLocked;
            GUI.Label(new Rect(leftX, y + 3f, 40f, 22f), Loc.T("Vàng"));
            float goldFieldWidth = BagHeight;
            _goldText = UiInput.Text(new Rect(leftX + 42f, y, goldFieldWidth, 24f), _goldText, 16);
            if (UiButton.Field(new Rect(leftX + Column - 56f, y, 56f, 24f), Loc.T("Đặt")))
            {
                // A negative result from ParseGold leaves the pending gold as it was, so
                // unparsable text sends nothing.
                long entered = TradeText.ParseGold(_goldText);
                if (entered >= 0L)
                    _pendingGold = entered;
            }
            GUI.enabled = true;

            GUI.Label(new Rect(rightX, y + 3f, Column, 22f), Loc.T("Vàng: ") + Money.Format(_state.TheirGold), _dim);
            y += 30f;

            GUI.Label(new Rect(x, y, Width - Pad * 2f, 20f),
                      MyLocked ? Loc.T("Túi của bạn (đã khoá — mở khoá để sửa)") : Loc.T("Túi của bạn — bấm để bỏ vào / lấy ra"), _dim);
            y += 22f;
            DrawBag(new Rect(x, y, Width - Pad * 2f, BagHeight));
            y += BagHeight + 8f;

            float third = 180f;
            if (UiButton.Draw(new Rect(x, y, third, 30f), MyLocked ? Loc.T("Mở khoá") : Loc.T("Khoá")))
                _pendingAction = MyLocked ? TradeAction.Unlock : TradeAction.Lock;
            // Confirm is usable only once both sides are locked and you have not yet confirmed; a
            // TradeAction is queued, and the flags change only when a snapshot arrives.
            GUI.enabled = MyLocked && TheirLocked && !MyConfirmed;
            if (UiButton.Draw(new Rect(x + third + 8f, y, third, 30f), MyConfirmed ? Loc.T("Đã đồng ý") : Loc.T("Đồng ý")))
                _pendingAction = TradeAction.Confirm;
            GUI.enabled = true;
            if (UiButton.Draw(new Rect(x + (third + 8f) * 2f, y, third, 30f), Loc.T("Huỷ")))
                Close();
        }

        private void DrawSide(float x, float y, string title, List<TradeEntry> entries, long gold, bool locked, bool confirmed, bool mine)
        {
            // Confirmed outranks locked for both the tag and the tint.
            string tag = confirmed ? Loc.T("  · ĐÃ ĐỒNG Ý") : locked ? Loc.T("  · ĐÃ KHOÁ") : "";
            Color saved = GUI.color;
            Color tint = confirmed ? ConfirmedTint : locked ? LockedTint : UiInk.Text;
            // Keeps the current alpha so fading applied to the whole GUI still holds.
            GUI.color = new Color(tint.r, tint.g, tint.b, saved.a);
            GUI.Label(new Rect(x, y, Column, 20f), title + tag, _side);
            GUI.color = saved;
            if (mine)
                GUI.Label(new Rect(x, y, Column, 20f), Loc.T("vàng ") + Money.Format(gold), _rightDim);
            y += 22f;
            // Draws all 20 cells; entries beyond 20 would not appear.
            for (int i = 0; i < 4 * GridColumns; i++)
            {
                int row = i / GridColumns;
                int col = i % GridColumns;
                var rect = new Rect(x + col * (Cell + 4f), y + row * (CellHeight + 4f), Cell, CellHeight);
                bool filled = entries != null && i < entries.Count;
                if (!filled)
                {
                    UiSkin.DrawSlot(rect);
                    continue;
                }
                SlotView slot = ToSlot(entries[i]);
                bool clicked = ItemView.DrawCell(rect, slot, true);
                // Clicking your own offered item takes it back out through ToggleSlot, but only
                // while unlocked.
                if (clicked && mine && !MyLocked)
                    ToggleSlot(entries[i].BagSlot);
                // Clicking an opponent item toggles its held popup; a click on the same cell
                // closes it.
                if (clicked && !mine)
                    _openTheirs = _openTheirs == i ? -1 : i;
                // With hover, any hovered cell shows its popup; an opponent cell held open by a
                // tap shows it too and is marked as an inspect view.
                if (ItemInfoPopup.HoverOpens && ItemInfoPopup.Hovering(rect, Event.current.mousePosition)
                    || (!mine && _openTheirs == i))
                    ShowPopup(rect, slot, entries[i], inspect: !mine);
            }
        }

        private void DrawBag(Rect area)
        {
            // Leaves 20 for the scrollbar. For a 556-wide area: (556 − 20) / 56 = 9.57, so 9
            // columns; Max keeps at least one.
            int columns = Mathf.Max(1, (int)((area.width - 20f) / (BagCell + 4f)));
            // Ceiling division: 40 bag slots over 9 columns gives (40 + 8) / 9 = 5 rows.
            int rows = (_bag.Length + columns - 1) / columns;
            var content = new Rect(0f, 0f, area.width - 20f, rows * (BagCell + 4f));
            _bagScroll = TouchScroll.Begin(area, _bagScroll, content);
            // Offered marks follow CurrentSlots, so an offer just sent is ticked before the server
            // confirms it.
            HashSet<byte> offered = new HashSet<byte>(CurrentSlots());
            Color saved = GUI.color;
            Vector2 mouse = Event.current.mousePosition;
            // Inside the scroll view the mouse is in content coordinates, so the visible window is
            // the area's size placed at the scroll offset.
            bool viewportHovered = new Rect(_bagScroll.x, _bagScroll.y, area.width, area.height).Contains(mouse);

            for (int i = 0; i < _bag.Length; i++)
            {
                int row = i / columns;
                int col = i % columns;
                var rect = new Rect(col * (BagCell + 4f), row * (BagCell + 4f), BagCell, BagCell);
                SlotView slot = _bag[i];
                if (slot.IsEmpty)
                {
                    UiSkin.DrawSlot(rect);
                    continue;
                }
                bool tradeable = TradeText.LooksTradeable(slot);
                bool isOffered = offered.Contains((byte)i);
                // Untradeable items are drawn faded and are not clickable, and nothing is
                // clickable while you are locked.
                if (ItemView.DrawCell(rect, slot, tradeable && !MyLocked, isOffered, "", tradeable ? 1f : UntradeableAlpha))
                    ToggleSlot((byte)i);
                if (isOffered)
                {
                    GUI.color = new Color(OfferedTint.r, OfferedTint.g, OfferedTint.b, saved.a);
                    GUI.Label(new Rect(rect.xMax - 20f, rect.y + 1f, 18f, 18f), "✔", _tick);
                    GUI.color = saved;
                }

                // Converts the cell from scroll-content space back to frame space so the popup
                // lands where the cell appears.
                Rect visible = new Rect(area.x + rect.x - _bagScroll.x, area.y + rect.y - _bagScroll.y,
                                        rect.width, rect.height);
                // The mouse is shifted the same way so the hover test and the popup rect share
                // coordinates; bag popups carry no server detail.
                if (viewportHovered && ItemInfoPopup.HoverOpens && ItemInfoPopup.Hovering(visible, mouse + area.position - _bagScroll))
                {
                    _hasPopup = true;
                    _popupHasDetail = false;
                    _popupInspect = false;
                    _popupSlot = slot;
                    _popupDetail = default;
                    _popupRect = visible;
                }
            }
            TouchScroll.End(claim: true);
        }

        private void ShowPopup(Rect rect, SlotView slot, TradeEntry entry, bool inspect)
        {
            _hasPopup = true;
            _popupHasDetail = true;
            _popupRect = rect;
            _popupSlot = slot;
            _popupInspect = inspect;
            // A zero maximum in the entry falls back to the item definition's durability.
            ushort max = entry.MaxDurability;
            if (max == 0)
                max = MaxDurabilityOf(slot);
            _popupDetail = new ItemDetailPacket
            {
                Found = true,
                Inspect = inspect,
                Kind = entry.Kind,
                ItemId = entry.ItemId,
                Durability = entry.Durability,
                MaxDurability = max,
                Holes = entry.Holes,
                BloodyPveKills = entry.BloodyPveKills,
                BloodyPvpKills = entry.BloodyPvpKills,
                EnhancePermille = entry.EnhancePermille,
                ChippedPermille = entry.ChippedPermille,
                SuccessPermille = entry.SuccessPermille,
                BloodyPveLevel = entry.BloodyPveLevel,
                BloodyPvpLevel = entry.BloodyPvpLevel,
                BloodyMaxLevel = entry.BloodyMaxLevel,
            };
        }

        private static ushort MaxDurabilityOf(SlotView slot)
        {
            // Weapons read the weapon table; every other kind is looked up in the armor table.
            // Values are clamped into ushort range, and 0 is returned when no definition exists.
            if (slot.Kind == ItemKind.Weapon)
            {
                WeaponDefinition weapon = ItemStatsText.Weapon(slot.Id);
                return weapon != null ? (ushort)Mathf.Clamp(weapon.Durability, 0, ushort.MaxValue) : (ushort)0;
            }
            ItemDefinition item = ItemStatsText.Armor(slot.Id);
            return item != null ? (ushort)Mathf.Clamp(item.Durability, 0, ushort.MaxValue) : (ushort)0;
        }

        private void ToggleSlot(byte slot)
        {
            List<byte> current = CurrentSlots();
            // Adding a goods stack of more than one opens the amount prompt instead of offering it
            // at once.
            if (!current.Contains(slot) && slot < _bag.Length
                && _bag[slot].Kind == ItemKind.Goods && _bag[slot].Quantity > 1)
            {
                // With 20 slots already offered, the prompt is not opened.
                if (current.Count >= 20)
                    return;
                _askSlot = slot;
                _askMax = _bag[slot].Quantity;
                _askText = _askMax.ToString();
                return;
            }
            // When TradeText.Toggle returns null, nothing is recorded.
            List<byte> next = TradeText.Toggle(current, slot);
            if (next == null)
                return;
            // The slot's amount is dropped whether it was added or removed, so a stack added here
            // goes out with quantity 0.
            var amounts = CurrentQuantities();
            amounts.Remove(slot);
            _pendingSlots = next;
            _pendingQuantities = amounts;
        }

        private void Offer(byte slot, int quantity)
        {
            List<byte> current = CurrentSlots();
            if (current.Contains(slot) || current.Count >= 20)
                return;
            current.Add(slot);
            var amounts = CurrentQuantities();
            // Choosing the whole stack stores 0: with _askMax 12, an entry of 12 becomes 0 and an
            // entry of 5 stays 5.
            amounts[slot] = quantity >= _askMax ? (ushort)0 : (ushort)quantity;
            _pendingSlots = current;
            _pendingQuantities = amounts;
        }

        private void DrawQuantityPrompt(Rect box)
        {
            SlotView slot = _bag[_askSlot];
            float height = 144f;
            var win = new Rect(box.center.x - 160f, box.center.y - height * 0.5f, AskWidth, height);
            GUI.Box(win, GUIContent.none);
            GUI.Box(win, GUIContent.none);
            float px = win.x + Pad;
            float py = win.y + Pad;
            float fieldWidth = win.width - Pad * 2f;
            GUI.Label(new Rect(px, py, fieldWidth, 24f), Loc.T("Đưa bao nhiêu? (có ") + _askMax + ")", _askTitle);
            py += 30f;

            // The minus and plus buttons step from the parsed value and stay within 1 to _askMax.
            int quantity = ParseAmount(_askText);
            if (UiButton.Draw(new Rect(px, py, 40f, 40f), "−"))
                _askText = Mathf.Clamp(quantity - 1, 1, _askMax).ToString();
            _askText = UiInput.Text(new Rect(px + 40f + 6f, py + (40f - UiInput.Height) * 0.5f, fieldWidth - 80f - 12f, UiInput.Height),
                                    _askText, 5);
            if (UiButton.Draw(new Rect(px + fieldWidth - 40f, py, 40f, 40f), "+"))
                _askText = Mathf.Clamp(quantity + 1, 1, _askMax).ToString();
            py += 50f;

            float third = (fieldWidth - 12f) / 3f;
            if (UiButton.Draw(new Rect(px, py, third, 40f), Loc.T("Tất cả")))
                _askText = _askMax.ToString();
            // Parsed again after the All button so Offer sees this frame's text; Offer is greyed
            // out while the amount is 0.
            quantity = ParseAmount(_askText);
            GUI.enabled = quantity >= 1;
            if (UiButton.Draw(new Rect(px + third + 6f, py, third, 40f), Loc.T("Đưa")))
            {
                // Closing the prompt after offering keeps it from offering the same slot twice.
                Offer((byte)_askSlot, Mathf.Clamp(quantity, 1, _askMax));
                _askSlot = -1;
            }
            GUI.enabled = true;
            if (UiButton.Draw(new Rect(px + (third + 6f) * 2f, py, third, 40f), Loc.T("Huỷ")))
                _askSlot = -1;
        }

        private int ParseAmount(string text)
        {
            int value = 0;
            if (string.IsNullOrEmpty(text))
                return 0;
            foreach (char ch in text)
            {
                // Non-digits are skipped ("1a2" reads as 12); the running value stops at 1,000,000
                // so long input cannot overflow, then it is clamped to the stack size.
                if (ch >= '0' && ch <= '9')
                    value = Mathf.Min(value * 10 + (ch - '0'), 1_000_000);
            }
            return Mathf.Clamp(value, 0, _askMax);
        }

        /// <summary>
        /// Builds a display slot from a trade entry; only kind, id, quantity and durability are
        /// carried over.
        /// </summary>
        private static SlotView ToSlot(TradeEntry entry) => new SlotView
        {
            Kind = entry.Kind,
            Id = entry.ItemId,
            Quantity = entry.Quantity,
            Durability = entry.Durability,
        };


        private static readonly Color LockedTint = UiInk.Gold;
        private static readonly Color ConfirmedTint = UiInk.Good;
        private static readonly Color OfferedTint = new Color(0.4f, 0.8f, 1f);

        private GUIStyle _title;
        private GUIStyle _dim;
        private GUIStyle _rightDim;
        private GUIStyle _tick;
        private GUIStyle _side;
        private GUIStyle _askTitle;

        private void EnsureStyles()
        {
            // Styles are built on the first Draw, inside a GUI pass, because GUI.skin can only be
            // read there; _title marks that they exist.
            if (_title != null)
                return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 16 };
            _side = new GUIStyle(GUI.skin.label);
            _side.normal.textColor = Color.white;
            _dim = new GUIStyle(GUI.skin.label) { fontSize = 13 };
            _dim.normal.textColor = UiInk.Dim;
            _rightDim = new GUIStyle(_dim) { alignment = TextAnchor.UpperRight };
            _askTitle = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
            _tick = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _tick.normal.textColor = Color.white;
            _tick.padding = new RectOffset(0, 0, 0, 0);
        }
    }
}
