/*
 * An immediate-mode GUI panel that edits a loot filter: a working draft is edited through
 * checkboxes, steppers and preset buttons, and it is kept separate from the last saved filter. The
 * Save button only raises flags. A caller collects the draft through TakeSave, and the pending
 * state lasts until Apply delivers the next saved filter. Every frame, DrawContent stacks its
 * sections top to bottom, and each section returns the y where the next one starts. The same
 * content is drawn either inside the panel's own window (Open/Draw) or inside another host
 * (BeginEmbedded/DrawEmbedded/EndEmbedded). Marks judges slots against the saved filter, while the
 * preview judges bag slots against the draft, both using the level, role and base class from Bind.
 */
using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Items;
using Melbedor.Shared.Localization;
using UnityEngine;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// Cấu hình nhặt đồ: món rơi ra khớp ô đã tick sẽ tự bán lấy vàng thay vì vào túi.
    /// </summary>
    public sealed class LootFilterPanel : IPanel, ISessionScoped
    {
        /// <summary>
        /// Read through Loc.Array on each access. The entry count (five) sets the grid's column
        /// count and the bit positions used in every quality mask.
        /// </summary>
        private static string[] QualityNames { get { return Loc.Array(QualityNamesVi); } }
        private static readonly string[] QualityNamesVi = new string[] { Loc.N("Phổ Thông"), Loc.N("Ưu Tú"), Loc.N("Tinh Xảo"), Loc.N("Sử Thi"), Loc.N("Truyền Thuyết") };

        /// <summary>
        /// Indexed by the same quality column as QualityNames, so both arrays must keep the same
        /// length and order.
        /// </summary>
        private static readonly string[] QualityColors = new string[] { "#808080", "#09830C", "#0070C0", "#C800C8", "#D30E17" };

        public const int WindowId = 9140;
        private const float Width = 600f;
        private const float Pad = 14f;
        private const float Top = 34f;
        private const float Row = 28f;
        private const float LabelWidth = 110f;
        private const float IconSize = 28f;
        private const int PreviewIcons = 14;
        private const float Height = 516f;
        public const float EmbeddedWidth = 572f;
        public const float EmbeddedHeight = 468f;

        /// <summary>
        /// The screen height minus 65 px of fixed margins (2·12 + 23 + 18), clamped to the range
        /// 200–516. For example, a 480 px screen gives 415; 1000 gives 516; 200 gives 200.
        /// </summary>
        private float mBodyHeight
        {
            get
            {
                float screen = UiScale.Height - 2f * 12f - 23f - 18f;
                return UnityEngine.Mathf.Min(Height, UnityEngine.Mathf.Max(200f, screen));
            }
        }

        static GUIStyle _headerStyle;
        static GUIStyle _centered;
        static GUIStyle _rowLabel;
        static GUIStyle _wrap;
        static GUIStyle _tintWrap;

        private readonly UiWindow mWindow = new UiWindow(WindowId, Width, Height);

        /// <summary>
        /// mSaved is the last filter accepted through Apply, and Marks tests against it. mDraft is
        /// the copy that the controls change, and only it feeds the preview and TakeSave.
        /// </summary>
        private LootFilter           mSaved = LootFilter.Default;
        private LootFilter           mDraft = LootFilter.Default;
        private SlotView[] mBag = new SlotView[0];
        private int      mLevel = 1;
        private RoleId   mRole;
        private BaseClassId mBaseClass;
        /// <summary>
        /// Set when Save is clicked and cleared by the next Apply. While it is set, the Save button
        /// is disabled and shows "...".
        /// </summary>
        private bool     mWaiting;
        /// <summary>
        /// A one-shot flag set by the Save button and cleared by TakeSave.
        /// </summary>
        private bool     mHasSave;
        private Vector2  mScroll;
        private bool     mEmbedded;
        /// <summary>
        /// Reused across frames; DrawPreview clears and refills it on each draw.
        /// </summary>
        private readonly List<SlotView> mMatches = new List<SlotView>();

        /// <summary>
        /// Reopening throws away unsaved edits, because the draft is replaced by a fresh clone of
        /// the saved filter.
        /// </summary>
        public void Open()
        {
            mWindow.Visible = true;
            mWindow.Resize(Width, mBodyHeight);
            mWindow.PlaceCentredOnce(0f);
            mDraft = mSaved.Clone();
            mScroll = Vector2.zero;
        }
        public void Toggle()
        {
            if (Visible) Close();
            else         Open();
        }
        public void Close()
        {
            mWindow.Visible = false;
        }

        /// <summary>
        /// Also drops any pending save, so a TakeSave after this returns false.
        /// </summary>
        public void ResetForNewSession()
        {
            Close();
            mSaved = LootFilter.Default;
            mDraft = LootFilter.Default;
            mWaiting = false;
            mHasSave = false;
        }

        /// <summary>
        /// Because of operator precedence this reads (!Visible &amp;&amp; !mEmbedded) || mWaiting.
        /// An incoming filter replaces the draft only when nobody is editing it, or when a save is
        /// pending, so a confirmed save resets the draft to what was stored. A null filter falls
        /// back to the default.
        /// </summary>
        public void Apply(LootFilter filter)
        {
            mSaved = filter ?? LootFilter.Default;
            if (!Visible && !mEmbedded || mWaiting) mDraft = mSaved.Clone();
            mWaiting = false;
        }

        /// <summary>
        /// A null bag becomes empty, so the preview loop runs zero times. The other values are used
        /// as-is by Marks and the preview.
        /// </summary>
        public void Bind(SlotView[] bag, int level, RoleId role, BaseClassId baseClass)
        {
            mBag       = bag ?? new SlotView[0];
            mLevel     = level;
            mRole      = role;
            mBaseClass = baseClass;
        }

        /// <summary>Món này có bị tự bán không, theo bộ lọc đã lưu (không theo bản nháp đang chỉnh).</summary>
        public bool Marks(SlotView slot)
        {
            return LootFilterPreview.WouldSell(mSaved, slot, mLevel, mRole, mBaseClass);
        }

        /// <summary>
        /// The filter is always filled with a clone of the draft, but the return is true only once
        /// per Save click, so a caller can poll this every frame.
        /// </summary>
        public bool TakeSave(out LootFilter filter)
        {
            filter = mDraft.Clone();
            bool save = mHasSave; mHasSave = false;
            return save;
        }

        public string Name { get { return "loot-filter"; } }
        public bool Visible { get { return mWindow.Visible; } }
        public LootFilter Saved { get { return mSaved; } }

        public bool ContainsMouse(Vector2 mouse) { return mWindow.ContainsMouse(mouse); }
        public void BringToFront() { mWindow.BringToFront(); }

        public void Draw()
        {
            if (!mWindow.Visible) return;
            // Resizing on every frame lets the body follow changes in screen height while the
            // window stays open.
            mWindow.Resize(Width, mBodyHeight);
            mWindow.ClampToScreen();
            mWindow.BringToFront();
            mWindow.Draw(Loc.T("Cài đặt nhặt đồ"), DrawBody);
            mWindow.BringToFront();
        }

        private void DrawBody(int id)
        {
            float x = Pad;
            float w = mWindow.Width - 2f * Pad;
            float y = Top;
            // Scrolling turns on once the clamped height is more than half a pixel below the full
            // 516. The scroll view's content height is fixed at 482.
            bool scroll = mWindow.Height < Height - 0.5f;

            if (scroll)
                mScroll = TouchScroll.Begin(new Rect(0f, Top, mWindow.Width, mWindow.Height - Top), mScroll,
                    new Rect(0f, Top, mWindow.Width, 482f));
            DrawContent(x, y, w, closeButton: true);
            if (scroll) TouchScroll.End(true);

            // Checked after the content is drawn, so the content's own Close button and the
            // window's close both end in Close.
            if (mWindow.TakeClose()) Close();
            UiWindow.DragBar();
        }

        private void DrawContent(float x, float y, float w, bool closeButton)
        {
            GUI.Label(new Rect(x, y, w, 40f),
                Loc.T("Món rơi ra khớp ô đã tick sẽ TỰ BÁN lấy vàng (đúng giá bán cho NPC), không vào túi."), Wrap());
            y += 42f;

            y = DrawGrid(x, y, w);
            y = DrawExtras(x, y + 6f, w);
            y = DrawPotions(x, y, w);
            y = DrawAlwaysKept(x, y, w);
            y = DrawPreview(x, y, w);
            DrawButtons(x, y, w, closeButton);
        }

        /// <summary>
        /// Entering embedded mode resets the draft from the saved filter. Until EndEmbedded, Apply
        /// leaves the draft alone unless a save is pending.
        /// </summary>
        public void BeginEmbedded() { mEmbedded = true; mDraft = mSaved.Clone(); }
        public void EndEmbedded() { mEmbedded = false; }
        public void DrawEmbedded(float x, float y, float w) { DrawContent(x, y, w, closeButton: false); }

        // ---------------------------------------------------------------- LƯỚI 5x3

        private float DrawGrid(float x, float y, float w)
        {
            // Each quality column shares the width left after the row labels. In the standalone
            // window, w = 600 − 28 = 572, so cell = (572 − 110) / 5 = 92.4.
            float cell = (w - LabelWidth) / QualityNames.Length;
            Color prev = GUI.color;

            for (int q = 0; q < QualityNames.Length; q++)
            {
                GUI.color = Ink(q);
                GUI.Label(new Rect(x + LabelWidth + q * cell, y, cell, 26f), QualityNames[q], Header());
            }
            GUI.color = prev;
            y += 26f;

            // Each row is a bitmask in which bit q means "sell items of quality column q".
            mDraft.SellEquipment  = GridRow(x, y, cell, Loc.T("Trang bị"),  mDraft.SellEquipment);
            y += Row;
            mDraft.SellMaterials  = GridRow(x, y, cell, Loc.T("Nguyên liệu"),  mDraft.SellMaterials);
            y += Row;
            mDraft.SellGems       = GridRow(x, y, cell, Loc.T("Ngọc"),    mDraft.SellGems);
            y += Row;

            // Potions have no quality split, so a single checkbox sits under the first column.
            GUI.Label(new Rect(x, y, LabelWidth, Row), Loc.T("Thuốc hồi"), RowLabel());
            mDraft.SellPotions = Check(new Rect(x + LabelWidth, y, cell, Row), mDraft.SellPotions);
            y += Row;

            return y;
        }

        /// <summary>
        /// Draws a 22×22 toggle centred in the cell, rounded to whole pixels to keep it crisp.
        /// </summary>
        private static bool Check(Rect cell, bool on)
        {
            return GUI.Toggle(new Rect(Mathf.Round(cell.center.x - 11f),
                                       Mathf.Round(cell.center.y - 11f), 22f, 22f),
                              on, GUIContent.none);
        }

        /// <summary>
        /// Columns where QualityAlwaysKept is true show a dimmed label and no toggle, so their
        /// incoming bit passes through unchanged. A click flips one bit with XOR. For example, mask
        /// 0b00101 with column 1 clicked becomes 0b00111.
        /// </summary>
        private static int GridRow(float x, float y, float cell, string label, int mask)
        {
            GUI.Label(new Rect(x, y, LabelWidth, Row), label, RowLabel());

            for (int q = 0; q < QualityNames.Length; q++)
            {
                Rect r = new Rect(x + LabelWidth + q * cell, y, cell, Row);

                if (LootFilter.QualityAlwaysKept(q))
                {
                    Color prev = GUI.color;
                    GUI.color = UiInk.Dim;
                    GUI.Label(r, Loc.T("Giữ"), Centered());
                    GUI.color = prev;
                    continue;
                }

                bool on = (mask & (1 << q)) != 0;
                bool next = Check(r, on);
                if (next != on) mask ^= 1 << q;
            }
            return mask;
        }

        private float DrawExtras(float x, float y, float w)
        {
            mDraft.SellUnusableEquipment = GUI.Toggle(new Rect(x, y, w, 24f),
                mDraft.SellUnusableEquipment, Loc.T(" Bán trang bị nghề mình không dùng được"));
            y += Row;

            // A SellBelowLevelGap of 0 means off. Turning the option on picks the second entry of
            // LevelGapChoices as the starting gap.
            bool below = mDraft.SellBelowLevelGap > 0;
            bool nextBelow = GUI.Toggle(new Rect(x, y, 270f, 24f), below, Loc.T(" Bán trang bị kém cấp mình quá"));
            if (nextBelow != below)
                mDraft.SellBelowLevelGap = nextBelow ? LootFilter.LevelGapChoices[1] : 0;

            float bx = x + 270f + 6f;
            // The gap buttons stay disabled until the toggle is on. The selected gap is tinted
            // gold.
            GUI.enabled = nextBelow;
            foreach (int g in LootFilter.LevelGapChoices)
            {
                Color c = GUI.color;
                if (mDraft.SellBelowLevelGap == g) GUI.color = UiInk.Gold;
                if (UiButton.Exact(new Rect(bx, y - 2f, 44f, 26f), g.ToString())) mDraft.SellBelowLevelGap = g;
                GUI.color = c;
                bx += 48f;
            }
            GUI.enabled = true;
            GUI.Label(new Rect(bx + 2f, y - 2f, 40f, 28f), Loc.T("cấp"), RowLabel());
            // Advances by Top (34) rather than Row, which leaves a little extra space below the
            // gap buttons.
            y += Top;

            return y;
        }

        private float DrawPotions(float x, float y, float w)
        {
            GUI.Label(new Rect(x, y, 200f, 28f), Loc.T("Tự đánh uống bình khi dưới:"), RowLabel());

            mDraft.HpPotionPercent = Stepper(x + 205f, y, "HP", mDraft.HpPotionPercent);
            mDraft.MpPotionPercent = Stepper(x + 205f + 175f, y, "MP", mDraft.MpPotionPercent);

            return y + Row + 6f;
        }

        /// <summary>
        /// Each click moves the value by 5 and passes it through ClampPotionPercent. A value of 0
        /// is shown as the off label instead of "0%".
        /// </summary>
        private static int Stepper(float x, float y, string label, int percent)
        {
            GUI.Label(new Rect(x, y, 30f, 28f), label, RowLabel());
            if (UiButton.Exact(new Rect(x + 30f, y, 30f, 26f), "−")) percent = LootFilter.ClampPotionPercent(percent - 5);

            Color prev = GUI.color;
            GUI.color = UiInk.Text;
            GUI.Label(new Rect(x + 62f, y, 54f, 28f),
                percent == 0 ? Loc.T("Tắt") : percent + "%", Centered());
            GUI.color = prev;

            if (UiButton.Exact(new Rect(x + 118f, y, 30f, 26f), "+")) percent = LootFilter.ClampPotionPercent(percent + 5);
            return percent;
        }

        /// <summary>
        /// Static text only; it does not read the filter.
        /// </summary>
        private static float DrawAlwaysKept(float x, float y, float w)
        {
            Color prev = GUI.color;
            GUI.color = UiInk.Good;
            GUI.Label(new Rect(x, y, w, 40f),
                Loc.T("Luôn giữ (không bao giờ tự bán): Truyền Thuyết ·Đồ sự kiện & Rương Ngọc · Nhiệm vụ · Thiên Thư · Rương / thẻ / mảnh."),
                TintWrap());
            GUI.color = prev;
            return y + 44f;
        }

        /// <summary>
        /// Uses the draft, not the saved filter, so the preview reacts to unsaved ticks. Gold is
        /// summed as a long across all matching slots.
        /// </summary>
        private float DrawPreview(float x, float y, float w)
        {
            mMatches.Clear();
            long gold = 0;
            for (int i = 0; i < mBag.Length; i++)
            {
                if (!LootFilterPreview.WouldSell(mDraft, mBag[i], mLevel, mRole, mBaseClass)) continue;
                mMatches.Add(mBag[i]);
                gold += LootFilterPreview.SellValue(mBag[i]);
            }

            // The message has three cases: a default draft, a draft with no matches in the bag,
            // and a draft with matches, where the count and total gold are shown.
            string text = mDraft.IsDefault
                ? Loc.T("Chưa tick ô nào — mọi món rơi ra đều vào túi như thường.")
                : mMatches.Count == 0
                    ? Loc.T("Trong túi hiện chưa có món nào khớp — từ giờ món rơi khớp ô đã tick sẽ tự bán.")
                    : Loc.T("Trong túi đang có ") + mMatches.Count + Loc.T(" món như vậy (~") + Money.Format(gold)
                      + Loc.T(" vàng). Món đã nằm trong túi không bị bán — chỉ món rơi ra từ giờ.");
            GUI.Label(new Rect(x, y, w, 40f), text, Wrap());
            y += 42f;

            float ix = x;
            // At most 14 icons are shown, and the rest are summed up. For example, 20 matches give
            // 14 icons followed by "+6". A slot with no sprite still takes its icon space.
            int shown = Mathf.Min(mMatches.Count, PreviewIcons);
            for (int i = 0; i < shown; i++)
            {
                Sprite glyph = ItemView.Icon(mMatches[i]);
                if (glyph != null) ItemView.DrawIcon(new Rect(ix, y, IconSize, IconSize), glyph, 0f);
                ix += IconSize + 4f;
            }
            if (mMatches.Count > shown)
                GUI.Label(new Rect(ix + 2f, y, 60f, IconSize), "+" + (mMatches.Count - shown), RowLabel());

            return y + IconSize + 6f;
        }

        // ------------------------------------------------------------------ NÚT

        private void DrawButtons(float x, float y, float w, bool closeButton)
        {
            // Three equal buttons with two 6 px gaps between them. Presets replace the whole
            // draft, but KeepPotions carries over the current potion thresholds.
            float wb = (w - 12f) / 3f;
            if (UiButton.Plain(new Rect(x,                  y, wb, 28f), Loc.T("Giữ hết"))) mDraft = KeepPotions(LootFilter.KeepAll);
            if (UiButton.Plain(new Rect(x + wb + 6f,        y, wb, 28f), Loc.T("Bán đồ Phổ Thông"))) mDraft = KeepPotions(LootFilter.SellCommon);
            if (UiButton.Plain(new Rect(x + (wb + 6f) * 2f, y, wb, 28f), Loc.T("Giữ đồ tốt cho nghề mình"))) mDraft = KeepPotions(LootFilter.KeepGoodForMe);
            y += 36f;

            // Save is enabled only when the draft differs from the saved filter and no save is
            // pending. Clicking it raises both flags for TakeSave and Apply to clear.
            bool changed = !mDraft.SameAs(mSaved);
            GUI.enabled = changed && !mWaiting;
            if (UiButton.Draw(new Rect(x, y, 140f, 30f), mWaiting ? "..." : Loc.T("Lưu")))
            {
                mHasSave = true;
                mWaiting = true;
            }
            GUI.enabled = true;

            // "Saved" appears only when the draft matches the saved filter and nothing is pending.
            if (!changed && !mWaiting)
            {
                Color prev = GUI.color;
                GUI.color = UiInk.Dim;
                GUI.Label(new Rect(x + 150f, y, 160f, 30f), Loc.T("Đã lưu."), RowLabel());
                GUI.color = prev;
            }

            if (closeButton && UiButton.Draw(new Rect(x + w - 100f, y, 100f, 30f), Loc.T("Đóng"))) Close();
        }

        /// <summary>
        /// Writes the draft's HP and MP percents into the given preset object and returns that same
        /// object.
        /// </summary>
        private LootFilter KeepPotions(LootFilter preset)
        {
            preset.HpPotionPercent = mDraft.HpPotionPercent;
            preset.MpPotionPercent = mDraft.MpPotionPercent;
            return preset;
        }

        /// <summary>
        /// A colour string that fails to parse falls back to white before UiInk.OnPaper adjusts it.
        /// </summary>
        private static Color Ink(int quality)
        {
            Color c;
            if (!ColorUtility.TryParseHtmlString(QualityColors[quality], out c)) c = Color.white;
            return UiInk.OnPaper(c);
        }

        /// <summary>
        /// Each style is built on first use and then cached. GUI.skin can only be read during
        /// Unity's GUI pass, so the styles cannot be made in field initialisers.
        /// </summary>
        private static GUIStyle Header()
        {
            if (_headerStyle != null) return _headerStyle;
            _headerStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false, fontStyle = FontStyle.Bold, fontSize = 13 };
            // White text lets the GUI.color tint set by the caller decide the final colour, since
            // Unity multiplies the two.
            _headerStyle.normal.textColor = Color.white;
            return _headerStyle;
        }

        private static GUIStyle Centered()
        {
            if (_centered != null) return _centered;
            _centered = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            _centered.normal.textColor = Color.white;
            return _centered;
        }

        private static GUIStyle RowLabel()
        {
            if (_rowLabel != null) return _rowLabel;
            // Keeps the skin's own text colour, unlike the styles that force white for tinting.
            _rowLabel = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            return _rowLabel;
        }

        private static GUIStyle Wrap()
        {
            if (_wrap != null) return _wrap;
            _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
            return _wrap;
        }

        private static GUIStyle TintWrap()
        {
            if (_tintWrap != null) return _tintWrap;
            _tintWrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
            _tintWrap.normal.textColor = Color.white;
            return _tintWrap;
        }
    }
}
