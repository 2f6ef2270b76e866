using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    // SERVER-DRIVEN. The server sends the worn slots, the name and the displayed
    // stats; this only draws them.
    public sealed class CharacterPanel
    {
        const float Radius = 108f;
        const float SlotSize = 46f;
        public const float Width = 320f;
        internal const float TitleBar = 24f;
        const float NameRow = 22f;
        const float ButtonRow = 40f;
        const float ButtonBottomMargin = 12f;
        const float RowHeight = 20f;
        const float FooterHeight = 68f;
        const float SetRow = 18f;

        static GUIStyle _setStyle;

        // The displayed stats, as last sent by the server.
        CharacterStatsPacket _stats;
        bool _hasStats;

        // Item details of the worn slots, by slot index.
        readonly Dictionary<int, ItemDetailPacket> _details = new Dictionary<int, ItemDetailPacket>();
        bool _open;
        bool _needsPreload;

        const float MenuWidth = 150f;
        const float MenuRowHeight = 24f;

        // Which equipment slot's context menu is open, or -1.
        int _menuSlot = -1;

        // The slot whose item popup was shown last frame, or -1.
        int _shownSlot = -1;

        // Level and the HP and MP caps — handed in from the role status, the
        // same values the status bars read, rather than fields of their own.
        int _level;
        int _maxHp;
        int _maxMp;

        // The window's height — the panel's footer buttons sit at the bottom.
        float _height;

        // Handed in by the panel's host each frame.
        Action<byte, bool> _requestDetail;
        Action<int> _unequip;
        Action<int> _show;

        // Where the window sits — tooltips drawn inside the circle are shifted by
        // it so they land on the cursor, not offset by the panel's top-left.
        UnityEngine.Vector2 _origin;
        bool _skillPanelRequested;
        bool _bookPanelRequested;
        bool _mountPanelRequested;
        bool _titlePanelRequested;
        bool _petPanelRequested;
        bool _scripturePanelRequested;

        // The role name, name and faction, as the server reported them.
        public string RoleName = "";
        string _name = "";
        string _factionName = "";
        static GUIStyle _errorStyle;

        static GUIStyle ErrorStyle
        {
            get
            { // w:ignore
                // Styles are built lazily because GUI.skin can only be read while OnGUI is
                // running, and each one is then reused on every later draw.
                if (_errorStyle == null)
                {
                    _errorStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
                    _errorStyle.normal.textColor = UiInk.Bad;
                }

                return _errorStyle;
            }
        }

        // Shown equip slots to drag between — and a drop's target, -1 off any.
        public int DragSlot = -1;
        public int DropSlot = -1;
        readonly Melbedor.Client.View.World.CharacterPortrait _portrait = new Melbedor.Client.View.World.CharacterPortrait(false);

        // The worn slots as last drawn.
        Melbedor.Client.View.World.SlotView[] _worn = new Melbedor.Client.View.World.SlotView[0];

        public static float NaturalHeight
        { // w:ignore callers outside sources
            get
            {
                return 442f;
            }
        }
        /// <summary>
        /// Each Take…Request method reports its request once and then clears it, so a host polling
        /// every frame opens the panel once per click.
        /// </summary>
        public bool TakeSkillPanelRequest()
        { // w:ignore callers outside sources
            if (!_skillPanelRequested)
            { // w:ignore
                return false;
            }

            _skillPanelRequested = false;
            return true;
        }
        public bool TakeBookPanelRequest()
        { // w:ignore callers outside sources
            if (!_bookPanelRequested)
            { // w:ignore
                return false;
            }

            _bookPanelRequested = false;
            return true;
        }
        public bool TakeMountPanelRequest()
        { // w:ignore callers outside sources
            if (!_mountPanelRequested)
            { // w:ignore
                return false;
            }

            _mountPanelRequested = false;
            return true;
        }
        public bool TakeTitlePanelRequest()
        { // w:ignore callers outside sources
            if (!_titlePanelRequested)
            { // w:ignore
                return false;
            }

            _titlePanelRequested = false;
            return true;
        }
        public bool TakePetPanelRequest()
        { // w:ignore callers outside sources
            if (!_petPanelRequested)
            { // w:ignore
                return false;
            }

            _petPanelRequested = false;
            return true;
        }
        public bool TakeScripturePanelRequest()
        { // w:ignore callers outside sources
            if (!_scripturePanelRequested)
            { // w:ignore
                return false;
            }

            _scripturePanelRequested = false;
            return true;
        }
        public bool DetailRequested { get; set; }

        /// <summary>
        /// Every opening asks again for the worn items' details on the next draw.
        /// </summary>
        public void Opened()
        { // w:ignore callers outside sources
            _open = true;         // W:ALLOW_ASSIGN owner of this member
            _needsPreload = true; // W:ALLOW_ASSIGN owner of this member
        }

        public void Closed()
        { // w:ignore callers outside sources
            // The menu does not survive closing, but the cached details do.
            _open = false;    // W:ALLOW_ASSIGN owner of this member
            _menuSlot = -1;   // W:ALLOW_ASSIGN owner of this member
        }

        public void ApplyStats(CharacterStatsPacket packet)
        { // w:ignore callers outside sources
            _stats = packet;    // W:ALLOW_ASSIGN owner of this member
            _hasStats = true;   // W:ALLOW_ASSIGN owner of this member
        }

        public void ApplyDetail(ItemDetailPacket packet)
        { // w:ignore callers outside sources
            // Only details of worn items are cached, and a newer detail for a slot replaces the
            // older one.
            if (!packet.Equipped)
            { // w:ignore
                return;
            }

            _details[packet.Slot] = packet;
        }

        public bool TryGetDetail(int slot, out ItemDetailPacket detail)
        { // w:ignore callers outside sources
            return _details.TryGetValue(slot, out detail);
        }

        // The worn items changed: the cached details no longer match, and dropping
        // them un-sets the set bonus. Re-preload while open.
        public void InvalidateDetail()
        { // w:ignore callers outside sources
            _details.Clear();       // W:ALLOW_ASSIGN owner of this member
            if (_open)
            { // w:ignore
                _needsPreload = true;   // W:ALLOW_ASSIGN owner of this member
            }
        }
        public void RenderPortrait(Melbedor.Client.View.World.EntityView who, bool visible)
        { // w:ignore callers outside sources
            _portrait.Render(who == null ? (AvatarLook?)null : AvatarLook.Of(who), visible);
        }

        public void Dispose()
        { // w:ignore callers outside sources
            _portrait.Dispose();
        }

        // `worn` carries the equipped items' own look (drawn on the body), and
        // `maxHp`/`maxMp` are the live caps from the role status — the same numbers
        // the gauges read, so the sheet never shows a figure the bars disagree with.
        public void Draw(Rect area, SlotView[] worn, string name, string factionName, int level, int maxHp, int maxMp, Action<byte, bool> requestDetail, Action<int> unequip, Action<int> show, UnityEngine.Vector2 origin)
        { // w:ignore callers outside sources
            // These are stored before drawing because DrawBody, MenuRect, SlotAt and CircleCentreY
            // all read them. Between draws, those lookups use the values from the last frame.
            _worn = worn;     // W:ALLOW_ASSIGN owner of this member
            _show = show;     // W:ALLOW_ASSIGN owner of this member
            _origin = origin; // W:ALLOW_ASSIGN owner of this member
            _name = name;                 // W:ALLOW_ASSIGN owner of this member
            _factionName = factionName;   // W:ALLOW_ASSIGN owner of this member
            _level = level;               // W:ALLOW_ASSIGN owner of this member
            _maxHp = maxHp;               // W:ALLOW_ASSIGN owner of this member
            _maxMp = maxMp;               // W:ALLOW_ASSIGN owner of this member
            _height = area.height;    // W:ALLOW_ASSIGN owner of this member
            _requestDetail = requestDetail;   // W:ALLOW_ASSIGN owner of this member
            _unequip = unequip;               // W:ALLOW_ASSIGN owner of this member

            // The group makes every rect below panel-local, and _origin shifts them back to screen
            // space for the popup.
            GUI.BeginGroup(area);
            DrawBody();
            GUI.EndGroup();
        }

        void DrawBody()
        { // w:ignore
            IReadOnlyList<EquipmentSlot> slots = ItemCatalog.IsLoaded ? ItemCatalog.Current.Slots() : null;
            // Without a catalogue only the error line is drawn: no buttons, no slots and no detail
            // requests.
            if (slots == null)
            { // w:ignore
                GUI.Label(new Rect(14f, TitleBar, Width - 28f, RowHeight), Loc.T("Lỗi. Xoá bộ nhớ cache rồi thử lại."), ErrorStyle);
                return;
            }

            // The flag is cleared only when a request callback is present, so a frame drawn
            // without one keeps the preload pending. Only occupied slots are requested.
            if (_needsPreload && _requestDetail != null)
            { // w:ignore
                _needsPreload = false; // W:ALLOW_ASSIGN owner of this member
                for (int i = 0; i < slots.Count; i++)
                { // w:ignore
                    SlotView worn = i < _worn.Length ? _worn[i] : default(SlotView);
                    if (worn.IsEmpty)
                    {
                        continue;
                    }

                    _requestDetail((byte)i, true);
                }
            }

            // Level at the top left, under the title bar.
            GUI.Label(new Rect(ButtonBottomMargin, TitleBar, 296f, 24f), Loc.T("Cấp ") + _level, HeaderStyle());

            // Title button, at the top right.
            if (UiButton.Draw(new Rect(224f, TitleBar + 2f, 84f, RowHeight), Loc.T("Danh Hiệu")))
            { // w:ignore
                _titlePanelRequested = true; // W:ALLOW_ASSIGN owner of this member
            }

            const float cx = Width * 0.5f;
            float cy = CircleCentreY();

            // A slot whose item is gone shuts its menu.
            if (_menuSlot >= _worn.Length || _menuSlot >= slots.Count ||
                (_menuSlot >= 0 && _worn[_menuSlot].IsEmpty))
            {
                _menuSlot = -1; // W:ALLOW_ASSIGN owner of this member
            }

            // With pinned buttons the actions live in the item popup, so the
            // menu rect stays empty and nothing checks overlaps against it.
            bool pinned = PinnedButtons;
            Rect menu = pinned
                ? Rect.zero
                : MenuRect(slots.Count, cx, cy);
            // menuOpen and menu are taken before the slot loop, so a click that opens or moves the
            // menu shows it from the next frame.
            bool menuOpen = _menuSlot >= 0;

            // The portrait gives up its click when the open menu covers it.
            PortraitButton(cx, cy, menuOpen && menu.Overlaps(PortraitRect(cx, cy)));

            int hovered = -1;
            bool dragging = DragSlot >= 0;

            // Whether the pointer is over the item popup.
            bool portraitHeld = ItemInfoPopup.Under(ItemInfoPopup.Shift(Event.current.mousePosition, _origin));

            GuiShield.Draw(portraitHeld, delegate
            {
                for (int i = 0; i < slots.Count; i++)
                { // w:ignore
                    Rect slotRect = SlotRect(i, slots.Count, cx, cy);
                    SlotView worn = i < _worn.Length ? _worn[i] : default(SlotView);

                    // Under an open menu this slot never gets hover, a click or a
                    // drag — the menu bounds cannot name which slot they cover.
                    if (menuOpen && slotRect.Overlaps(menu))
                    { // w:ignore
                        ItemView.DrawCell(slotRect, worn, false, false, slots[i].DisplayName, 1f);
                        continue;
                    }

                    // The dragged slot is drawn at 0.35 alpha, and the drop target is highlighted
                    // only during a drag.
                    bool clicked = ItemView.DrawCell(slotRect, worn, true, dragging && i == DropSlot, slots[i].DisplayName,
                        dragging && i == DragSlot ? 0.35f : 1f);
                    if (clicked && !worn.IsEmpty)
                    { // w:ignore
                        // Clicking the slot whose menu is open closes it; empty slots never open
                        // one.
                        _menuSlot = _menuSlot == i ? -1 : i; // W:ALLOW_ASSIGN owner of this member
                    }

                    // Hover is tracked only outside a drag and only for occupied slots.
                    if (!dragging && ItemInfoPopup.HoverPreview && !worn.IsEmpty && ItemInfoPopup.Hovering(ItemInfoPopup.Shift(slotRect, _origin), ItemInfoPopup.Shift(Event.current.mousePosition, _origin)))
                    { // w:ignore
                        hovered = i;
                    }
                }

                // The wearer, drawn over the slots.
                DrawRingPortrait(_portrait, cx, cy);

                DrawActiveSet(slots);
                DrawFooter();

                // Five buttons in a row along the bottom.
                float bw = (Width - ButtonBottomMargin * 2f - 24f) / 5f;
                Rect skillButton = new Rect(ButtonBottomMargin, _height - ButtonRow + 4f, bw, 24f);
                if (UiButton.Draw(skillButton, Loc.T("Kỹ năng")))
                { // w:ignore
                    _skillPanelRequested = true; // W:ALLOW_ASSIGN owner of this member
                }
                Rect bookButton = new Rect(skillButton.xMax + 6f, skillButton.y, bw, skillButton.height);
                if (UiButton.Draw(bookButton, Loc.T("Thiên Thư")))
                { // w:ignore
                    _bookPanelRequested = true; // W:ALLOW_ASSIGN owner of this member
                }
                Rect mountButton = new Rect(bookButton.xMax + 6f, skillButton.y, bw, skillButton.height);
                if (UiButton.Draw(mountButton, Loc.T("Toạ Kỵ")))
                { // w:ignore
                    _mountPanelRequested = true; // W:ALLOW_ASSIGN owner of this member
                }
                Rect petButton = new Rect(mountButton.xMax + 6f, skillButton.y, bw, skillButton.height);
                if (UiButton.Draw(petButton, Loc.T("Dị Thú")))
                { // w:ignore
                    _petPanelRequested = true; // W:ALLOW_ASSIGN owner of this member
                }

                Rect scriptureButton = new Rect(petButton.xMax + 6f, skillButton.y, bw, skillButton.height);
                if (UiButton.Draw(scriptureButton, Loc.T("Kinh Mạch")))
                { // w:ignore
                    _scripturePanelRequested = true; // W:ALLOW_ASSIGN owner of this member
                }

                if (menuOpen && !pinned && _menuSlot >= 0)
                { // w:ignore
                    DrawMenu(menu);
                }
            });

            // A pinned preview shows the clicked item; a thin one keeps the hovered one.
            int previewSlot = ItemInfoPopup.HoverPreview ? hovered : _menuSlot;
            // While the pointer is on the popup, the shown one stays.
            if (portraitHeld && _shownSlot >= 0)
            { // w:ignore
                previewSlot = _shownSlot;
            }

            // Nothing is previewed during a drag. previewSlot may be the remembered _shownSlot, so
            // it is checked against _worn again.
            bool show = DragSlot < 0 && previewSlot >= 0 && previewSlot < _worn.Length && !_worn[previewSlot].IsEmpty;
            if (show)
            { // w:ignore
                ItemDetailPacket detail;
                bool has = _details.TryGetValue(previewSlot, out detail);

                Rect onScreen = ItemInfoPopup.Shift(SlotRect(previewSlot, slots.Count, cx, cy), _origin);
                if (pinned && previewSlot == _menuSlot)
                { // w:ignore
                    ShowPinned(previewSlot, onScreen, has, detail);
                }
                else
                {
                    // The info window stays in its own place and the menu buttons
                    // are carried into its right edge instead.
                    bool carry = !pinned && !ItemInfoPopup.HoverPreview;
                    ItemInfoPopup.Show(carry ? ItemInfoPopup.Shift(menu, _origin) : onScreen,
                        _worn[previewSlot], has, detail, false, false, null, carry);
                }
            }

            // Remembered for the next frame, where a pointer resting on the popup keeps this slot
            // shown.
            _shownSlot = show ? previewSlot : -1; // W:ALLOW_ASSIGN owner of this member
            // A click outside the panel closes the menu, except while the pointer is over the
            // popup, so clicks on the popup leave it open.
            if (menuOpen && !portraitHeld && GuiShield.EatOutside(new Rect(0f, 0f, Width, _height)))
            { // w:ignore
                _menuSlot = -1; // W:ALLOW_ASSIGN owner of this member
            }
        }

        public bool MenuOpen
        { // w:ignore callers outside sources
            get { return _menuSlot >= 0; }
        }

        // Outside touch input the slot actions are pinned to the item popup.
        static bool PinnedButtons { get { return !TouchInput.Wanted; } }

        static string[] PinnedActions { get { return Loc.Array(PinnedActionsVi); } }

        static readonly string[] PinnedActionsVi = new[] { Loc.N("Tháo"), Loc.N("Khoe"), Loc.N("Đóng") };

        void ShowPinned(int index, Rect slotOnScreen, bool has, ItemDetailPacket detail)
        { // w:ignore
            // The key is PinKeyBase plus the slot index, e.g. 100003 for slot 3. Button indices
            // follow PinnedActions: 0 unequips, 1 shows off, 2 only closes.
            ItemInfoPopup.ShowPinned(slotOnScreen, PinKeyBase + index, _worn[index], has, detail, PinnedActions, button =>
            { // w:ignore
                _menuSlot = -1; // W:ALLOW_ASSIGN owner of this member
                if (button == 0 && _unequip != null)
                { // w:ignore
                    _unequip(index);
                }
                else if (button == 1 && _show != null)
                { // w:ignore
                    _show(index);
                }
            });
        }

        public void CloseMenu()
        { // w:ignore callers outside sources
            _menuSlot = -1; // W:ALLOW_ASSIGN owner of this member
        }

        // Where equipment slot `index` is drawn, panel-local, and which slot a panel-
        // local point lands on (-1 elsewhere). Lets the client drag an item out of a
        // worn slot into the bag — the circle here owns this geometry.
        public Rect SlotRectInPanel(int index)
        { // w:ignore callers outside sources
            IReadOnlyList<EquipmentSlot> slots = ItemCatalog.IsLoaded ? ItemCatalog.Current.Slots() : null;
            return slots == null || index < 0 || index >= slots.Count ? Rect.zero : SlotRect(index, slots.Count, Width * 0.5f, CircleCentreY());
        }

        public int SlotAt(Vector2 local, bool needItem = false)
        { // w:ignore callers outside sources
            IReadOnlyList<EquipmentSlot> slots = ItemCatalog.IsLoaded ? ItemCatalog.Current.Slots() : null;
            if (slots == null)
            { // w:ignore
                return -1;
            }

            const float cx = Width * 0.5f;
            float cy = CircleCentreY();

            // With needItem an empty slot is not a hit; the first slot whose cell holds the point
            // wins.
            for (int i = 0; i < slots.Count; i++)
            { // w:ignore
                if (SlotRect(i, slots.Count, cx, cy).Contains(local) && (!needItem || (i < _worn.Length && !_worn[i].IsEmpty)))
                {
                    return i;
                }
            }
            return -1;
        }

        public string SlotName(int index)
        { // w:ignore callers outside sources
            IReadOnlyList<EquipmentSlot> slots = ItemCatalog.IsLoaded ? ItemCatalog.Current.Slots() : null;
            return slots == null || index < 0 || index >= slots.Count ? "" : slots[index].DisplayName;
        }

        /// <summary>
        /// An empty item, a missing catalogue or an out-of-range index is refused. Weapons fit only
        /// the slot keyed WeaponSlotKey, armour only the slot its definition names, and every other
        /// kind fits nowhere.
        /// </summary>
        public bool Accepts(int index, SlotView item)
        { // w:ignore callers outside sources
            IReadOnlyList<EquipmentSlot> slots = ItemCatalog.IsLoaded ? ItemCatalog.Current.Slots() : null;
            if (slots == null || index < 0 || index >= slots.Count || item.IsEmpty)
            { // w:ignore
                return false;
            }

            if (item.Kind == ItemKind.Weapon)
            { // w:ignore
                return slots[index].Key == WeaponSlotKey;
            }

            if (item.Kind == ItemKind.Armor)
            { // w:ignore
                ItemDefinition armor = ItemStatsText.Armor(item.Id);
                return armor != null && armor.Slot != null && armor.Slot.Key == slots[index].Key;
            }

            return false;
        }

        Rect MenuRect(int slotCount, float cx, float cy)
        { // w:ignore
            if (_menuSlot < 0 || _menuSlot >= _worn.Length)
            { // w:ignore
                return Rect.zero;
            }

            // Title row plus three action rows: 24 + 3 × 24 + 2 = 98.
            float menuHeight = TitleBar + MenuRowHeight * 3f + 2f;
            Rect slot = SlotRect(_menuSlot, slotCount, cx, cy);
            // x is capped at the panel's middle plus 4, so a 150-wide menu ends by 314, inside the
            // 320 width. y is capped so the bottom stays 6 above the panel's. The lower bounds are
            // applied last, so they win when the panel is too short for both.
            float x = Mathf.Min(slot.x + SlotSize * 0.5f, Width * 0.5f + 4f);
            float y = Mathf.Min(slot.y + SlotSize * 0.5f, _height - menuHeight - 6f);
            return new Rect(Mathf.Max(6f, x), Mathf.Max(TitleBar, y), MenuWidth, menuHeight);
        }

        void DrawMenu(Rect menu)
        { // w:ignore
            SlotView slot = _worn[_menuSlot];
            int index = _menuSlot;

            GUI.Box(menu, ItemView.ShortName(slot), UiSkin.Get().box);

            float left = menu.x + 6f;
            float width = MenuWidth - 12f;
            float y = menu.y + NameRow;

            // Each action closes the menu and returns, so no later button is handled in the same
            // event. Rows step by 24 but are 22 tall, so the last ends at 92 inside the 98-high
            // box.
            if (GUI.Button(new Rect(left, y, width, NameRow), Loc.T("Tháo")))
            { // w:ignore
                _menuSlot = -1; // W:ALLOW_ASSIGN owner of this member
                if (_unequip != null)
                {
                    _unequip(index);
                }

                return;
            }

            y += MenuRowHeight;
            if (GUI.Button(new Rect(left, y, width, NameRow), Loc.T("Khoe")))
            { // w:ignore
                _menuSlot = -1; // W:ALLOW_ASSIGN owner of this member
                if (_show != null)
                {
                    _show(index);
                }

                return;
            }

            y += MenuRowHeight;
            if (GUI.Button(new Rect(left, y, width, NameRow), Loc.T("Đóng")))
            { // w:ignore
                _menuSlot = -1; // W:ALLOW_ASSIGN owner of this member
            }
        }

        // The ring centre: midway between the top of the panel and the set line,
        // but never so high that the ring runs off the top.
        float CircleCentreY()
        { // w:ignore
            // At the natural height of 442, ringBottom is 442 - 68 - 40 - 18 = 316 and the
            // midpoint is 181. That beats 46 + 131 = 177, so the centre sits at 181. ringBottom
            // must match the set line's top in DrawActiveSet.
            float ringTop = SlotSize;
            float ringBottom = _height - FooterHeight - ButtonRow - SetRow;
            return Mathf.Max(ringTop + RingHalfHeight, (ringTop + ringBottom) * 0.5f);
        }

        /// <summary>
        /// Slot 0 sits straight above the centre and the rest follow clockwise, since screen y
        /// grows downward and the sine is subtracted. With 8 slots, slot 2 is at 0 degrees, so its
        /// cell is centred Radius to the right: x = cx + 108 - 23.
        /// </summary>
        static Rect SlotRect(int index, int count, float cx, float cy)
        { // w:ignore
            float degrees = 90f - index * (360f / count);
            float radians = degrees * Mathf.Deg2Rad;
            float x = cx + Mathf.Cos(radians) * Radius - SlotSize * 0.5f;
            float y = cy - Mathf.Sin(radians) * Radius - SlotSize * 0.5f;
            return new Rect(x, y, SlotSize, SlotSize);
        }

        void PortraitButton(float cx, float cy, bool underMenu)
        { // w:ignore
            Rect rect = PortraitRect(cx, cy);

            if (underMenu)
            { // w:ignore
                return; // Its click belongs to the menu laid over it.
            }

            if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
            { // w:ignore
                DetailRequested = true; // W:ALLOW_ASSIGN owner of this member
            }
        }

        // Drawn above the buttons and the slots, centred on the ring.
        public static void DrawRingPortrait(Melbedor.Client.View.World.CharacterPortrait portrait, float cx, float cy)
        { // w:ignore callers outside sources
            // The box is RingPortraitBox square and the -100 offsets are half of it, so change
            // them together to keep the portrait centred.
            Rect bounds = new Rect(cx - 100f, cy - 100f, RingPortraitBox, RingPortraitBox);
            portrait.DrawAnchored(bounds, RingPortraitScale, 44f);
        }

        const string WeaponSlotKey = "VuKhi";

        // Pinned popup keys, disjoint from every dock slot key.
        const int PinKeyBase = 100000;
        const float RingPortraitScale = 2f;
        const float RingPortraitFoot = 56f;
        const float RingPortraitBox = 200f;

        static Rect PortraitRect(float cx, float cy)
        { // w:ignore
            // A 146 square whose 73 offsets keep it centred on the ring.
            return new Rect(cx - 73f, cy - 73f, 146f, 146f);
        }

        // The active set's name, in the band between the ring and the footer.
        // A slot counts as broken only once its detail has arrived and says so.
        void DrawActiveSet(IReadOnlyList<EquipmentSlot> slots)
        { // w:ignore
            // A slot whose detail has not arrived, or was not found, counts as intact.
            SetDefinition set = SetText.ActiveOf(SetText.Catalog, _worn, slots,
                i => { ItemDetailPacket d; return _details.TryGetValue(i, out d) && d.Found && d.Broken; });
            if (set == null)
            { // w:ignore
                return;
            }

            if (_setStyle == null)
            { // w:ignore
                _setStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                _setStyle.normal.textColor = UiInk.Gold;
            }

            // This is the same value as ringBottom in CircleCentreY. The ring centre is placed
            // against this line, so change both together.
            float top = _height - FooterHeight - ButtonRow - SetRow;
            GUI.Label(new Rect(ButtonBottomMargin, top, Width - 24f, SetRow), set.DisplayName, _setStyle);
        }

        static GUIStyle RoleStyle()
        { // w:ignore
            if (_roleStyle != null)
            { // w:ignore
                return _roleStyle;
            }

            _roleStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
            _roleStyle.normal.textColor = UiInk.Gold;
            return _roleStyle;
        }

        // The role name's style.
        static GUIStyle _roleStyle;
        internal const float HeaderRow = 24f;
        static GUIStyle _headerStyle;

        internal static GUIStyle HeaderStyle()
        { // w:ignore callers outside sources
            if (_headerStyle != null)
            { // w:ignore
                return _headerStyle;
            }

            _headerStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            _headerStyle.padding = new RectOffset(0, 0, 0, 0);
            _headerStyle.normal.textColor = UiInk.Text;
            return _headerStyle;
        }

        void DrawFooter()
        { // w:ignore
            // At the natural height of 442, buttonTop is 442 - 68 - 40 + 4 = 338. Three rows then
            // end at 398, clear of the button row at 406.
            float buttonTop = _height - FooterHeight - ButtonRow + 4f;
            float top = buttonTop;
            // A role name pushes HP and MP down one row, while the right-hand column stays on
            // buttonTop.
            if (!string.IsNullOrEmpty(RoleName))
            { // w:ignore
                GUI.Label(new Rect(ButtonBottomMargin, top, 160f, RowHeight), RoleName, RoleStyle());
                top += RowHeight;
            }

            // HP and MP come from the role status and are shown before any stats packet arrives;
            // only the attack column waits for one.
            GUI.Label(new Rect(ButtonBottomMargin, top, 160f, RowHeight), "HP  " + _maxHp);
            GUI.Label(new Rect(ButtonBottomMargin, top + RowHeight, 160f, RowHeight), "MP  " + _maxMp);
            if (!_hasStats)
            { // w:ignore
                GUI.Label(new Rect(148f, buttonTop, 160f, RowHeight), Loc.T("Đang chờ chỉ số..."));
                return;
            }

            CharacterStatsPacket s = _stats;
            GUI.Label(new Rect(148f, buttonTop, 160f, RowHeight), Loc.T("Công  ") + s.MinPhysicalAttack + "–" + s.MaxPhysicalAttack);
            GUI.Label(new Rect(148f, buttonTop + RowHeight, 160f, RowHeight), Loc.T("Thủ    ") + s.Defense);
            GUI.Label(new Rect(148f, buttonTop + RowHeight * 2f, 160f, RowHeight), Loc.T("Phép  ") + s.MagicAttack);
        }

        // The worn ring, centred on a point the CALLER picks. Without a catalogue
        // there are no slots to place, so the ring is simply not drawn. With
        // `clickable` a worn item reports its click and hover; without it the
        // ring is only drawn.
        public static void DrawWornRing(SlotView[] worn, float centreX, float centreY)
        { // w:ignore callers outside sources
            DrawWornRing(worn, centreX, centreY, false);
        }

        public static int DrawWornRing(SlotView[] worn, float centreX, float centreY, bool clickable)
        { // w:ignore callers outside sources
            int hovered;
            return DrawWornRing(worn, centreX, centreY, clickable, Vector2.zero, out hovered);
        }

        public static int DrawWornRing(SlotView[] worn, float centreX, float centreY, bool clickable, Vector2 origin, out int hovered)
        { // w:ignore callers outside sources
            hovered = -1;
            IReadOnlyList<EquipmentSlot> slots = ItemCatalog.IsLoaded ? ItemCatalog.Current.Slots() : null;
            if (slots == null)
            { // w:ignore
                return -1;
            }

            int clicked = -1;
            for (int i = 0; i < slots.Count; i++)
            { // w:ignore
                // Slots past the end of the worn array are drawn as default, empty cells.
                SlotView slot = i < worn.Length ? worn[i] : default(SlotView);
                Rect rect = SlotRect(i, slots.Count, centreX, centreY);
                if (!clickable)
                {
                    DrawDeadSlot(rect, slots[i].DisplayName, slot);
                }
                else
                {
                    // Only occupied slots report a click. The method returns that slot's index, or
                    // -1 when none was clicked or there is no catalogue.
                    if (DrawSlot(rect, slots[i].DisplayName, slot) && !slot.IsEmpty)
                    { // w:ignore
                        clicked = i;
                    }

                    if (ItemInfoPopup.HoverPreview && !slot.IsEmpty && ItemInfoPopup.Hovering(ItemInfoPopup.Shift(rect, origin), ItemInfoPopup.Shift(Event.current.mousePosition, origin)))
                    { // w:ignore
                        hovered = i;
                    }
                }
            }

            return clicked;
        }

        // A one-pixel vertical seam at the panel's right edge, a dimmed amber.
        public static void DrawSeam(float height)
        { // w:ignore callers outside sources
            Color seam = GUI.color;
            // The alpha is scaled by the current GUI.color alpha so the seam fades with whatever
            // tint is active, and GUI.color is restored afterwards.
            GUI.color = new Color(0.35f, 0.20f, 0.05f, 0.30f * seam.a);
            // Drawn at x = Width, just past the panel's content, from under the title bar to 6
            // above the bottom.
            GUI.DrawTexture(new Rect(Width, TitleBar, 1f, height - TitleBar - 6f), Texture2D.whiteTexture);
            GUI.color = seam;
        }

        // Where the worn ring's slot `index` is drawn, when its centre is `centreX`,
        // `centreY` — so a caller can draw its own popup for the one being hovered.
        public static Rect WornSlotRect(int index, float centreX, float centreY)
        { // w:ignore callers outside sources
            // Without a catalogue the count falls back to 1, which places every index at the top
            // position, Radius above the centre.
            int count = ItemCatalog.IsLoaded ? ItemCatalog.Current.Slots().Count : 1;
            return SlotRect(index, count, centreX, centreY);
        }

        // How tall the ring is above (and below) its centre, so a caller can keep
        // the whole ring on screen.
        public static float RingHalfHeight
        { // w:ignore callers outside sources
            // 108 + 23 = 131.
            get { return Radius + SlotSize * 0.5f; }
        }

        static void DrawDeadSlot(Rect rect, string slotName, SlotView slot)
        { // w:ignore
            // Drawn without hover or clicks.
            ItemView.DrawCell(rect, slot, false, false, slotName, 1f);
        }

        static bool DrawSlot(Rect rect, string slotName, SlotView slot)
        { // w:ignore
            return ItemView.DrawCell(rect, slot, true, false, slotName, 1f);
        }
    }
}
