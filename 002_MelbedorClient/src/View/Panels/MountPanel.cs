using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Mounts;
using Melbedor.Shared.Protocol;
using Melbedor.Client.View.World;

namespace Melbedor.Client.View.Panels
{
    /// <summary>The player's riding mounts — a side panel. Every mount in the catalog shows in its own cell (dimmed
    /// until owned); an owned one can be selected, mounted and refined.</summary>
    public sealed class MountPanel : IPanel
    {
        public const int WindowId = 9131;

        const float Width = 420, Pad = 10, Top = 26, PreviewHeight = 190, Cell = 60, CellGap = 8, Row = 30;
        /// <summary>The grid's full height — the cells take what is left of the window and scroll.</summary>
        float _gridHeight;
        Vector2 _scroll;
        const float FixedHeight = 302;
        /// <summary>The refine panel: each row's toggle, the two cost buttons, and what both roll to reach the top quality.</summary>
        const float TraitRow = 26, SideWidth = 280, WindowWidth = 710;

        const float PreviewScale = 1.54f;

        readonly UiWindow _window = new UiWindow(WindowId, WindowWidth, 380);

        readonly List<ushort> _mounts = new List<ushort>();

        /// <summary>Per owned mount: the image it bakes and shows. Several entries can share one picture, while
        /// <see cref="_mounts"/> stays the server's own id for mount, unmount and refine.</summary>
        readonly List<ushort> _images = new List<ushort>();

        /// <summary>The grid's order — each catalog picture, followed by any owned mount that shows with it under
        /// another id, then the owned mounts the catalog doesn't list.</summary>
        readonly List<ushort> _shown = new List<ushort>();

        /// <summary>Per owned mount: the absolute Time.realtimeSinceStartup it expires (0 = permanent) — drawn as a
        /// countdown next to the preview rather than in the cell, which has no room for it.</summary>
        readonly List<float> _endsAt = new List<float>();

        /// <summary>The owned mounts' trait lines, 8 per mount, in the server's own slot order — the same mounts in
        /// the same order as the other columns.</summary>
        readonly List<MountTrait> _traits = new List<MountTrait>();

        /// <summary>Each owned mount's opened slot count. The refine panel fills <c>_opened[i]</c> rows, and locks at
        /// most <c>MaxLocksFor(capacity)</c> — by capacity, not by what happens to be open.</summary>
        readonly List<byte> _opened = new List<byte>();

        /// <summary>The server's own bits at Bind time, one per mount — <c>_locks</c> starts from these for the selected
        /// mount and from nothing for the rest.</summary>
        readonly List<byte> _savedLocks = new List<byte>();
        readonly List<byte> _capacity = new List<byte>();

        ushort _active, _riding, _selected;
        int _fragments;
        int _locks;

        /// <summary>Which mount <see cref="_locks"/> currently belongs to (0 = none yet) — switching resets to that
        /// mount's own saved bits rather than carrying the last mount's toggles across.</summary>
        ushort _locksOf;

        /// <summary>Opening a slot costs gems, so it takes a second press within a few seconds of the first.</summary>
        ushort _armedUnlock;
        float _armedUnlockUntil;
        static readonly Color[] QualityColors =
        {
            new Color32(0x80, 0x80, 0x80, 0xFF), new Color32(0x09, 0x83, 0x0C, 0xFF), new Color32(0x00, 0x70, 0xC0, 0xFF),
            new Color32(0xC8, 0x00, 0xC8, 0xFF), new Color32(0xD3, 0x0E, 0x17, 0xFF),
        };

        /// <summary>How long an armed forge stays live before it needs a fresh first press.</summary>
        const float ConfirmSeconds = 4f;

        GUIStyle _caption, _dim, _bonus, _onCell, _count, _line, _lineInk, _note;

        /// <summary>The last request, for the game controller to forward — set by the buttons.</summary>
        bool _hasRequest;
        MountAction _requestAction;
        ushort _requestMount, _requestOption;

        /// <summary>Which mount the next forge press confirms — live until <see cref="ConfirmSeconds"/> runs out.</summary>
        ushort _armedForge;
        float _armedUntil;

        /// <summary>The wearer's own look — bound whenever the mount grid is, so the preview rides in his own gear. Its
        /// <see cref="_bakedLook"/> keys the cache, since a suit can change between two opens of the panel.</summary>
        AvatarLook _look;
        /// <summary>
        /// Until a look is bound, the preview shows the loading text.
        /// </summary>
        bool _hasLook;

        /// <summary>One mount's baked sheet — one frame per gait, the whole avatar AND its mount.</summary>
        sealed class Baked
        {
            public Texture2D[] Frames;
            public float[] Seconds;
            public int FootFromTop;
            /// <summary>The art's pixels per layout point — the preview scale divides by it.</summary>
            public float PixelsPerPoint = 1;
        }

        readonly Dictionary<ushort, Baked> _baked = new Dictionary<ushort, Baked>();
        string _bakedLook = "";

        public string Name => Loc.T("toạ kỵ");

        public bool Visible
        {
            get => _window.Visible;
            set => _window.Visible = value;
        }

        public void Toggle()
        {
            Visible = !Visible;
            // Hiding destroys the baked textures. Showing clears the selection so Draw picks the
            // ridden or active mount again.
            if (!Visible) Release();
            else { _selected = 0; _scroll = Vector2.zero; }
        }

        public void Close() { Visible = false; Release(); }
        public bool ContainsMouse(Vector2 mouse) => _window.ContainsMouse(mouse);
        public void BringToFront() => _window.BringToFront();

        public void Bind(List<ushort> mounts, List<ushort> images, List<float> endsAt, ushort active, ushort riding,
            AvatarLook? look, int fragments, List<byte> opened, List<MountTrait> traits, List<byte> locks, List<byte> capacity)
        {
            _fragments = fragments;
            _mounts.Clear(); _images.Clear(); _endsAt.Clear(); _opened.Clear(); _savedLocks.Clear(); _capacity.Clear(); _traits.Clear();
            // Expired mounts drop out — a zero `endsAt` is permanent and never expires.
            float now = UnityEngine.Time.realtimeSinceStartup;
            for (int i = 0; i < mounts.Count; i++)
            {
                // endsAt must have at least as many entries as mounts. The other inputs may be
                // shorter and are padded with defaults.
                if (endsAt[i] != 0f && endsAt[i] <= now) continue;
                _mounts.Add(mounts[i]);
                // Missing entries fall back to: picture = own id, 1 slot open, no locks, capacity
                // 3.
                _images.Add(i < images.Count ? images[i] : mounts[i]);
                _endsAt.Add(endsAt[i]);
                _opened.Add(i < opened.Count ? opened[i] : (byte)1);
                _savedLocks.Add(i < locks.Count ? locks[i] : (byte)0);
                _capacity.Add(i < capacity.Count ? capacity[i] : (byte)3);
                // Always exactly 8 entries per kept mount, padded with default, so _traits[i * 8 +
                // slot] stays aligned with the other columns. The source is read by the input
                // index, which still counts skipped (expired) mounts.
                for (int slot = 0; slot < 8; slot++)
                    _traits.Add(i * 8 + slot < traits.Count ? traits[i * 8 + slot] : default);
            }
            // Each catalog picture, then any owned mount that shows with it under another id, then the owned rest.
            _shown.Clear();
            if (GoodsCatalog.IsLoaded)
                foreach (ushort horse in GoodsCatalog.Current.MountSprites())
                {
                    _shown.Add(horse);
                    // An owned mount whose picture is this catalog one but whose id differs is
                    // placed right after it. This keeps copies next to their picture.
                    for (int j = 0; j < _mounts.Count; j++)
                        if (_images[j] == horse && _mounts[j] != horse) _shown.Add(_mounts[j]);
                }
            // Contains skips ids already placed, so each id appears once. Owned mounts with no
            // catalog picture land at the end.
            for (int i = 0; i < _mounts.Count; i++)
                if (!_shown.Contains(_mounts[i])) _shown.Add(_mounts[i]);
            _active = active;
            _riding = riding;
            _hasLook = look != null;
            if (look != null) _look = look.Value;
        }

        public void Draw()
        {
            if (!_window.Visible) return;
            // Falls back in order: the ridden mount, the active one, the first owned, the first
            // shown, and finally 0 (nothing to show).
            if (_selected == 0 || !_shown.Contains(_selected))
                _selected = _riding != 0 && _mounts.Contains(_riding) ? _riding
                          : _mounts.Contains(_active) ? _active
                          : _mounts.Count > 0 ? _mounts[0]
                          : _shown.Count > 0 ? _shown[0] : (ushort)0;
            int perRow = PerRow();
            // Ceiling division. 13 cells over 6 per row gives 3 rows and a grid height of 204. An
            // empty grid still reserves one row.
            int rows = Mathf.Max(1, (_shown.Count + perRow - 1) / perRow);
            _gridHeight = rows * (Cell + CellGap);
            // The window keeps at least one row of cells and grows with the grid up to what the screen leaves;
            // past that the grid scrolls.
            // What the screen leaves after 65 points of fixed margins.
            float available = UiScale.Height - 24f - 23f - 18f;
            // The height is at least FixedHeight plus one row (302 + 68 = 370), even on a screen
            // shorter than that. With 13 cells (3 rows, grid 204) the window wants 506. If only
            // 450 fits, the grid gets 148 and scrolls.
            _window.Resize(WindowWidth, Mathf.Max(FixedHeight + (Cell + CellGap), Mathf.Min(FixedHeight + _gridHeight, available)));
            _window.PlaceCentredOnce(0f);
            _window.ClampToScreen();
            _window.Draw(Loc.T("Toạ Kỵ"), DrawBody);
        }

        /// <summary>How many cells one row holds — fixed at 6.</summary>
        int PerRow() => Mathf.Max(1, 6);

        void DrawBody(int id)
        {
            EnsureStyles();
            float width = Width - Pad * 2;
            float topY = Top;
            Rect preview = new Rect(Pad, topY, width, PreviewHeight);
            GUI.Box(preview, GUIContent.none);
            if (_selected == 0)
                GUI.Label(preview, Loc.T("Bạn chưa có toạ kỵ nào.\nMua thẻ ở Thần Y hoặc Tiệm Tạp Hóa rồi dùng thẻ trong túi."), _dim);
            else if (!_mounts.Contains(_selected))
            {
                // An unowned mount still shows its picture — with its forge cost when fragments can make it, or as an
                // event-only mount when they can't.
                DrawPreview(preview);
                GUI.Label(new Rect(preview.x + 8, preview.y + 6, width - 16, 22), NameOf(_selected), _caption);
                GUI.Label(new Rect(preview.x + 8, preview.yMax - 26, width - 16, 22),
                    FragmentCost(ImageOf(_selected), out int notYet) ? Loc.T("Chưa có — ghép bằng ") + notYet + Loc.T(" Mảnh Toạ Kỵ") : Loc.T("Chưa có — chỉ nhận từ sự kiện"), _dim);
            }
            else
            {
                // The mount itself, ridden by the wearer in his own look, cycling its own gaits.
                DrawPreview(preview);
                GUI.Label(new Rect(preview.x + 8, preview.y + 6, width - 16, 22), NameOf(_selected), _caption);
                string facts = Summary(_selected);
                if (facts.Length > 0)
                    GUI.Label(new Rect(preview.x + 8, preview.y + 28, width - 16, 40), facts + (_selected == _active ? "" : Loc.T("  (chưa chọn)")), _bonus);
                GUI.Label(new Rect(preview.x + 8, preview.yMax - 26, width - 16, 22), TimeLeftOf(_selected) + (_selected == _riding ? Loc.T("  ·  đang cưỡi") : ""), _dim);
            }

            // Beside the preview: the refine panel, for an owned mount only.
            Rect sideRect = new Rect(Width, topY, SideWidth, PreviewHeight);
            if (_mounts.Contains(_selected)) DrawTraits(sideRect);
            else GUI.Label(sideRect, _selected == 0 ? "" : Loc.T("Có con này mới tẩy luyện được."), _dim);

            topY += PreviewHeight + 8;
            GUI.Label(new Rect(Pad, topY, width, 22), Loc.T("Toạ Kỵ (") + _mounts.Count + "/" + _shown.Count + ")");
            // Same rect as the count label. The right-aligned _count style puts it at the other
            // end of the row.
            GUI.Label(new Rect(Pad, topY, width, 22), Loc.T("Mảnh Toạ Kỵ: ") + _fragments, _count);
            topY += 24f;

            // FixedHeight covers everything except the grid, so the remainder is what the cells
            // can use.
            float available = _window.Height - FixedHeight;
            // The half-point tolerance keeps float rounding from adding a scroll view when the
            // grid exactly fits.
            bool overflow = available < _gridHeight - 0.5f;
            if (overflow) _scroll = TouchScroll.Begin(new Rect(Pad, topY, width + Pad, available), _scroll, new Rect(Pad, topY, width + Pad, _gridHeight));
            int perRow = PerRow();
            for (int i = 0; i < _shown.Count; i++)
            {
                ushort mount = _shown[i];
                ushort image = ImageOf(mount);
                bool owned = _mounts.Contains(mount);
                // 68 is Cell plus CellGap.
                Rect rect = new Rect(Pad + (i % perRow) * 68, topY + (i / perRow) * 68, Cell, Cell);
                SlotView view = new SlotView { Kind = ItemKind.Goods, Id = CardOf(image), Quantity = 1 };
                if (ItemView.DrawCell(rect, view, clickable: true, selected: mount == _selected, emptyLabel: image.ToString(), alpha: owned ? 1f : 0.35f))
                    _selected = mount;
                bool forgeable = FragmentCost(image, out int cost);
                // An owned mount that shares its picture with another owned one is numbered `#N`; an unowned one that
                // fragments can make shows the fragments held against its cost.
                int copy = CopyNumber(mount);
                // Priority: ridden, then an unowned mount's fragments against its cost, then the
                // copy number.
                string tag = mount == _riding ? Loc.T("đang cưỡi") : !owned && forgeable ? _fragments + "/" + cost
                           : copy > 0 ? "#" + copy : "";
                if (tag.Length > 0)
                {
                    Color was = GUI.color;
                    // Gold marks an unowned mount whose fragments already cover its cost.
                    GUI.color = mount == _riding ? new Color(0.45f, 0.9f, 0.5f) : owned ? Color.white : _fragments >= cost ? new Color(1, 0.85f, 0.35f) : Color.white;
                    GUI.Label(new Rect(rect.x, rect.yMax - 18, rect.width, 18), tag, _onCell);
                    GUI.color = was;
                }
            }
            if (overflow) TouchScroll.End(true);

            topY += (overflow ? available : _gridHeight) + 8;
            if (_selected != 0)
            {
                bool owned = _mounts.Contains(_selected);
                bool forgeable = FragmentCost(ImageOf(_selected), out int forgeCost);
                // An owned mount gets mount/unmount (by id); one that fragments can make gets the forge button (priced
                // by image); whatever shows is centred.
                float panelWidth = Width - Pad * 2;
                // Each button is 140 wide with a 12 gap between them. Both buttons take 292,
                // centred in 400, so they start at 64. The second one sits 152 further on.
                float buttonWidth = (owned ? 140f : 0f) + (forgeable ? 140f : 0f) + (owned && forgeable ? 12f : 0f);
                float buttonX = Pad + (panelWidth - buttonWidth) / 2;
                if (owned)
                {
                    // A mount that is either active or ridden offers unmount. Otherwise it offers
                    // mount.
                    bool wearing = _selected == _active || _selected == _riding;
                    if (UiButton.Draw(new Rect(buttonX, topY, 140, Row), wearing ? Loc.T("Tháo") : Loc.T("Lên")))
                        Request(wearing ? MountAction.Dismount : MountAction.Ride, 0);
                    buttonX += 152;
                }
                if (forgeable) DrawForgeButton(new Rect(buttonX, topY, 140, Row), forgeCost);
            }

            if (_window.TakeClose()) Close();
        }

        /// <summary>Every opened slot of <c>_selected</c> with its lock, the button that opens the next one, and the two
        /// rerolls — one for gold, one for gems.</summary>
        void DrawTraits(Rect area)
        {
            int i = _mounts.IndexOf(_selected);
            // _locksOf starts at 0, so the first owned mount drawn loads its saved bits.
            if (_locksOf != _selected) { _locks = _savedLocks[i]; _locksOf = _selected; }
            int opened = _opened[i];
            // Clamped to 1..8 because _traits holds exactly 8 lines per mount. This count drives
            // both the row loop and the lock cap.
            int mounts = Mathf.Clamp(_capacity[i], 1, 8);
            // Drops lock bits for slots that aren't open. With opened = 3 the mask is 0b111, so a
            // saved bit for slot 5 is cleared.
            _locks &= (1 << opened) - 1;
            int locked = MountRefine.LockCount(_locks);
            // Locking is capped two ways: by what the capacity allows, and so that at least one
            // opened line stays unlocked. For example, with 3 lines open at most 2 can be locked.
            bool canLock = locked < MountRefine.MaxLocksFor(mounts) && locked < opened - 1;

            float top = area.y;
            GUI.Label(new Rect(area.x, top, area.width, 20), Loc.T("Tẩy luyện"), _caption);
            // Shares the caption's row, right-aligned.
            GUI.Label(new Rect(area.x, top, area.width, 20), Loc.T("khoá tối đa ") + MountRefine.MaxLocksFor(mounts) + Loc.T(" dòng"), _count);
            top += 22f;
            for (int slot = 0; slot < mounts; slot++)
            {
                Rect row = new Rect(area.x, top, area.width, 24);
                if (slot < opened)
                {
                    MountTrait trait = _traits[i * 8 + slot];
                    bool was = (_locks & (1 << slot)) != 0;
                    bool enabled = GUI.enabled;
                    // A line that is already locked can always be unlocked. An unlocked line can
                    // only be locked while canLock holds.
                    GUI.enabled = enabled && (!trait.IsEmpty && (was || canLock));     // an empty slot has nothing to lock
                    bool now = GUI.Toggle(new Rect(row.x, row.y + 1, 64, row.height), was, Loc.T(" Khoá"));
                    GUI.enabled = enabled;
                    if (now != was) { _locks ^= 1 << slot; Request(MountAction.SetLocks, (ushort)_locks); }   // toggling sends the new lock bits at once
                    Rect label = new Rect(row.x + 70, row.y, row.width - 70, row.height);
                    if (trait.IsEmpty)
                        GUI.Label(label, Loc.T("Dòng ") + (slot + 1) + Loc.T(": chưa luyện"), _line);
                    else
                    {
                        // Each line in its quality's colour — gray, green, blue, purple, red.
                        _lineInk.normal.textColor = UiInk.OnPaper(QualityColors[Mathf.Clamp((int)trait.Quality, 0, QualityColors.Length - 1)]);
                        GUI.Label(label, trait.Describe() + (MountRefine.IsFull(trait) ? Loc.T(" (Đầy)") : ""), _lineInk);
                    }
                }
                else if (slot == opened)
                {
                    // The next slot opens for gems, one at a time, and only on a second press within a few seconds.
                    long price = MountRefine.UnlockGems(slot);
                    // Armed only for the mount that was pressed and only until the timer runs out.
                    // Selecting another mount shows the plain price again.
                    bool armed = _armedUnlock == _selected && Time.realtimeSinceStartup < _armedUnlockUntil;
                    if (UiButton.Draw(new Rect(row.x + 70, row.y, row.width - 70, row.height),
                        armed ? Loc.T("Bấm lần nữa để mở") : Loc.T("Mở dòng ") + (slot + 1) + " · " + Money.Format(price) + Loc.T(" ngọc")))
                    {
                        // Same four-second window as ConfirmSeconds, written as a literal here.
                        if (!armed) { _armedUnlock = _selected; _armedUnlockUntil = Time.realtimeSinceStartup + 4f; }
                        else { _armedUnlock = 0; Request(MountAction.Unlock, 0); }
                    }
                }
                else
                    GUI.Label(new Rect(row.x + 70, row.y, row.width - 70, row.height), Loc.T("Dòng ") + (slot + 1) + Loc.T(": mở dòng trước"), _line);
                top += TraitRow;
            }

            // Counted after this frame's toggles, so the reroll prices match the locks being sent.
            int lockedCount = MountRefine.LockCount(_locks);
            top += 6;
            float half = (area.width - 8) / 2;
            if (UiButton.Draw(new Rect(area.x, top, half, Row), Loc.T("Luyện · ") + Money.Format(MountRefine.GoldCost(lockedCount)) + Loc.T(" vàng")))
                Request(MountAction.Refine, (ushort)_locks);
            if (UiButton.Draw(new Rect(area.x + half + 8, top, half, Row), Loc.T("Luyện · ") + Money.Format(MountRefine.GemCost(lockedCount)) + Loc.T(" ngọc")))
                Request(MountAction.Refine, (ushort)(_locks | 256));
            // Under each button, its chance of rolling the top quality.
            top += 32;
            float note = (area.width - 8) / 2;
            GUI.Label(new Rect(area.x, top, note, 18), Loc.T("Truyền Thuyết ") + PerMille(false), _note);
            GUI.Label(new Rect(area.x + half + 8, top, note, 18), Loc.T("Truyền Thuyết ") + PerMille(true), _note);
        }

        /// <summary>Tenths of a percent, written as `0,1%`-style decimals — Vietnamese uses a comma as its decimal mark.</summary>
        static string PerMille(bool gems)
        {
            // 4 is the last of the five qualities that QualityColors has colours for.
            int value = MountRefine.QualityPerMille(4, gems);
            // Splits tenths of a percent into whole and tenth. 25 gives "2,5%", 30 gives "3%", 7
            // gives "0,7%".
            return value / 10 + (value % 10 != 0 ? "," + (value % 10) : "") + "%";
        }

        /// <summary>Holds a request for the game controller to pick up — the panel layer doesn't reach the session
        /// directly.</summary>
        void Request(MountAction action, ushort option)
        {
            // Only one request is held. A later press before the controller picks it up replaces
            // it. The mount is always the current selection.
            _hasRequest = true; _requestAction = action; _requestMount = _selected; _requestOption = option;
        }

        /// <summary>Hands the held request to the game controller once, then forgets it.</summary>
        public bool TakeRequest(out MountAction action, out ushort mount, out ushort option)
        {
            action = _requestAction; mount = _requestMount; option = _requestOption;
            bool had = _hasRequest;
            _hasRequest = false;
            return had;
        }

        /// <summary>The mount's rolled lines in slot order, joined. Empty for a mount not owned, or one with nothing
        /// rolled yet.</summary>
        string Summary(ushort mount)
        {
            int i = _mounts.IndexOf(mount);
            if (i < 0) return "";
            var sb = new StringBuilder();
            for (int slot = 0; slot < 8; slot++)
            {
                string line = _traits[i * 8 + slot].Describe();
                if (line.Length > 0) { if (sb.Length > 0) sb.Append(" · "); sb.Append(line); }
            }
            return sb.ToString();
        }

        /// <summary>Arms/confirms forging the selected mount from fragments — greyed while too few are held, and only on
        /// a second press within <see cref="ConfirmSeconds"/>.</summary>
        void DrawForgeButton(Rect rect, int cost)
        {
            if (_fragments < cost) { UiButton.Plain(rect, Loc.T("Ghép (") + _fragments + "/" + cost + ")"); return; }
            bool armed = _armedForge == _selected && Time.realtimeSinceStartup < _armedUntil;
            if (!UiButton.Draw(rect, armed ? Loc.T("Bấm lần nữa để ghép") : Loc.T("Ghép (") + cost + Loc.T(" mảnh)"))) return;
            // The first press only arms. Pressing a different mount re-arms for that one instead
            // of confirming.
            if (!armed) { _armedForge = _selected; _armedUntil = Time.realtimeSinceStartup + ConfirmSeconds; return; }
            _armedForge = 0;
            Request(MountAction.Forge, 0);
            // Overrides the id that Request just stored with _selected.
            _requestMount = ImageOf(_selected);     // forging keys by the IMAGE, not the entry — see `_images`
        }

        /// <summary>How many fragments it takes to forge <paramref name="mount"/> — false when fragments can't make it.</summary>
        static bool FragmentCost(ushort mount, out int cost)
        {
            cost = 0;
            return GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGetMountFragments(mount, out cost);
        }

        /// <summary>The mount image one entry bakes — see <see cref="_images"/>. An id the grid doesn't own just falls
        /// back to itself.</summary>
        ushort ImageOf(ushort key)
        {
            int i = _mounts.IndexOf(key);
            return i < 0 ? key : _images[i];
        }

        /// <summary>One entry's `#N` among the owned mounts that share its picture, in list order — 0 for an entry that
        /// is the only one with its picture, or one not owned.</summary>
        int CopyNumber(ushort key)
        {
            int i = _mounts.IndexOf(key);
            if (i < 0) return 0;
            ushort image = _images[i];
            int head = 0, serial = 0;
            for (int j = 0; j < _mounts.Count; j++)
            {
                if (_images[j] != image) continue;
                serial++;
                if (_mounts[j] == key) head = serial;
            }
            // Numbers only pictures owned more than once. Three owned mounts sharing a picture get
            // 1, 2 and 3 in list order. A lone one gets 0.
            return serial >= 2 ? head : 0;
        }

        /// <summary>One entry's display name — the mount's own image name plus its number.</summary>
        string NameOf(ushort key)
        {
            int copy = CopyNumber(key);
            return MountName(ImageOf(key)) + (copy > 0 ? " #" + copy : "");
        }

        void DrawPreview(Rect area)
        {
            Baked baked = BakedOf(ImageOf(_selected));
            if (baked == null) { GUI.Label(area, Loc.T("Đang tải hình…"), _dim); return; }

            // One walking loop, each frame held for its own duration, so the preview looks alive rather than stiff.
            float cycle = 0;
            for (int i = 0; i < baked.Seconds.Length; i++) cycle += baked.Seconds[i];
            // Picks the frame by elapsed time in the loop. With Seconds {0.2, 0.3, 0.2} the cycle
            // is 0.7. At moment 0.45 this passes frame 0 (0.2) and stops in frame 1 with 0.25
            // left.
            float moment = cycle > 0 ? Time.unscaledTime % cycle : 0;
            int frame = 0;
            // Stops at the last frame, so any leftover from rounding lands there instead of
            // running past the array.
            for (; frame < baked.Seconds.Length - 1; frame++)
            {
                if (moment < baked.Seconds[frame]) break;
                moment -= baked.Seconds[frame];
            }
            Texture2D tex = baked.Frames[frame];
            if (tex == null) return;

            // Scaled by the art's own density, centred, with the foot line 30 pt above the bottom of the preview.
            float scale = PreviewScale / Mathf.Max(1f, baked.PixelsPerPoint);
            float w = tex.width * scale, h = tex.height * scale;
            GUI.BeginGroup(area);
            // FootFromTop is in pixels, so it is scaled like the texture to put the foot row 30 pt
            // above the preview's bottom.
            GUI.DrawTexture(new Rect(area.width * 0.5f - w * 0.5f, area.height - 30 - baked.FootFromTop * scale, w, h), tex);
            GUI.EndGroup();
        }

        Baked BakedOf(ushort mount)
        {
            if (!_hasLook) return null;     // no look bound yet
            string key = _look.ToString();
            // The look's string form keys the whole cache. Any change destroys every baked sheet,
            // not just the one for this mount.
            if (key != _bakedLook) { Release(); _bakedLook = key; }     // the wearer's look changed — bake again
            if (_baked.TryGetValue(mount, out Baked found)) return found;
            var baked = new Baked();
            baked.Frames = PlayerAvatar.BakeRiding(_look, mount, out baked.Seconds, out baked.FootFromTop, out baked.PixelsPerPoint);
            // A failed bake is not cached, so it is tried again on every draw until it succeeds.
            if (baked.Frames == null) return null;      // unbaked this time — try again next draw
            _baked[mount] = baked;
            return baked;
        }

        void Release()
        {
            // Only bakes with non-null Frames are stored, so each entry here has a frames array.
            foreach (Baked b in _baked.Values)
                foreach (Texture2D f in b.Frames)
                    if (f != null) Object.Destroy(f);
            _baked.Clear();
        }

        static readonly Dictionary<ushort, ushort> Cards = new Dictionary<ushort, ushort>();
        static GoodsCatalog _cardsOf;

        /// <summary>The card item that shows a mount's picture — the first one the catalog lists, indexed once per
        /// catalog.</summary>
        static ushort CardOf(ushort mount)
        {
            if (!GoodsCatalog.IsLoaded) return 0;
            // Rebuilt whenever a different catalog instance is loaded, compared by reference.
            if (!ReferenceEquals(_cardsOf, GoodsCatalog.Current))
            {
                _cardsOf = GoodsCatalog.Current;
                Cards.Clear();
                foreach (GoodsDefinition g in _cardsOf.All())
                {
                    if (g.Use == null || g.Use.Kind != GoodsUseKind.Image) continue;
                    // The first card listed for a picture wins. Later ones are ignored.
                    if (Cards.ContainsKey(g.Use.MountSprite)) continue;
                    Cards[g.Use.MountSprite] = g.Id;
                }
            }
            // 0 when no card shows this mount's picture.
            return Cards.TryGetValue(mount, out ushort card) ? card : (ushort)0;
        }

        /// <summary>Public and static so other panels can show the same name for a mount.</summary>
        public static string MountName(ushort mount)
        {
            return GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGetMountName(mount, out string name) ? name : Loc.T("Thú ") + mount;
        }

        string TimeLeftOf(ushort mount)
        {
            int i = _mounts.IndexOf(mount);
            if (i < 0) return "";
            if (_endsAt[i] == 0f) return Loc.T("Vĩnh viễn");
            // Rounds up and never shows less than one minute. 90 s left reads "2 min", and a mount
            // past its time still reads "1 min" until the next Bind drops it.
            int minutes = Mathf.Max(1, Mathf.CeilToInt((_endsAt[i] - Time.realtimeSinceStartup) / 60f));
            // Days from two days up, then a day and hours, then hours and minutes, then minutes.
            if (minutes >= 60 * 24 * 2) return Loc.T("Còn ") + minutes / (60 * 24) + Loc.T(" ngày");
            if (minutes >= 60 * 24) return Loc.T("Còn 1 ngày ") + (minutes % (60 * 24)) / 60 + Loc.T(" giờ");
            if (minutes >= 60) return Loc.T("Còn ") + minutes / 60 + Loc.T(" giờ ") + minutes % 60 + Loc.T(" phút");
            return Loc.T("Còn ") + minutes + Loc.T(" phút");
        }

        void EnsureStyles()
        {
            // Built once, on the first draw, because GUI.skin is only usable inside the GUI pass.
            if (_caption != null) return;
            _caption = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 16 };
            _caption.normal.textColor = UiInk.Gold;
            _dim = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 13 };
            _dim.normal.textColor = UiInk.Dim;
            _onCell = new GUIStyle(_dim);
            _onCell.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            _count = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, fontSize = 13 };
            _count.normal.textColor = UiInk.Gold;
            _bonus = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, alignment = TextAnchor.UpperLeft };
            _bonus.normal.textColor = UiInk.Good;
            _line = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            _line.normal.textColor = UiInk.Text;
            _lineInk = new GUIStyle(_line) { fontStyle = FontStyle.Bold };
            _note = new GUIStyle(_dim) { fontSize = 11 };
        }
    }
}
