using System;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Items;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using UnityEngine;
using Loc = Melbedor.Shared.Localization.Loc;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// The warehouse: the stored items and the bag side by side, the gem cost of the next
    /// slot, and tooltips through the same popup as the inventory. Every click names a slot
    /// index, kept until the client takes it.
    /// </summary>
    public sealed class StoragePanel : IAnchoredZoom, IFramedPanel, IPanel
    {
        const float Width = 620f;
        const float Pad = 12f;
        const float Column = 292f;
        const float ListHeight = 300f;
        const float Cell = 52f;
        const float CellGap = 4f;
        const float BarRoom = 12f;

        string _npcName = "";

        SlotView[] _stored = new SlotView[0];

        SlotView[] _bag = new SlotView[0];

        long _gems;
        ItemDetailLookup _lookup;

        // Each grid scrolls on its own.
        UnityEngine.Vector2 _storedScroll;
        UnityEngine.Vector2 _bagScroll;

        int _deposit = -1;

        int _withdraw = -1;

        bool _buySlot;

        bool _sort;
        /// <summary>Set by the first click on the buy button; the second one buys.</summary>
        bool _confirmBuy;

        // The one live popup — deferred past the grids so no slot paints over it.
        bool _hasPopup;
        UnityEngine.Rect _popupRect;
        SlotView _popupSlot;
        ItemDetailPacket _popupDetail;
        bool _popupHas;

        UnityEngine.GUIStyle _dim;

        public bool Visible { get; private set; }

        public string Name { get { return Loc.T("kho đồ"); } }

        /// <summary>
        /// If true the warehouse is a column docked beside the bag panel
        /// (at <see cref="DockBeside"/>), showing only the stored grid.
        /// </summary>
        public bool Docked;

        /// <summary>Where the docked column sits (the bag panel's rect); set every frame.</summary>
        public UnityEngine.Rect DockBeside;

        /// <summary>Docked column geometry: a small gap, this width, under the bag panel's top.</summary>
        public const float DockGap = 6f;

        public const float DockWidth = 316f;

        /// <summary>The zoom of the docked column: 1x, or scaled up.</summary>
        public float DockScale  = 1f;

        /// <summary>
        /// The zoomed rectangle, grown from the panel's top-left corner; only while docked.
        /// </summary>
        public bool TryZoom(out UnityEngine.Rect to, out float scale)
        {
            UnityEngine.Rect b = Bounds;
            // Zoom never shrinks the column: any scale below 1 is treated as 1.
            scale = UnityEngine.Mathf.Max(1f, DockScale);
            to = new UnityEngine.Rect(b.x, b.y, b.width * scale, b.height * scale);
            // The rectangle and scale are filled in even when not docked, but are meant to be used
            // only when this returns true.
            return Docked;
        }

        public void Apply(SlotView[] stored, string npcName)
        {
            // The stored slots are replaced on every call, and null becomes an empty grid.
            _stored = stored ?? new SlotView[0];
            if (!Visible)
            {
                // The name, scroll and pending confirmation reset only on the first Apply after
                // being hidden, that is, once per visit.
                _npcName = npcName ?? "";
                _storedScroll = UnityEngine.Vector2.zero;
                _confirmBuy = false;                          // a fresh visit re-reads the price
            }
            Visible = true;
        }

        public void Bind(SlotView[] bag, long gems, ItemDetailLookup lookup)
        {
            _bag = bag ?? new SlotView[0];
            _gems = gems;
            _lookup = lookup;
        }

        /// <summary>IPanel — any path that hides the panel drops unsent actions too.</summary>
        public void Close()
        {
            Visible = false;
            _deposit = -1;
            _withdraw = -1;
            _buySlot = false;
            _sort = false;
            _confirmBuy = false;
        }

        public bool TakeDeposit(out int bagSlot)
        {
            // A bag slot of -1 means nothing is pending. It is reset as it is read, so each click
            // is handed over once.
            bagSlot = _deposit;
            _deposit = -1;
            return bagSlot >= 0;
        }

        public bool TakeWithdraw(out int storageSlot)
        {
            storageSlot = _withdraw;
            _withdraw = -1;
            return storageSlot >= 0;
        }

        public bool TakeBuySlot()
        {
            bool taken = _buySlot;
            _buySlot = false;
            return taken;
        }

        public bool TakeSort()
        {
            bool taken = _sort;
            _sort = false;
            return taken;
        }

        /// <summary>
        /// The window as it currently sits: beside the bag panel while docked, otherwise
        /// centred in the safe area.
        /// </summary>
        public UnityEngine.Rect Bounds
        {
            get
            {
                UnityEngine.Rect safe = HudLayout.Safe;
                float h = 410f;
                // Docked, the column sits 6 to the right of the bag panel and shares its top. It
                // is 316 wide and 432 tall, leaving 22 more for the zoom frame.
                if (Docked) return new UnityEngine.Rect(DockBeside.xMax + DockGap, DockBeside.y, DockWidth, h + 22f);
                // Centred in the safe area. The vertical offset stops at 0, so a short safe area
                // pins the top rather than pushing it above.
                return new UnityEngine.Rect(safe.x + (safe.width - Width) * 0.5f,
                    safe.y + UnityEngine.Mathf.Max(0f, (safe.height - h) * 0.5f), Width, h);
            }
        }

        public bool ContainsMouse(UnityEngine.Vector2 mouse)
        {
            return Visible && Bounds.Contains(mouse);
        }

        public void BringToFront() { }

        public void Draw()
        {
            if (!Visible) return;
            EnsureStyles();
            UnityEngine.Rect box = Bounds;
            UiFrame.Paint(box, (_npcName.Length > 0 ? _npcName + Loc.T(" — Kho đồ") : Loc.T("Kho đồ")), 18f);
            // The popup is reset each frame and shown after the grids, so no cell paints over it.
            // When several cells match, the last hovered one wins.
            _hasPopup = false;
            DrawBody(box);
            if (_hasPopup)
                ItemInfoPopup.Show(_popupRect, _popupSlot, _popupHas, _popupDetail);
        }

        /// <summary>How many warehouse slots hold something.</summary>
        int Used()
        {
            int used = 0;
            for (int i = 0; i < _stored.Length; i++)
                if (!_stored[i].IsEmpty) used++;
            return used;
        }

        void DrawBody(UnityEngine.Rect box)
        {
            float x = box.x + Pad;
            float y = box.y + Pad;
            if (UiFrame.Close(box)) Close();
            y += 28f;

            // Docked, only the stored grid is drawn and it takes the left column. Otherwise the
            // bag is on the left and storage on the right.
            float storedX = Docked ? x : x + Column + Pad;
            float bagX = x;
            UnityEngine.GUI.Label(new UnityEngine.Rect(storedX, y, Column, 20f),
                Loc.T("Kho ") + Used() + " / " + _stored.Length + Loc.T(" ô — bấm để lấy về túi"), _dim);
            if (!Docked)
                UnityEngine.GUI.Label(new UnityEngine.Rect(bagX, y, Column, 20f), Loc.T("Túi của bạn — bấm để cất vào kho"), _dim);
            y += 22f;

            int clicked = DrawGrid(new UnityEngine.Rect(storedX, y, Column, ListHeight), _stored, ref _storedScroll, false);
            // A later click replaces a pending index that has not yet been taken.
            if (clicked >= 0) _withdraw = clicked;
            if (!Docked)
            {
                clicked = DrawGrid(new UnityEngine.Rect(bagX, y, Column, ListHeight), _bag, ref _bagScroll, true);
                if (clicked >= 0) _deposit = clicked;
            }
            y += ListHeight + 8f;

            if (UiButton.Draw(new UnityEngine.Rect(storedX, y, 96f, 26f), Loc.T("Sắp xếp"))) _sort = true;

            // The price is for the slot after the current count. A cost of 0 or less means no
            // further slot can be bought.
            int cost = StorageRules.GemCost(_stored.Length + 1);
            UnityEngine.Rect buy = new UnityEngine.Rect(storedX + 104f, y, 188f, 26f);
            if (cost <= 0)
            {
                UnityEngine.GUI.Label(buy, Loc.T("Kho đã mở hết ô."), _dim);
                // Clears a half-finished confirmation so it cannot carry over.
                _confirmBuy = false;
            }
            else if (!_confirmBuy)
            {
                // Buying takes two clicks: this one only arms the confirm button.
                if (UiButton.Draw(buy, Loc.T("Mở thêm 1 ô (") + cost + Loc.T(" ngọc)"))) _confirmBuy = true;
            }
            else if (UiButton.Draw(buy, Loc.T("Xác nhận: trả ") + cost + Loc.T(" ngọc")))
            {
                _buySlot = true;
                _confirmBuy = false;
            }

            if (Docked)
            {
                // While docked, deposits come from clicks on the bag panel itself.
                UnityEngine.GUI.Label(new UnityEngine.Rect(storedX, y + 30f, Column, 22f), Loc.T("Bấm một ô ở bảng túi để cất vào kho."), _dim);
                return;
            }
            UnityEngine.GUI.Label(new UnityEngine.Rect(bagX, y + 2f, Column, 22f), Loc.T("Ngọc: ") + Money.Format(_gems), _dim);
        }

        /// <summary>One scrolling grid of slots; returns the index clicked, or -1.</summary>
        int DrawGrid(UnityEngine.Rect area, SlotView[] slots, ref UnityEngine.Vector2 scroll, bool isBag)
        {
            // A 292 grid gives (292 - 12 + 4) / 56 = 5 per row. The pitch is then 284 / 5 = 56.8,
            // so cells are 52.8 wide and 41.6 tall.
            int perRow = UnityEngine.Mathf.Max(1, (int)((area.width - BarRoom + CellGap) / (Cell + CellGap)));
            float pitch = (area.width - BarRoom + CellGap) / perRow;
            const float cellH = Cell * 0.8f;
            const float rowH = cellH + CellGap;
            // Rounds up to whole rows, and 0 slots give 0 rows of content.
            int rows = (slots.Length + perRow - 1) / perRow;
            UnityEngine.Rect content = new UnityEngine.Rect(0f, 0f, area.width - BarRoom, rows * rowH);
            scroll = TouchScroll.Begin(area, scroll, content);

            int clicked = -1;
            for (int i = 0; i < slots.Length; i++)
            {
                UnityEngine.Rect cell = new UnityEngine.Rect(i % perRow * pitch, i / perRow * rowH, pitch - CellGap, cellH);
                SlotView slot = slots[i];
                // Empty slots are drawn but can never be clicked and never open the popup.
                if (slot.IsEmpty)
                {
                    UiSkin.DrawSlot(cell);
                    continue;
                }
                if (ItemView.DrawCell(cell, slot, true, false, "", 1f)) clicked = i;

                if (ItemInfoPopup.HoverOpens && ItemInfoPopup.Hovering(ItemInfoPopup.ToScreen(cell, area, scroll),
                        ItemInfoPopup.ToScreen(UnityEngine.Event.current.mousePosition, area, scroll)))
                {
                    ItemDetailPacket detail = default(ItemDetailPacket);
                    // Details are looked up only for bag slots. A stored item's popup is shown
                    // with no detail.
                    bool has = isBag && _lookup != null && _lookup((byte)i, false, out detail);
                    // Whatever the lookup wrote on failure is discarded.
                    if (!has) detail = default(ItemDetailPacket);
                    _hasPopup = true;
                    _popupRect = ItemInfoPopup.ToScreen(cell, area, scroll);
                    _popupSlot = slot;
                    _popupHas = has;
                    _popupDetail = detail;
                }
            }
            TouchScroll.End();
            return clicked;
        }

        void EnsureStyles()
        {
            if (_dim != null) return;
            _dim = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label) { fontSize = 13, wordWrap = false, clipping = UnityEngine.TextClipping.Clip };
            _dim.normal.textColor = UiInk.Dim;
        }
    }
}
