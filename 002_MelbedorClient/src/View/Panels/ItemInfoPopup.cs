/*
 * Shows an item's stats in a floating Unity IMGUI window beside an inventory slot, either as a
 * hover tooltip or as a pinned panel with action buttons. Panels post a request each frame through
 * Show or ShowPinned. DrawLayer, called once at the end of the frame, builds a Content from the
 * slot and its server detail, measures it, places the window on screen and draws it through
 * DrawWindow. A request that is not sent again within one frame expires, so the popup closes when
 * panels stop asking for it. Static fields carry the drawn rect, scroll position and hover grace
 * between the drawing pass and the hover queries (Hovering, Under, LayerRect) that panels make in
 * the next frame.
 */
using System;
using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;
using UnityEngine;

namespace Melbedor.Client.View.Panels
{
    // Popup chỉ số vật phẩm.
    public static class ItemInfoPopup
    {
        /// <summary>
        /// Id passed to GUI.Window and GUI.BringWindowToFront; other IMGUI windows drawn in the
        /// same pass need different ids.
        /// </summary>
        public const int WindowId = 9110;

        /// <summary>
        /// Fixed popup width; text wraps inside Width minus Pad on each side, so 284 points, or 268
        /// when a scrollbar is reserved.
        /// </summary>
        private const float Width = 300f;
        private const float Pad = 8f;
        private const float ImageSize = 44f;
        /// <summary>
        /// Height cap used only when HoverOpens is false (touch input); hover mode may use the
        /// whole screen minus 8 points.
        /// </summary>
        private const float MobileMaxHeight = 400f;
        private const float Separator = 9f;        // vạch giữa hai phần — thoáng để mắt không bị dồn
        /// <summary>
        /// Vertical step between button rows is ButtonHeight plus 6 in both DrawLayer and
        /// DrawWindowBody; ButtonGap is only the horizontal gap.
        /// </summary>
        public const float ButtonHeight = 28f;
        private const float ButtonGap = 6f;
        /// <summary>
        /// Seven actions give three rows of 3, 3 and 1 buttons; a shorter last row stretches its
        /// buttons over the full width.
        /// </summary>
        private const int ButtonsPerRow = 3;
        private const float ExtraHeight = 38f;     // một hàng ô ngọc
        /// <summary>
        /// True unless touch input is wanted; it selects the height cap and whether the content
        /// auto-scrolls.
        /// </summary>
        public static bool HoverOpens { get { return !TouchInput.Wanted; } }
        /// <summary>
        /// Always false here.
        /// </summary>
        public static bool HoverPreview { get { return false; } }

        // Chi tiết dựng sẵn từ chính ô, dùng khi chưa có gói chi tiết từ server.
        public static ItemDetailPacket Pristine(SlotView slot)
        {
            // Found is set to true, so Build treats this stand-alone detail as loaded and shows
            // durability and power lines.
            var detail = new ItemDetailPacket();
            detail.Found = true;
            detail.Kind = slot.Kind;
            detail.ItemId = slot.Id;
            detail.Durability = slot.Durability;
            // Max durability equals current durability, so the line reads full, e.g. 37/37.
            detail.MaxDurability = slot.Durability;
            // An empty Holes array makes DrawContent fall back to the gems stored on the slot
            // itself.
            detail.Holes = new sbyte[0];
            return detail;
        }

        /// <summary>
        /// Returns false when nothing worn matches the candidate; otherwise gives the worn slot,
        /// whether its detail is known and that detail.
        /// </summary>
        public delegate bool WornLookup(SlotView candidate, out SlotView worn, out bool hasDetail, out ItemDetailPacket detail);

        // Món đang mặc ứng với một ô — dùng cho phần so sánh và bộ trang bị.
        public static WornLookup Worn;

        // Neo cua o nam trong vung cuon cua grid: doi sang toa do man hinh truoc khi dua cho GUI.Window.
        public static Rect ToScreen(Rect inScroll, Rect view, Vector2 scroll)
        {
            // Adds the scroll view origin and removes the scroll offset: a cell at (10, 200) in a
            // view at (50, 80) scrolled by (0, 150) lands at (60, 130).
            return new Rect(inScroll.x + view.x - scroll.x, inScroll.y + view.y - scroll.y, inScroll.width, inScroll.height);
        }

        /// <summary>
        /// Same conversion as the Rect overload, applied to a point.
        /// </summary>
        public static Vector2 ToScreen(Vector2 inScroll, Rect view, Vector2 scroll)
        {
            return new Vector2(inScroll.x + view.x - scroll.x, inScroll.y + view.y - scroll.y);
        }

        // Toạ độ trong cửa sổ đã phóng to / thu nhỏ → toạ độ ngoài, theo gốc origin.
        public static Rect Shift(Rect local, Vector2 origin)
        {
            // Scales position and size by the current window scale, then offsets by origin: scale
            // 1.5, local (10, 20, 40, 40) and origin (100, 50) give (115, 80, 60, 60).
            float scale = UiWindow.ScaleHere;
            return new Rect(local.x * scale + origin.x, local.y * scale + origin.y, local.width * scale, local.height * scale);
        }

        public static Vector2 Shift(Vector2 local, Vector2 origin)
        {
            // Point form of the same scale-then-offset mapping.
            return origin + local * UiWindow.ScaleHere;
        }

        /// <summary>
        /// Public timing constant; nothing in this class reads it.
        /// </summary>
        public const float DoubleClickSeconds = 0.35f;

        // Rời ô vẫn giữ popup thêm một nhịp ngắn để chuột kịp đi sang popup.
        private const float GraceSeconds = 0.15f;

        // Tự cuộn nội dung dài; cuộn tay thì tạm dừng tự cuộn một lúc.
        private const float AutoScrollSpeed = 22f;
        /// <summary>
        /// After a manual scroll, auto-scroll waits this many unscaled seconds before moving again.
        /// </summary>
        private const float AutoPauseSeconds = 1.5f;
        /// <summary>
        /// Unscaled time until which auto-scroll stays paused.
        /// </summary>
        private static float _autoPauseUntil;

        private static readonly Color Orange = new Color(1f, 0.72f, 0.3f);
        private static readonly Color Dim = new Color(0.7f, 0.7f, 0.74f);
        private static readonly Color Gain = new Color(0.4f, 0.9f, 0.45f);
        private static readonly Color Loss = new Color(1f, 0.4f, 0.4f);
        private static readonly Color Rule = new Color(1f, 1f, 1f, 0.18f);

        /// <summary>
        /// Frame of the last Show/ShowPinned call; starting at -1 makes DrawLayer clear the empty
        /// request on the first frames.
        /// </summary>
        private static int _requestFrame = -1;
        /// <summary>
        /// Frame of the last drawn layer; LayerRect, Under and Hovering treat the popup as visible
        /// during that frame and the next one.
        /// </summary>
        private static int _layerFrame = -1;
        /// <summary>
        /// Key of the pinned request drawn last, or int.MinValue after a hover request; part of the
        /// scroll-reset test.
        /// </summary>
        private static int _pinnedKey = int.MinValue;
        // Request của frame hiện tại; _drawn là request đã đưa vào cửa sổ.
        private static Request _request;
        /// <summary>
        /// Snapshot read by DrawWindowBody inside the GUI.Window callback, so it draws what
        /// DrawLayer measured even if _request changes.
        /// </summary>
        private static Request _drawn;
        // Rect và nội dung của layer vừa vẽ — cho Hovering biết chuột đã sang popup.
        private static Rect _layerRect;
        private static Rect _layerAnchor;
        private static Content _layerContent;
        private static float _layerTotal;
        private static float _layerContentHeight;
        // Cuộn nội dung trong chính khung popup.
        private static Vector2 _scroll;
        // Hướng tự cuộn: 1 xuống, -1 lên.
        private static int _autoDir = 1;
        // Anchor lần trước; đổi ô thì cuộn về đầu.
        private static Rect _scrollAnchor;
        /// <summary>
        /// Slot rect hovered most recently and the unscaled time until which it still counts as
        /// hovered after the mouse leaves.
        /// </summary>
        private static Rect _graceAnchor;
        private static float _graceUntil;

        /// <summary>
        /// Fixed row height for the combat power line, shared by Measure and DrawContent so both
        /// add the same amount.
        /// </summary>
        private const float PowerHeight = 20f;

        /// <summary>
        /// Built lazily: EnsureStyles creates all of these except _power, which PowerStyle creates
        /// on its own.
        /// </summary>
        private static GUIStyle _power, _name, _white, _orange, _success, _chipped, _gain, _loss, _dim, _setOn;

        /// <summary>
        /// Text sections of one popup, rebuilt each frame by Build; Measure and DrawContent walk
        /// the fields in the same order and with the same separators.
        /// </summary>
        private sealed class Content
        {
            public readonly List<EnhanceText.Line> Gem = new List<EnhanceText.Line>();
            public readonly List<string> Basic = new List<string>();
            public readonly List<string> Requirement = new List<string>();
            public readonly List<string> Trade = new List<string>();
            public string Warning;
            public string KindLine = "";
            public string Power = "";
            public bool Drilled;
            public sbyte[] Holes;
            public readonly List<StatDelta> Compare = new List<StatDelta>();
            public string CompareTitle;
            public SetLines Set;
            public string SetChange;
            public bool SetGain;
        }

        /// <summary>
        /// One Show or ShowPinned call; a default value has Active false and means no popup this
        /// frame.
        /// </summary>
        private struct Request
        {
            /// <summary>
            /// Has says whether server detail had arrived; Beside selects side placement; Inspect
            /// hides owner-only lines such as price and binding.
            /// </summary>
            public bool Active, Pinned, Inspect, Compare, Beside, Has;
            public int Key;
            public Rect Anchor;
            public SlotView Slot;
            public ItemDetailPacket Detail;
            public string[] Actions;
            /// <summary>
            /// Indexes into Actions of the red-tinted button and the disabled button; -1 marks
            /// neither.
            /// </summary>
            public int Danger, Disabled;
            public Action<Rect> Extra;
            public Action<int> OnAction;
            public string Warning;
        }

        public static void Show(Rect anchor, SlotView slot, bool hasDetail, ItemDetailPacket detail,
            bool inspect = false, bool compare = false, string warning = null, bool beside = false)
        {
            // An empty slot posts nothing, so any request already made this frame stays in place.
            if (slot.IsEmpty) { return; }
            // Each call overwrites _request, so the last panel to call in a frame wins; hover
            // requests use int.MinValue as key, and the anchor is converted to the same space
            // Hovering compares against.
            _request = new Request
            {
                Active = true, Pinned = false, Inspect = inspect, Compare = compare, Has = hasDetail, Key = int.MinValue,
                Beside = beside, Anchor = UiZoom.ToScreen(anchor), Slot = slot, Detail = detail, Warning = warning
            };
            // Frame stamp that DrawLayer uses to expire requests no panel sends again.
            _requestFrame = Time.frameCount;
        }

        public static void ShowPinned(Rect anchor, int key, SlotView slot, bool hasDetail, ItemDetailPacket detail,
            string[] actions, Action<int> onAction, int dangerIndex = -1, int disabledIndex = -1,
            Action<Rect> extra = null, bool inspect = false, bool compare = false, string warning = null)
        {
            // Same empty-slot guard as Show.
            if (slot.IsEmpty) { return; }
            // Pinned requests carry a key plus the action list, callback and optional extra row
            // drawn only for pinned popups.
            _request = new Request
            {
                Active = true, Pinned = true, Inspect = inspect, Compare = compare, Has = hasDetail, Key = key,
                Anchor = UiZoom.ToScreen(anchor), Slot = slot, Detail = detail,
                Actions = actions, Danger = dangerIndex, Disabled = disabledIndex, Extra = extra, OnAction = onAction, Warning = warning
            };
            _requestFrame = Time.frameCount;
        }

        // Gọi một lần cuối mỗi frame, sau mọi panel đã gọi Show/ShowPinned. Vẽ nội dung theo request hiện hành; request của
        // khung cũ tự rớt sau 1 khung nếu panel không gửi tiếp, tránh popup treo.
        public static void DrawLayer()
        {
            // A request from frame 10 is still drawn at frame 11 and cleared at frame 12, so a
            // panel that stops calling closes the popup within a frame.
            if (Time.frameCount - _requestFrame > 1)
            {
                _request = new Request();
            }
            var request = _request;
            if (!request.Active || request.Slot.IsEmpty) { return; }

            EnsureStyles();
            // Content is rebuilt from the request every frame; nothing is cached between frames.
            var content = Build(request.Slot, request.Has, request.Detail, request.Inspect, request.Compare);
            content.Warning = request.Warning;

            // Ceiling division: 4 actions with 3 per row give (4 + 2) / 3 = 2 rows.
            int actionRows = request.Actions == null ? 0 : (request.Actions.Length + ButtonsPerRow - 1) / ButtonsPerRow;
            // Four actions plus an extra row give 2 * 34 + 38 = 106, then 2 more points of margin
            // for 108.
            float buttonsHeight = actionRows * (ButtonHeight + 6f) + (request.Extra != null ? ExtraHeight : 0f);
            if (buttonsHeight > 0f) { buttonsHeight += 2f; }

            var screen = new Rect(0f, 0f, UiScale.Width, UiScale.Height);
            float maxHeight = HoverOpens ? screen.height - 8f : Mathf.Min(MobileMaxHeight, screen.height - 8f);
            // Content keeps at least 60 points even when buttons would take the rest of the
            // height.
            float contentBudget = Mathf.Max(60f, maxHeight - buttonsHeight);
            // Measured at full width first; if it overflows, it is measured again 16 points
            // narrower because DrawContent reserves that much for the scrollbar, and narrower
            // wrapping can add lines.
            float total = Measure(content, request.Slot, Width - Pad * 2f);
            if (total > contentBudget)
            {
                total = Measure(content, request.Slot, Width - 16f - Pad * 2f);
            }
            // Content taller than the budget is clipped to it here; DrawContent then scrolls
            // because total exceeds the area.
            float contentHeight = Mathf.Min(total, contentBudget);
            float height = contentHeight + buttonsHeight;
            var rect = Place(request.Anchor, screen, Width, height, request.Beside);
            // Đổi ô → về đầu phần mô tả.
            bool sameAnchor = Same(request.Anchor, _scrollAnchor);
            // Scroll resets to the top for a hover popup when the anchor changes, and for a pinned
            // popup only when both key and anchor differ, so a pinned popup whose slot moves keeps
            // its scroll.
            if (request.Pinned ? _pinnedKey != request.Key && !sameAnchor : !sameAnchor)
            {
                _scroll = Vector2.zero;
                _autoDir = 1;
            }
            _scrollAnchor = request.Anchor; _pinnedKey = request.Pinned ? request.Key : int.MinValue;
            // DrawWindowBody reads these fields rather than locals because GUI.Window runs its
            // body through a callback.
            _drawn = request; _layerContent = content; _layerTotal = total; _layerContentHeight = contentHeight;
            _layerRect = rect; _layerAnchor = request.Anchor; _layerFrame = Time.frameCount;
            // Raised both before and after GUI.Window so it stays above the panels' windows.
            GUI.BringWindowToFront(WindowId);
            // GUIStyle.none removes the default window frame; DrawWindowBody paints its own
            // background.
            GUI.Window(WindowId, rect, DrawWindow, GUIContent.none, GUIStyle.none);
            GUI.BringWindowToFront(WindowId);
        }

        private static void DrawWindow(int id)
        {
            // The popup skin replaces the global one only while the body draws; the finally block
            // restores it even if drawing throws.
            var oldSkin = GUI.skin;
            GUI.skin = UiSkin.Get();
            try
            {
                DrawWindowBody();
            }
            finally
            {
                GUI.skin = oldSkin;
            }
        }

        private static void DrawWindowBody()
        {
            var request = _drawn;
            if (!request.Active) { return; }
            float w = _layerRect.width;
            float h = _layerRect.height;

            // Khung nền của bảng
            var color = GUI.color;
            // Near-opaque dark fill under the skin box so text behind the popup does not show
            // through.
            GUI.color = new Color(0.09f, 0.09f, 0.11f, 0.98f);
            GUI.DrawTexture(new Rect(0f, 0f, w, h), Texture2D.whiteTexture);
            GUI.color = color;
            GUI.Box(new Rect(0f, 0f, w, h), "");

            // Content takes the top _layerContentHeight points; buttons and the extra row sit
            // below it.
            DrawContent(new Rect(0f, 0f, w, _layerContentHeight), _layerContent, request.Slot, _layerTotal);

            // Chỉ bảng ghim mới có nút + ô ngọc nằm ngang — hover thường chỉ vẽ chữ.
            if (!request.Pinned) { return; }
            float y = _layerContentHeight;
            const float left = Pad;
            float width = w - Pad * 2f;
            if (request.Extra != null)
            {
                request.Extra(new Rect(left, y, width, ExtraHeight));
                y += ExtraHeight;
            }
            // No action array means zero rows, so no buttons.
            int count = request.Actions == null ? 0 : request.Actions.Length;
            int rows = (count + ButtonsPerRow - 1) / ButtonsPerRow;
            int clicked = -1;
            for (int row = 0; row < rows; row++)
            {
                int first = row * ButtonsPerRow;
                int columns = Mathf.Min(ButtonsPerRow, count - first);
                // Width 284 with three columns gives (284 - 12) / 3 ≈ 90.7 per button; a single
                // button in the last row gets all 284.
                float buttonWidth = (width - (columns - 1) * ButtonGap) / columns;
                for (int column = 0; column < columns; column++)
                {
                    int i = first + column;
                    var buttonRect = new Rect(left + column * (buttonWidth + ButtonGap), y, buttonWidth, ButtonHeight);
                    var saved = GUI.color;
                    // Color and enabled state are set per button and restored right after, so the
                    // danger tint and disabled state affect only that button.
                    if (i == request.Danger) { GUI.color = new Color(0.95f, 0.40f, 0.40f); }
                    GUI.enabled = i != request.Disabled;
                    // The click is only recorded here; the callback runs after the loop, once,
                    // with GUI state already restored.
                    if (GUI.Button(buttonRect, request.Actions[i])) { clicked = i; }
                    GUI.enabled = true;
                    GUI.color = saved;
                }
                y += ButtonHeight + 6f;
            }
            if (clicked >= 0 && request.OnAction != null)
            {
                // OnAction receives the index into Actions of the button pressed.
                request.OnAction(clicked);
            }
        }

        // Rect popup vừa vẽ (toạ độ màn hình), rỗng khi popup không hiện.
        public static Rect LayerRect { get { return Time.frameCount - _layerFrame <= 1 ? _layerRect : Rect.zero; } }

        public static bool Under(Vector2 mouseScreen)
        {
            // The mouse is converted with the same UiZoom mapping as _layerRect before the test.
            return Time.frameCount - _layerFrame <= 1 && _layerRect.Contains(UiZoom.ToScreen(mouseScreen));
        }

        // slotScreen và mouseScreen cùng toạ độ màn hình. Chuột nằm trên popup vẫn tính là hover ô đã mở nó;
        // rời ô thì giữ thêm GraceSeconds.
        public static bool Hovering(Rect slotScreen, Vector2 mouseScreen)
        {
            // Unscaled time keeps the grace period running when game time is paused or slowed.
            float now = Time.unscaledTime;
            slotScreen = UiZoom.ToScreen(slotScreen); mouseScreen = UiZoom.ToScreen(mouseScreen);
            // While the mouse is over the popup, only the slot that opened it reports hovered;
            // other slots return false.
            if (Time.frameCount - _layerFrame <= 1 && _layerRect.Contains(mouseScreen))
            {
                return Same(slotScreen, _layerAnchor);
            }
            // Another window covering the mouse ends hovering at once, grace period included.
            if (UiWindow.MouseCoveredHere)
            {
                return false;
            }
            if (slotScreen.Contains(mouseScreen))
            {
                // Each frame inside the slot renews the grace window to 0.15 seconds from now.
                _graceAnchor = slotScreen; _graceUntil = now + GraceSeconds; return true;
            }
            // After leaving, the last hovered slot still counts for up to 0.15 seconds so the
            // mouse can cross the gap to the popup.
            return Same(slotScreen, _graceAnchor) && now < _graceUntil;
        }

        private static bool Same(Rect a, Rect b)
        {
            // Half-point tolerance so small float differences between frames do not count as a
            // different slot.
            return Mathf.Abs(a.x - b.x) < 0.5f && Mathf.Abs(a.y - b.y) < 0.5f
                && Mathf.Abs(a.width - b.width) < 0.5f && Mathf.Abs(a.height - b.height) < 0.5f;
        }

        // Thường hiện lệch xuống bên phải ô, lọt mép phải thì sang trái, lọt đáy thì đẩy lên.
        // beside=true: popup nằm sát bên phải/trái ô vừa chọn, không chèn lên ô.
        private static Rect Place(Rect anchor, Rect container, float w, float h, bool beside = false)
        {
            if (beside)
            {
                // Side mode starts 4 points right of the anchor; if that passes the right edge it
                // moves to 4 points left of it, then is clamped to the left edge.
                float x = anchor.xMax + 4f;
                if (x + w > container.xMax - 4f) { x = anchor.x - 4f - w; }
                if (x < container.x + 4f) { x = container.x + 4f; }
                // Top aligns with the anchor, is pushed up to fit the bottom edge, and never goes
                // above container top plus 4.
                float y = Mathf.Max(container.y + 4f, anchor.y);
                if (y + h > container.yMax - 4f) { y = Mathf.Max(container.y + 4f, container.yMax - 4f - h); }
                return new Rect(x, y, w, h);
            }
            // Normal mode starts three quarters across the anchor: anchor x 100, width 40 gives
            // 130. At x 600 on an 800-wide screen, 930 overflows 796, so left becomes 600 + 10 -
            // 300 = 310.
            float left = anchor.x + anchor.width * 0.75f;
            if (left + w > container.xMax - 4f) { left = anchor.x + anchor.width * 0.25f - w; }
            if (left < container.x + 4f) { left = container.x + 4f; }
            // Top starts three quarters down the anchor, with the same bottom push-up as side
            // mode.
            float top = Mathf.Max(container.y + 4f, anchor.y + anchor.height * 0.75f);
            if (top + h > container.yMax - 4f) { top = Mathf.Max(container.y + 4f, container.yMax - 4f - h); }
            return new Rect(left, top, w, h);
        }

        private static GUIStyle PowerStyle()
        {
            if (_power != null) { return _power; }
            // Created apart from EnsureStyles, on first use, from the skin label with a bold gold
            // look.
            _power = new GUIStyle(UiSkin.Get().label) { fontSize = 14, fontStyle = FontStyle.Bold };
            _power.normal.textColor = new Color(1f, 0.80f, 0.30f);
            _power.padding = new RectOffset(0, 0, 1, 1);
            return _power;
        }

        /// <summary>
        /// Equipment without detail shows a loading line; detail with Found false shows the
        /// server-says-empty line; only found detail adds power, gem lines, durability and the
        /// bound and sealed flags.
        /// </summary>
        private static Content Build(SlotView slot, bool hasDetail, ItemDetailPacket detail, bool inspect, bool compare)
        {
            var content = new Content();
            content.KindLine = ItemView.Description(slot);
            content.Holes = detail.Holes;
            if (slot.IsEquipment)
            {
                if (!hasDetail) { content.Basic.Add(Loc.T("Đang tải chi tiết...")); }
                else if (!detail.Found) { content.Basic.Add(Loc.T("(server nói ô này trống)")); }
                else
                {
                    // Gem dots are drawn only when at least one hole is drilled.
                    content.Drilled = GemDots.Drilled(detail.Holes) > 0;
                    // The sign is written explicitly and the magnitude formatted separately, so
                    // -1500 and 1500 differ only in the sign character.
                    content.Power = Loc.T("Lực chiến ")
                        + (detail.CombatPower >= 0 ? "+" : "−")
                        + Money.Format(Math.Abs(detail.CombatPower));
                    // The weapon flag and matching base stats are passed by kind; the other stat
                    // argument is null.
                    EnhanceText.AppendLines(detail, slot.Kind == ItemKind.Weapon, content.Gem,
                        slot.Kind == ItemKind.Armor ? ItemStatsText.Armor(slot.Id) : null,
                        slot.Kind == ItemKind.Weapon ? ItemStatsText.Weapon(slot.Id) : null);
                    content.Basic.Add(string.Format(Loc.T("Độ bền {0}/{1}{2}"), detail.Durability, detail.MaxDurability,
                        detail.Broken ? Loc.T("  — ĐÃ GÃY") : ""));
                    // Bound and sealed flags are left out in inspect mode.
                    if (!inspect && detail.Bound) { content.Basic.Add(Loc.T("Khoá vào người")); }
                    if (!inspect && detail.IsSealed) { content.Basic.Add(Loc.T("Đang niêm phong")); }
                }
            }
            // Base stats are appended for every slot kind, equipment or not.
            ItemStatsText.AppendBaseStats(slot, content.Basic, inspect);
            // Bậc chỉ số của món, khi đã có danh mục vũ khí / vật phẩm
            if (slot.IsEquipment && WeaponCatalog.IsLoaded && ItemCatalog.IsLoaded
                && MaterialExchange.TryTierOf(slot.Kind, slot.Id, WeaponCatalog.Current, ItemCatalog.Current, out int tier, out int tiers))
            {
                // Tier 5 of 20 reads "+5%", tier 0 of 20 reads as the original with highest tier
                // +20%, and tier 20 of 20 reads "+20%".
                content.Basic.Add(tier >= tiers ? Loc.T("Chỉ số +") + tier + "%"
                    : tier == 0 ? Loc.T("Chỉ số bản gốc (bậc cao nhất +") + tiers + "%)" : Loc.T("Chỉ số +") + tier + "%");
            }
            var sets = SetText.Catalog;
            var definition = SetText.Of(sets, slot);
            List<WornPiece> worn = null;
            // Worn pieces are gathered when the item belongs to a set, or when comparing outside
            // inspect mode; inspect mode leaves the list null.
            if (definition != null || (compare && !inspect))
            {
                worn = inspect ? null : MyWornPieces(sets);
            }
            if (definition != null)
            {
                // With a null worn list (inspect mode), the set lines are built with no worn
                // pieces passed.
                content.Set = SetText.Lines(sets, definition, worn);
            }
            int level = ItemStatsText.RequiredLevel(slot);
            if (level > 0) { content.Requirement.Add(Loc.T("Nhân vật cấp ") + level); }
            string roles = ItemStatsText.RolesFor(slot);
            if (roles.Length > 0)
            {
                content.Requirement.Add(Loc.T("Phái: ") + roles);
            }
            if (!inspect)
            {
                var goods = slot.Kind == ItemKind.Goods ? ItemStatsText.Goods(slot.Id) : null;
                // Goods must be marked sellable; other kinds need only a positive price. The shown
                // price is the shop sell price for one unit, with a per-unit suffix for stacks.
                if ((goods == null || goods.Sellable) && ItemStatsText.Price(slot) > 0L)
                {
                    content.Trade.Add(Loc.T("Giá: ") + Money.Format(ShopPanel.SellPrice(slot, 1)) + Loc.T(" vàng") + (slot.Quantity > 1 ? Loc.T(" / cái") : ""));
                }
                ItemStatsText.AppendBindLines(slot, content.Trade);
            }
            // So với món đang mặc
            if (compare && !inspect && slot.IsEquipment)
            {
                BuildCompare(content, slot, hasDetail, detail);
                if (worn != null)
                {
                    // Counts as broken only when detail has arrived and the item was found.
                    bool broken = hasDetail && detail.Found && detail.Broken;
                    // The set-change text and its gain flag are filled only when a worn list
                    // exists.
                    content.SetChange = ItemCompareText.SetLine(sets, worn, slot, broken, out content.SetGain);
                }
            }
            return content;
        }

        private static List<WornPiece> MyWornPieces(SetCatalog sets)
        {
            // Null when there is no lookup or no set catalog; Build then passes null on to the set
            // and compare code.
            if (Worn == null || sets == null || sets.Count == 0) { return null; }
            // Only the first set definition's piece ids are probed, one per slot key.
            var definition = sets.All()[0];
            var worn = new List<WornPiece>();
            for (int i = 0; i < SetCatalog.SlotKeys.Count; i++)
            {
                if (!definition.Pieces.TryGetValue(SetCatalog.SlotKeys[i], out var id)) { continue; }
                if (!ItemCatalog.IsLoaded || !ItemCatalog.Current.TryGet(id, out var definitionItem)) { continue; }
                // A synthetic armor slot of that piece's id, quantity 1, is handed to Worn to find
                // what is worn in that position.
                var probe = new SlotView { Kind = ItemKind.Armor, Id = definitionItem.Id, Quantity = 1 };
                if (!Worn(probe, out var have, out bool hasWorn, out var wornDetail)) { continue; }
                bool broken = hasWorn && wornDetail.Found && wornDetail.Broken;
                var piece = SetText.PieceOf(have, broken);
                // Pieces without a slot key are left out of the list.
                if (piece.SlotKey != null) { worn.Add(piece); }
            }
            return worn;
        }

        private static void BuildCompare(Content content, SlotView slot, bool hasDetail, ItemDetailPacket detail)
        {
            // With no lookup or no worn match, CompareTitle stays null and Measure and DrawContent
            // skip the section.
            if (Worn == null || !Worn.Invoke(slot, out var worn, out bool hasWorn, out var wornDetail)) { return; }
            content.Compare.AddRange(ItemCompareText.Compare(slot, hasDetail, detail, worn, hasWorn, wornDetail));
            // With deltas the title introduces the list; with none it says the stats match the
            // worn item.
            content.CompareTitle = content.Compare.Count > 0
                ? Loc.T("So với ") + ItemView.FullName(worn) + Loc.T(" đang mặc:")
                : Loc.T("Chỉ số như ") + ItemView.FullName(worn) + Loc.T(" đang mặc.");
        }

        // Tính chiều cao cần cho nội dung — cùng phép tính với lúc vẽ nên khớp pixel.
        private static float Measure(Content c, SlotView slot, float textWidth)
        {
            // Header height is the larger of the icon and name plus kind and power lines, plus 4;
            // each later section adds a Separator before it, matching DrawContent.
            float height = Pad;
            height += Mathf.Max(ImageSize, _name.CalcHeight(new GUIContent(ItemView.FullName(slot)), textWidth - ImageSize - 6f)
                + (c.KindLine.Length > 0 ? DimLine() : 0f) + (c.Power.Length > 0 ? PowerHeight : 0f)) + 4f;
            if (c.Drilled) { height += GemDots.Height(c.Holes) + 4f; }
            for (int i = 0; i < c.Gem.Count; i++) { height += GemStyle(c.Gem[i].Gem).CalcHeight(new GUIContent(c.Gem[i].Text), textWidth); }
            if (c.Basic.Count > 0) { height += Separator + Height(c.Basic, textWidth, _white); }
            if (c.Set != null) { height += Separator + SetHeight(c.Set, textWidth); }
            if (c.CompareTitle != null)
            {
                height += Separator + _dim.CalcHeight(new GUIContent(c.CompareTitle), textWidth) + c.Compare.Count * LineHeight(textWidth);
            }
            if (c.SetChange != null)
            {
                // SetChange shares the comparison separator and adds its own only when there is no
                // comparison title.
                height += (c.CompareTitle != null ? 0f : Separator) + _white.CalcHeight(new GUIContent(c.SetChange), textWidth);
            }
            if (c.Requirement.Count > 0 || c.Warning != null)
            {
                // The "Requirement:" header line is counted even when only a warning is present,
                // as DrawContent draws it then too.
                height += Separator + DimLine() + Height(c.Requirement, textWidth, _white);
            }
            if (c.Warning != null) { height += _loss.CalcHeight(new GUIContent(c.Warning), textWidth); }
            if (c.Trade.Count > 0) { height += Separator + Height(c.Trade, textWidth, _dim); }
            height += Pad;
            return height;
        }

        private static void DrawContent(Rect area, Content c, SlotView slot, float total)
        {
            // Half a point of slack stops rounding from switching on a scrollbar; scrolling
            // reserves 16 points, the same amount Measure subtracted.
            bool scrolls = total > area.height + 0.5f;
            float width = scrolls ? area.width - 16f : area.width;
            var inner = new Rect(0f, 0f, width, total);
            if (scrolls)
            {
                // Hover mode scrolls only by hand; touch mode also auto-scrolls.
                if (HoverOpens)
                {
                    _scroll = TouchScroll.Begin(area, _scroll, inner);
                }
                else
                {
                    float maxScroll = Mathf.Max(0f, total - area.height);
                    float now = Time.unscaledTime;
                    // Tự cuộn chậm để đọc hết; cuộn tay thì đổi hướng theo và dừng tự cuộn một lúc.
                    if (Event.current.type == EventType.Repaint && now >= _autoPauseUntil && !TouchScroll.Swiping)
                    {
                        _scroll.y = Mathf.Clamp(_scroll.y + _autoDir * AutoScrollSpeed * Time.unscaledDeltaTime, 0f, maxScroll);
                    }
                    // Holds the auto-scrolled position; if Begin returns a different one, the user
                    // dragged, so auto-scroll follows that direction and pauses.
                    float needDrag = _scroll.y;
                    _scroll = TouchScroll.Begin(area, _scroll, inner);
                    if (Mathf.Abs(_scroll.y - needDrag) > 0.01f)
                    {
                        _autoDir = _scroll.y > needDrag ? 1 : -1;
                        _autoPauseUntil = now + AutoPauseSeconds;
                    }
                }
            }
            else
            {
                // A group gives the short content the same local coordinates as the scroll view.
                GUI.BeginGroup(area);
            }

            const float left = Pad;
            float y = Pad;
            float textWidth = width - Pad * 2f;
            float nameWidth = textWidth - ImageSize - 6f;
            var quality = GUI.color;
            // The name is tinted with the item's quality color; the previous color is restored
            // before the icon box.
            GUI.color = ItemView.QualityColor(slot);
            float nameHeight = _name.CalcHeight(new GUIContent(ItemView.FullName(slot)), nameWidth);
            GUI.Label(new Rect(left, y, nameWidth, nameHeight), ItemView.FullName(slot), _name);
            // The icon sits at the right end of the header row, beside the name column.
            var iconRect = new Rect(left + textWidth - ImageSize, y, ImageSize, ImageSize);
            var icon = ItemView.Icon(slot);
            GUI.color = quality;
            GUI.Box(iconRect, icon != null ? "" : "?");
            var q = ItemView.QualityColor(slot);
            // Quality fill at 38 % of the current alpha, inset 3 points inside the icon box.
            GUI.color = new Color(q.r, q.g, q.b, quality.a * 0.38f);
            GUI.DrawTexture(new Rect(iconRect.x + 3f, iconRect.y + 3f, iconRect.width - 6f, iconRect.height - 6f), Texture2D.whiteTexture);
            GUI.color = quality;
            if (icon != null) { ItemView.DrawIcon(iconRect, icon, 4f); }
            // Gems come from the server's holes when present, otherwise from the slot's own gem
            // data.
            ItemView.DrawGems(iconRect, c.Holes != null && c.Holes.Length != 0 ? GemPack.Of(c.Holes) : slot.Gems, 1f);
            float line = y + nameHeight;
            if (c.KindLine.Length > 0)
            {
                GUI.Label(new Rect(left, line, nameWidth, DimLine()), c.KindLine, _dim);
                line += DimLine();
            }
            if (c.Power.Length > 0) { GUI.Label(new Rect(left, line, nameWidth, PowerHeight), c.Power, PowerStyle()); line += PowerHeight; }
            // The body starts below the taller of the text column and the icon, plus 4 points.
            y = Mathf.Max(line, y + ImageSize) + 4f;
            if (c.Drilled) { GemDots.Draw(new Rect(left, y, textWidth, GemDots.Height(c.Holes)), c.Holes); y += GemDots.Height(c.Holes) + 4f; }
            for (int i = 0; i < c.Gem.Count; i++)
            {
                var gemStyle = GemStyle(c.Gem[i].Gem);
                var size = new GUIContent(c.Gem[i].Text);
                float height = gemStyle.CalcHeight(size, textWidth);
                GUI.Label(new Rect(left, y, textWidth, height), c.Gem[i].Text, gemStyle);
                y += height;
            }
            if (c.Basic.Count > 0) { y = DrawRule(left, y, textWidth); y = DrawLines(c.Basic, left, y, textWidth, _white); }
            if (c.Set != null) { y = DrawRule(left, y, textWidth); y = DrawSet(c.Set, left, y, textWidth); }
            if (c.CompareTitle != null)
            {
                y = DrawRule(left, y, textWidth);
                float height = _dim.CalcHeight(new GUIContent(c.CompareTitle), textWidth);
                GUI.Label(new Rect(left, y, textWidth, height), c.CompareTitle, _dim);
                y += height;
                float lineHeight = LineHeight(textWidth);
                for (int i = 0; i < c.Compare.Count; i++)
                {
                    var delta = c.Compare[i];
                    // Positive deltas use the gain style; zero and negative ones use the loss
                    // style.
                    GUI.Label(new Rect(left, y, textWidth, lineHeight), delta.Label + " " + ItemCompareText.Signed(delta.Delta),
                        delta.Delta > 0 ? _gain : _loss);
                    y += lineHeight;
                }
            }
            if (c.SetChange != null)
            {
                // Uses the comparison section's separator when there is one, as Measure does.
                if (c.CompareTitle == null) { y = DrawRule(left, y, textWidth); }
                var style = c.SetGain ? _gain : _loss;
                float height = style.CalcHeight(new GUIContent(c.SetChange), textWidth);
                GUI.Label(new Rect(left, y, textWidth, height), c.SetChange, style);
                y += height;
            }
            if (c.Requirement.Count > 0 || c.Warning != null)
            {
                y = DrawRule(left, y, textWidth);
                GUI.Label(new Rect(left, y, textWidth, DimLine()), Loc.T("Yêu cầu:"), _dim);
                y += DimLine();
                y = DrawLines(c.Requirement, left, y, textWidth, _white);
                if (c.Warning != null)
                {
                    float height = _loss.CalcHeight(new GUIContent(c.Warning), textWidth);
                    GUI.Label(new Rect(left, y, textWidth, height), c.Warning, _loss);
                    y += height;
                }
            }
            if (c.Trade.Count > 0) { y = DrawRule(left, y, textWidth); y = DrawLines(c.Trade, left, y, textWidth, _dim); }
            // Each TouchScroll.Begin is matched by End and each BeginGroup by EndGroup, on the
            // same branch taken at the top.
            if (scrolls)
            {
                if (HoverOpens)
                {
                    TouchScroll.End(true);
                }
                else
                {
                    TouchScroll.End(true);
                }
            }
            else
            {
                GUI.EndGroup();
            }
        }

        /// <summary>
        /// Height of a one-line sample in the dim style at a wide width, never below 16; used for
        /// the kind line and the requirement header.
        /// </summary>
        private static float DimLine() { return Mathf.Max(16f, _dim.CalcHeight(new GUIContent(Loc.T("Ág")), 1000f)); }

        /// <summary>
        /// Gem value 2 uses the success color, 1 the chipped color, any other value orange.
        /// </summary>
        private static GUIStyle GemStyle(sbyte gem)
        {
            if (gem == 2) { return _success; }
            if (gem == 1) { return _chipped; }
            return _orange;
        }

        private static float LineHeight(float width)
        {
            // One line in the white style; comparison rows are laid out as single lines of this
            // height.
            return _white.CalcHeight(new GUIContent(Loc.T("Ág")), width);
        }

        private static float Height(List<string> lines, float width, GUIStyle style)
        {
            float height = 0f;
            // Sums wrapped heights; an empty list gives 0.
            for (int i = 0; i < lines.Count; i++) { height += style.CalcHeight(new GUIContent(lines[i]), width); }
            return height;
        }

        /// <summary>
        /// Draws each line at its wrapped height and returns the y below the last one, so calls
        /// chain.
        /// </summary>
        private static float DrawLines(List<string> lines, float x, float y, float width, GUIStyle style)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                float height = style.CalcHeight(new GUIContent(lines[i]), width);
                GUI.Label(new Rect(x, y, width, height), lines[i], style);
                y += height;
            }
            return y;
        }

        private static string SetBonusTitle { get { return Loc.T("Hiệu ứng khi mặc đủ 4 món:"); } }

        private static GUIStyle SetTitleStyle(SetLines set)
        {
            // Bold gold title when the set bonus is active, dim otherwise.
            return set.Active ? _setOn : _dim;
        }

        private static GUIStyle SetPieceStyle(SetLines set, SetPieceLine piece)
        {
            // Unworn pieces are dim; worn ones are green when the set is active and white when
            // not.
            if (!piece.Worn) { return _dim; }
            return set.Active ? _gain : _white;
        }

        private static GUIStyle SetBonusStyle(SetLines set) { return set.Active ? _gain : _dim; }

        /// <summary>
        /// Same styles and order as DrawSet, so the measured height matches the drawn one.
        /// </summary>
        private static float SetHeight(SetLines set, float width)
        {
            float height = SetTitleStyle(set).CalcHeight(new GUIContent(set.Title), width);
            for (int i = 0; i < set.Pieces.Count; i++) { height += SetPieceStyle(set, set.Pieces[i]).CalcHeight(new GUIContent(set.Pieces[i].Text), width); }
            if (set.Bonus.Count > 0)
            {
                // The bonus title and bonus lines are counted only when the set has bonus lines.
                height += _dim.CalcHeight(new GUIContent(SetBonusTitle), width) + Height(set.Bonus, width, SetBonusStyle(set));
            }
            return height;
        }

        // Tieu de mau vang khi du bo; mon dang mac sang mau, mon chua mac mo.
        private static float DrawSet(SetLines set, float x, float y, float width)
        {
            var titleStyle = SetTitleStyle(set);
            float height = titleStyle.CalcHeight(new GUIContent(set.Title), width);
            GUI.Label(new Rect(x, y, width, height), set.Title, titleStyle);
            y += height;
            for (int i = 0; i < set.Pieces.Count; i++)
            {
                var pieceStyle = SetPieceStyle(set, set.Pieces[i]);
                height = pieceStyle.CalcHeight(new GUIContent(set.Pieces[i].Text), width);
                GUI.Label(new Rect(x, y, width, height), set.Pieces[i].Text, pieceStyle);
                y += height;
            }
            if (set.Bonus.Count > 0)
            {
                height = _dim.CalcHeight(new GUIContent(SetBonusTitle), width);
                GUI.Label(new Rect(x, y, width, height), SetBonusTitle, _dim);
                y += height;
                y = DrawLines(set.Bonus, x, y, width, SetBonusStyle(set));
            }
            return y;
        }

        private static float DrawRule(float x, float y, float width)
        {
            var color = GUI.color;
            GUI.color = Rule;
            // A 1-point line drawn 4 points below y; the caller moves on by Separator (9 points).
            GUI.DrawTexture(new Rect(x, y + 4f, width, 1f), Texture2D.whiteTexture);
            GUI.color = color;
            return y + Separator;
        }

        private static void EnsureStyles()
        {
            // Guarded by _name alone, so every style is built together once, from the skin label
            // at the first call; later skin changes are not picked up.
            if (_name != null) { return; }
            _name = new GUIStyle(UiSkin.Get().label) { fontSize = 14, fontStyle = FontStyle.Bold, wordWrap = true };
            _white = new GUIStyle(UiSkin.Get().label) { wordWrap = true };
            _white.normal.textColor = Color.white;
            _orange = new GUIStyle(UiSkin.Get().label) { wordWrap = true };
            _orange.normal.textColor = Orange;
            // Copies of the orange style keep its word wrap, with the gem color blended 25 %
            // toward white.
            _success = new GUIStyle(_orange);
            _success.normal.textColor = Color.Lerp(GemDots.ColorOf(2), Color.white, 0.25f);
            _chipped = new GUIStyle(_orange);
            _chipped.normal.textColor = Color.Lerp(GemDots.ColorOf(1), Color.white, 0.25f);
            _gain = new GUIStyle(UiSkin.Get().label) { wordWrap = true };
            _gain.normal.textColor = Gain;
            _loss = new GUIStyle(UiSkin.Get().label) { wordWrap = true };
            _loss.normal.textColor = Loss;
            _dim = new GUIStyle(UiSkin.Get().label) { wordWrap = true, fontSize = 13 };
            _dim.normal.textColor = Dim;
            _setOn = new GUIStyle(UiSkin.Get().label) { wordWrap = true, fontStyle = FontStyle.Bold };
            _setOn.normal.textColor = new Color(1f, 0.80f, 0.30f);
        }
    }
}
