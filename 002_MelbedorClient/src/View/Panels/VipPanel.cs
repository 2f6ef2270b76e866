/*
 * Draws the VIP panel with immediate-mode GUI: the player's current tier, progress toward the next
 * tier, and the perks and rewards of one tier chosen by the player, all taken from a
 * server-supplied VipDto. A controller pushes state in through SetLoading, SetVip and SetError. It
 * polls one-shot requests through TakeOpened, TakeRetry and TakeTopUp, which Open and the buttons
 * in Draw raise and each Take call clears. Until data arrives, Draw shows either a loading line or
 * an error with a retry button. After that it draws a header band and then an inset pane for the
 * tier held in _shown, which two arrows step through the range 1..maxLevel. GUIStyles are built
 * once from GUI.skin.label on first use and kept in static fields shared by every instance.
 */
using System;
using UnityEngine;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Vip;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// Bảng VIP: đẳng cấp hiện tại, tiến độ nạp, và đặc quyền + thưởng của từng tầng do server quyết.
    /// </summary>
    public sealed class VipPanel : IFramedPanel, IPanel, ISessionScoped
    {
        static readonly Color BarBack = new Color(0f, 0f, 0f, 0.6f);
        static readonly Color BarFill = new Color(0.95f, 0.75f, 0.2f);
        static readonly Color GoldColor = UiInk.Gold;
        static readonly Color Good = UiInk.Good;
        static readonly Color Bad = UiInk.Bad;
        static readonly Color Dim = UiInk.Dim;

        /// <summary>
        /// Width and Height are upper limits only; Bounds shrinks the panel to fit the safe area.
        /// </summary>
        const float Width = 520f;
        const float Height = 500f;
        const float Pad = 16f;
        const float Line = 24f;
        const float BarHeight = 16f;
        const float RewardRow = 44f;
        const float IconSize = 40f;

        bool _visible;
        VipDto _vip;
        string _error = "";
        /// <summary>
        /// _shown is the tier shown in the lower pane and is separate from _vip.level; 0 means not
        /// chosen yet.
        /// </summary>
        int _shown;
        Vector2 _scroll;
        /// <summary>
        /// _opened is raised by Open and consumed by TakeOpened. _wantRetry and _wantTopUp are
        /// raised by button clicks in Draw and consumed by the matching Take methods.
        /// </summary>
        bool _opened;
        bool _wantRetry;
        bool _wantTopUp;

        // ---------------------------------------------------------------
        // IPanel
        // ---------------------------------------------------------------

        public string Name { get { return "vip"; } }
        public bool Visible { get { return _visible; } }

        public void Open()
        {
            _visible = true;
            _opened = true;
            _scroll = Vector2.zero;
            // Without data, _shown stays 0, and SetVip later replaces it because 0 is below 1.
            _shown = _vip != null ? VipProgress.DefaultShownLevel(_vip) : 0;
        }

        public void Close()
        {
            _visible = false;
            // Pending retry and top-up requests are dropped on close, so a click cannot act after
            // the panel is gone.
            _wantRetry = false;
            _wantTopUp = false;
        }

        public void Toggle() { if (_visible) Close(); else Open(); }

        public void ResetForNewSession()
        {
            // Close comes first so the pending flags are cleared too; the data, error and chosen
            // tier are then forgotten so the next session starts at the loading view.
            Close();
            _vip = null;
            _error = "";
            _shown = 0;
            _opened = false;
        }

        // ---------------------------------------------------------------
        // Điều khiển từ controller
        // ---------------------------------------------------------------

        public void SetLoading() { _error = ""; }

        public void SetVip(VipDto vip)
        {
            _vip = vip;
            _error = "";
            if (vip == null) return;
            // A tier already chosen inside 1..maxLevel survives a data refresh, so the view does
            // not jump. Zero or out-of-range values fall back to the default, for example after
            // Open ran with no data, or when maxLevel shrank.
            if (_shown < 1 || _shown > vip.maxLevel)
                _shown = VipProgress.DefaultShownLevel(vip);
        }

        /// <summary>
        /// While _vip is null, a non-empty error replaces the loading text and adds a retry button.
        /// With data present, it is shown as one line at the bottom of the tier pane instead.
        /// </summary>
        public void SetError(string error) { _error = error ?? ""; }

        /// <summary>Panel vừa được mở — để controller tải dữ liệu một lần.</summary>
        public bool TakeOpened()
        {
            // True at most once per Open, and only if the panel is still visible when polled;
            // opening and closing before the controller polls yields false.
            bool r = _opened && _visible;
            _opened = false;
            return r;
        }

        public bool TakeRetry()
        {
            // Same one-shot pattern as TakeOpened: reading the flag clears it.
            bool r = _wantRetry;
            _wantRetry = false;
            return r;
        }

        /// <summary>Vừa bấm Nạp ngọc — để controller mở phần nạp.</summary>
        public bool TakeTopUp()
        {
            bool r = _wantTopUp;
            _wantTopUp = false;
            return r;
        }

        // ---------------------------------------------------------------
        // IFramedPanel — khung UiFrame như mọi panel có đổ bóng
        // ---------------------------------------------------------------

        public Rect Bounds
        {
            get
            {
                Rect safe = HudLayout.Safe;
                // For a safe area 400 wide, w = min(520, 384) = 384, leaving 8 px on each side.
                // Vertically, 35% of the leftover goes above the panel: with safe height 800, h =
                // 500 and the top sits 105 px below safe.y.
                float w = Mathf.Min(Width, safe.width - 16f);
                // Màn hình nhỏ thì bảng co lại theo vùng an toàn.
                float h = Mathf.Min(Height, safe.height - 8f);
                return new Rect(
                    safe.x + (safe.width - w) * 0.5f,
                    safe.y + (safe.height - h) * 0.35f,
                    w,
                    h);
            }
        }

        /// <summary>
        /// Returns false while hidden, so input outside an open panel is not claimed.
        /// </summary>
        public bool ContainsMouse(Vector2 mouse) { return _visible && Bounds.Contains(mouse); }

        // Chỉ có một bảng, không cần đổi thứ tự vẽ.
        public void BringToFront() { }

        // ---------------------------------------------------------------
        // Vẽ — đầu bảng ở trên, đặc quyền + thưởng của tầng đang xem bên dưới
        // ---------------------------------------------------------------

        public void Draw()
        {
            if (!_visible) return;

            Rect rect = Bounds;
            UiFrame.Paint(rect, Loc.T("Đặc quyền VIP"));
            // UiFrame.Close reports a click on the frame's close button, which hides the panel
            // during this same Draw call.
            if (UiFrame.Close(rect)) Close();
            // Vừa bấm đóng thì thôi không vẽ tiếp.
            if (!_visible) return;

            Rect body = UiFrame.Body(rect);
            float x = body.x;
            float y = body.y;
            float w = body.width;

            // Each tinted label below restores this colour, so GUI.color leaves Draw as it
            // entered. The early returns happen after such restores.
            Color prev = GUI.color;

            // Chưa có dữ liệu (đang tải, hoặc tải lỗi).
            if (_vip == null)
            {
                if (_error.Length > 0)
                {
                    GUI.color = Bad;
                    GUI.Label(new Rect(x, y, w, RewardRow), _error, Wrap());
                    GUI.color = prev;
                    // The retry button sits 48 px down, just under the 44 px error area, and only
                    // raises a flag for the controller.
                    if (UiButton.Draw(new Rect(x, y + 48f, 90f, 26f), Loc.T("Thử lại"))) _wantRetry = true;
                }
                else
                {
                    GUI.color = Dim;
                    GUI.Label(new Rect(x, y, w, Line), Loc.T("Đang tải…"), Plain());
                    GUI.color = prev;
                }
                return;
            }

            // ---- Đầu bảng: huy hiệu / đẳng cấp / thanh tiến độ / gợi ý / Nạp ngọc ----

            GUI.color = GoldColor;
            GUI.Label(new Rect(x, y, LogoWidth, 84f), "VIP", Logo());
            GUI.color = prev;

            float left = x + LogoWidth + 8f;
            // Text column width between the logo and the top-up button: w − 100 − 8 − 92 − 10. For
            // w = 488 this is 278 px.
            float textW = w - LogoWidth - 8f - TopUpWidth - 10f;
            GUI.color = UiInk.Text;
            GUI.Label(new Rect(left, y + 2f, 84f, Line), Loc.T("Đẳng cấp:"), MiddleLeft());
            GUI.color = GoldColor;
            // The first 86 px of the column hold the "level" caption, and the badge takes the
            // rest.
            GUI.Label(new Rect(left + 86f, y + 2f, textW - 86f, Line), VipProgress.Badge(_vip.level), MiddleLeft());
            GUI.color = prev;

            DrawBar(new Rect(left, y + Line + 8f, textW, BarHeight),
                VipProgress.Fraction(_vip), VipProgress.BarLabel(_vip));

            GUI.color = Dim;
            GUI.Label(new Rect(left, y + Line + BarHeight + 14f, textW, Line), VipProgress.Hint(_vip), MiddleLeft());
            GUI.color = prev;

            if (UiButton.Draw(new Rect(x + w - TopUpWidth, y + 14f, TopUpWidth, RewardRow), Loc.T("Nạp ngọc")))
                _wantTopUp = true;

            // TopBand (92 px) is the fixed header height; everything after belongs to the tier
            // pane.
            y += TopBand;

            VipLevelDto shown = LevelShown();
            // Null when levels is missing or no entry carries the level in _shown. In that case
            // only the header is drawn.
            if (shown == null) return;

            Rect pane = new Rect(x, y, w, body.yMax - y);
            UiFrame.Inset(pane);

            float py = pane.y + 8f;
            GUI.color = GoldColor;
            GUI.Label(new Rect(pane.x, py, pane.width, 28f), "VIP " + shown.level + Loc.T(" — Đặc quyền"), Big());
            py += 30f;

            // Green when the tier's reward is marked granted, dim otherwise. The status text comes
            // from VipProgress.RewardState.
            GUI.color = shown.granted ? Good : Dim;
            GUI.Label(new Rect(pane.x + ArrowRoom, py, pane.width - ArrowRoom * 2f, Line), VipProgress.RewardState(_vip, shown), Center());
            GUI.color = prev;
            py += 30f;

            // Perks first unlocked at this tier are bulleted one per line. Their wrapped height is
            // measured with CalcHeight so the rewards start right below them.
            string[] fresh = VipPerks.NewAt(shown.level);
            if (fresh.Length > 0)
            {
                string text = "• " + string.Join("\n• ", fresh);
                float even = pane.width - ArrowRoom * 2f;
                float ph = Wrap().CalcHeight(new GUIContent(text), even);
                GUI.color = GoldColor;
                GUI.Label(new Rect(pane.x + ArrowRoom, py, even, ph), text, Wrap());
                GUI.color = prev;
                py += ph + 6f;
            }

            // reserved is the lower edge available for rewards. An error steals one 24 px row at
            // the bottom, and Mathf.Max keeps the reward area non-negative if the perks overflow
            // the pane.
            float reserved = pane.yMax - 8f;
            if (_error.Length > 0) reserved -= Line;
            DrawRewards(new Rect(pane.x + ArrowRoom, py, pane.width - ArrowRoom * 2f, Mathf.Max(0f, reserved - py)), shown);

            if (_error.Length > 0)
            {
                GUI.color = Bad;
                GUI.Label(new Rect(pane.x + ArrowRoom, reserved, pane.width - ArrowRoom * 2f, Line), _error, Plain());
                GUI.color = prev;
            }

            // Mũi tên hai bên để chuyển tầng đang xem.
            if (Arrow(new Rect(pane.x + 6f, pane.center.y - 22f, 28f, RewardRow), 2, _shown > 1))
                Show(_shown - 1);
            // The left arrow works only above tier 1 and the right arrow only below maxLevel.
            // Directions 2 and 3 are passed straight to UiShape.Triangle.
            if (Arrow(new Rect(pane.xMax - 34f, pane.center.y - 22f, 28f, RewardRow), 3, _shown < _vip.maxLevel))
                Show(_shown + 1);
        }

        static bool Arrow(Rect rect, int direction, bool enabled)
        {
            // The click area is an invisible GUIStyle.none button. A disabled arrow never calls
            // GUI.Button, so it cannot report a press, and it is painted at 25% alpha.
            bool pressed = enabled && GUI.Button(rect, GUIContent.none, GUIStyle.none);
            Color c = new Color(GoldColor.r, GoldColor.g, GoldColor.b, enabled ? 1f : 0.25f);
            UiShape.Triangle(new Rect(rect.x + 4f, rect.y + 8f, rect.width - 8f, rect.height - 16f), c, direction);
            return pressed;
        }

        // ---------------------------------------------------------------
        // Đầu bảng — chữ "VIP" lớn và các kích thước cố định
        // ---------------------------------------------------------------

        const float TopBand = 92f;
        const float LogoWidth = 100f;
        const float TopUpWidth = 92f;
        const float ArrowRoom = 40f;

        static GUIStyle _logo;

        static GUIStyle Logo()
        {
            if (_logo != null) return _logo;
            // Overflow clipping keeps the 40-pt bold italic "VIP" from being cut off inside its
            // 100×84 rect.
            _logo = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 40, fontStyle = FontStyle.BoldAndItalic, wordWrap = false, clipping = TextClipping.Overflow };
            _logo.normal.textColor = Color.white;
            return _logo;
        }

        static GUIStyle _middleLeft;

        static GUIStyle MiddleLeft()
        {
            if (_middleLeft != null) return _middleLeft;
            _middleLeft = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
            _middleLeft.normal.textColor = Color.white;
            return _middleLeft;
        }

        // ---------------------------------------------------------------
        // Tầng đang xem và danh sách thưởng
        // ---------------------------------------------------------------

        VipLevelDto LevelShown()
        {
            // Matches on each entry's level field rather than the array index, so the levels array
            // need not be ordered or contiguous.
            if (_vip.levels == null) return null;
            for (int i = 0; i < _vip.levels.Length; i++)
                if (_vip.levels[i].level == _shown) return _vip.levels[i];
            return null;
        }

        void Show(int level)
        {
            _shown = level;
            // The scroll offset is reset so the new tier's reward list starts at its top.
            _scroll = Vector2.zero;
        }

        // Vàng / ngọc / vật phẩm — mỗi món một dòng, có icon khi tra được.
        void DrawRewards(Rect area, VipLevelDto level)
        {
            int itemCount = level.items != null ? level.items.Length : 0;
            // Gold and gems take one row each only when positive, and each item adds a row. For
            // example, gold 500, gems 0 and 3 items give 4 rows × 44 = 176 px. In a 150 px area
            // that scrolls, and the rows narrow by 18 px for the scrollbar.
            int rows = (level.gold > 0 ? 1 : 0) + (level.gems > 0 ? 1 : 0) + itemCount;
            float content = rows * RewardRow;
            // The 0.5 px tolerance keeps content that exactly fits from turning on scrolling
            // through float rounding.
            bool scrollable = content > area.height + 0.5f;
            float barWidth = scrollable ? area.width - 18f : area.width;

            Color prev = GUI.color;
            if (scrollable)
                _scroll = TouchScroll.Begin(area, _scroll, new Rect(area.x, area.y, barWidth, content));

            float ry = area.y;
            if (level.gold > 0)
            {
                // The boolean picks the currency icon: true for gold here, false for gems below.
                UiMoney.Left(new Rect(area.x, ry, barWidth, RewardRow), true, "×" + Money.Format(level.gold));
                ry += RewardRow;
            }
            if (level.gems > 0)
            {
                UiMoney.Left(new Rect(area.x, ry, barWidth, RewardRow), false, "×" + Money.Format(level.gems));
                ry += RewardRow;
            }

            for (int i = 0; i < itemCount; i++)
            {
                VipItemDto item = level.items[i];
                string name;
                Sprite icon;
                Resolve(item.key, out name, out icon);

                // A 40×40 slot offset 2 px down is vertically centred in the 44 px row.
                Rect mini = new Rect(area.x, ry + 2f, 40f, 40f);
                UiSkin.DrawSlot(mini);
                ItemView.DrawIcon(mini, icon);
                GUI.color = UiInk.Text;
                GUI.Label(new Rect(mini.xMax + 8f, ry, barWidth - IconSize - 8f, RewardRow), name + " ×" + item.count, MiddleLeft());
                GUI.color = prev;
                ry += RewardRow;
            }

            if (scrollable)
                TouchScroll.End();
        }

        /// <summary>
        /// Tra tên + icon của một mã vật phẩm: thử đá quý, rồi vũ khí, rồi item. Không thấy thì
        /// trả chính mã làm tên và không icon — vẫn hiện được, chỉ xấu đi một chút.
        /// </summary>
        internal static void Resolve(string key, out string name, out Sprite icon)
        {
            // The raw key is the fallback name. Catalogs are tried in order (goods, then weapons,
            // then items), catalogs not yet loaded are skipped, and the first match wins.
            name = key;
            icon = null;
            int iconId = 0;
            GoodsDefinition gd;
            if (GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGet(key, out gd))
            {
                name = gd.DisplayName;
                iconId = gd.IconId;
            }
            else
            {
                WeaponDefinition wd;
                if (WeaponCatalog.IsLoaded && WeaponCatalog.Current.TryGet(key, out wd))
                {
                    name = wd.DisplayName;
                    iconId = wd.IconId;
                }
                else
                {
                    ItemDefinition d;
                    if (ItemCatalog.IsLoaded && ItemCatalog.Current.TryGet(key, out d))
                    {
                        name = d.DisplayName;
                        iconId = d.IconId;
                    }
                }
            }
            // Only a positive icon id loads a sprite; otherwise icon stays null.
            if (iconId > 0) icon = ArtLibrary.Sprite("Icon/Item", iconId);
        }

        // Thanh tiến độ bo tròn: nền tối, phần đã đạt màu vàng, chữ tiến độ ở giữa
        static void DrawBar(Rect rect, float fraction, string label)
        {
            Color prev = GUI.color;
            // A corner radius of half the height turns the bar and the fill into pill shapes.
            float radius = rect.height * 0.5f;
            Vector4 round = new Vector4(radius, radius, radius, radius);

            UiShape.Rounded(rect, BarBack, round);

            fraction = Mathf.Clamp01(fraction);
            // With a 278 px bar, a fraction of 0.4 fills 111.2 px. The fill is skipped while
            // narrower than the 16 px height, that is below about 5.8% here.
            float drew = rect.width * fraction;
            // Phần đã đạt ngắn hơn chiều cao thanh thì không vẽ, tránh bo tròn méo.
            if (drew >= rect.height)
                UiShape.Rounded(new Rect(rect.x, rect.y, drew, rect.height), BarFill, round);

            GUI.color = prev;
            // The label rect extends 4 px above and below the thin bar so its text is not clipped.
            GUI.Label(new Rect(rect.x, rect.y - 4f, rect.width, rect.height + 8f), label, BarText());

            // The sparkle is drawn only during Repaint, since immediate-mode GUI also calls Draw
            // for layout and input events, and never at zero progress.
            if (fraction <= 0f || Event.current.type != EventType.Repaint) return;

            // Đốm sáng nhấp nháy ở đầu thanh, kèm vài hạt bụi bay ngược lại.
            float now = Time.unscaledTime;
            // The tip is at least one radius in, so even when the fill is skipped the glow sits
            // inside the rounded end.
            Vector2 tip = new Vector2(rect.x + Mathf.Max(drew, radius), rect.center.y);
            // Each sine lies in −1..1, so pulse ranges from 0.70 to 1.00, and the outer two glow
            // dots breathe with it.
            float pulse = 0.85f + 0.15f * Mathf.Sin(now * 13f) * Mathf.Sin(now * 7.3f);

            UiShape.Dot(tip, rect.height * 3.4f * pulse, new Color(1f, 0.75f, 0.25f, 0.55f));
            UiShape.Dot(tip, rect.height * 2.2f * pulse, new Color(1f, 0.92f, 0.6f, 0.9f));
            UiShape.Dot(tip, rect.height * 1.2f, Color.white);
            for (int i = 0; i < 5; i++)
            {
                float speed = 1.1f + i * 0.23f;
                // Each of the five particles loops t from 0 to 1, at speeds 1.1 to 2.02 per second
                // and with phases staggered by 0.37.
                float t = Mathf.Repeat(now * speed + i * 0.37f, 1f);
                // Mỗi vòng đời hạt lấy một hướng bay mới.
                float dir = (i * 1.7f + Mathf.Floor(now * speed + i * 0.37f) * 2.4f) % 3.1f - 1.55f;
                // The cosine stays positive, so particles drift left, back along the filled part,
                // up to 2.2 bar heights across and 1.6 vertically.
                Vector2 p = new Vector2(tip.x - t * rect.height * 2.2f * Mathf.Cos(dir), tip.y + t * rect.height * 1.6f * Mathf.Sin(dir));
                // Particles shrink from 5 to 2 px and fade from opaque to clear over each loop.
                UiShape.Dot(p, Mathf.Lerp(5f, 2f, t), new Color(1f, 0.95f, 0.7f, 1f - t));
            }
        }

        // ---------------------------------------------------------------
        // Kiểu chữ dùng chung — tạo một lần, tránh tạo GUIStyle mới mỗi frame
        // ---------------------------------------------------------------

        static GUIStyle _wrap;
        static GUIStyle _center;
        static GUIStyle _big;
        static GUIStyle _barText;
        static GUIStyle _plain;

        static GUIStyle Wrap()
        {
            if (_wrap != null) return _wrap;
            // The styles below are built once and reused on every frame, and each forces white
            // text so GUI.color alone decides the tint.
            _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
            _wrap.normal.textColor = Color.white;
            return _wrap;
        }
        static GUIStyle Center()
        {
            if (_center != null) return _center;
            _center = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
            _center.normal.textColor = Color.white;
            return _center;
        }
        static GUIStyle Big()
        {
            if (_big != null) return _big;
            // A skin font size of 0 means the default size, so 13 is assumed; 13 × 1.6 = 20.8,
            // which rounds to 21.
            int baseSize = GUI.skin.label.fontSize > 0 ? GUI.skin.label.fontSize : 13;
            _big = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _big.fontSize = Mathf.RoundToInt(baseSize * 1.6f);
            _big.normal.textColor = Color.white;
            return _big;
        }
        static GUIStyle Plain()
        {
            if (_plain != null) return _plain;
            _plain = new GUIStyle(GUI.skin.label);
            _plain.normal.textColor = Color.white;
            return _plain;
        }
        static GUIStyle BarText()
        {
            // Centred both ways so the progress text sits in the middle of the bar.
            if (_barText != null) return _barText;
            // Chữ trắng, căn giữa thanh.
            _barText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
            _barText.normal.textColor = Color.white;
            return _barText;
        }
    }
}
