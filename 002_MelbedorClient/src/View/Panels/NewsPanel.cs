using System;
using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using UnityEngine;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// News &amp; events: the scheduled world events the server announces.
    /// Times are shown in the player's own clock. Server-pushed snapshot, no roundtrip.
    /// </summary>
    public sealed class NewsPanel : IFramedPanel, IPanel, ISessionScoped
    {
        private const float Width = 680f;
        private const float Height = 470f;
        private const float Pad = 12f;
        private const float Line = 22f;
        private const float CardPad = 8f;
        private const float CardInner = 6f;
        private const float CardGap = 6f;
        private static readonly Color Running = new Color(1f, 0.82f, 0.35f);
        private static readonly Color Upcoming = new Color(0.65f, 0.85f, 1f);
        private static readonly Color Muted = new Color(0.75f, 0.75f, 0.75f);
        // Black-on-paper variants of the HUD status colours — same meaning on the cream surface.
        private static readonly Color PaperRunning = UiInk.Gold;
        private static readonly Color PaperUpcoming = UiInk.Info;

        private bool _visible;
        private Vector2 _scroll;

        private readonly List<LiveEventInfo> _events = new List<LiveEventInfo>();
        private readonly HashSet<long> _seen = new HashSet<long>();
        private EventBook _book;
        private Func<ItemKind, ushort, string> _itemName;
        private Func<string, string> _npcLabel;

        // Two-column layout (like Mail): event list on the left, detail on the right.
        private const float ListWidth = 210f;
        private const float RowHeight = 44f;
        private long _selected;
        private Vector2 _listScroll;
        private GUIStyle _oneLine;
        private GUIStyle _wrap;

        /// <summary>The shared event knowledge the detail lines are read from
        /// (<see cref="EventBook"/>) plus the item/NPC name tables it needs.</summary>
        public void Bind(EventBook book, Func<ItemKind, ushort, string> itemName, Func<string, string> npcLabel)
        {
            _book = book;
            _itemName = itemName;
            _npcLabel = npcLabel;
        }

        public string Name => "news";
        public bool Visible => _visible;

        /// <summary>
        /// Only events that have not ended and were never on screen during an Open count. Ended
        /// events never light the badge, even unseen ones.
        /// </summary>
        public bool HasBadge
        {
            get
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                foreach (LiveEventInfo e in _events)
                    if (e.EndsAtUnix > now && !_seen.Contains(e.Id)) return true;
                return false;
            }
        }

        public void Open()
        {
            _visible = true;
            // Seen = dot goes out as soon as you look.
            foreach (LiveEventInfo e in _events) _seen.Add(e.Id);
        }

        public void Toggle() { if (_visible) Close(); else Open(); }
        public void Close() { _visible = false; }

        /// <summary>New character: drop the previous character's event list and badge state.</summary>
        public void ResetForNewSession()
        {
            _visible = false;
            _events.Clear();
            _seen.Clear();
            _scroll = Vector2.zero;
        }

        /// <summary>
        /// Replaces the whole list, so an event missing from a later packet disappears. Ids already
        /// in _seen stay there. While the panel is open, new arrivals are marked seen at once, so
        /// the badge cannot light up behind an open panel.
        /// </summary>
        public void Apply(LiveEventsPacket packet)
        {
            _events.Clear();
            if (packet.Events != null) _events.AddRange(packet.Events);
            if (_visible)
                foreach (LiveEventInfo e in _events) _seen.Add(e.Id);
        }

        public Rect Bounds
        {
            get
            {
                Rect s = HudLayout.Safe;
                float w = Mathf.Min(Width, s.width - 16f);
                float h = Mathf.Min(Height, s.height - 8f);
                // Centred horizontally. Vertically it sits at 30% of the spare space: a 600-high
                // safe area with the 470 panel leaves 130, so the top lands 39 below the safe top.
                return new Rect(s.x + (s.width - w) * 0.5f, s.y + (s.height - h) * 0.3f, w, h);
            }
        }

        public bool ContainsMouse(Vector2 mouse) => _visible && Bounds.Contains(mouse);
        public void BringToFront() { }

        public void Draw()
        {
            if (!_visible) return;
            Rect r = Bounds;
            UiFrame.Paint(r, Loc.T("Tin tức & sự kiện"), 18f);
            if (UiFrame.Close(r)) Close();

            // One timestamp for the whole frame, so filtering, the running/upcoming split and the
            // countdowns all agree.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            List<LiveEventInfo> shown = new List<LiveEventInfo>();
            foreach (LiveEventInfo e in _events)
                if (e.EndsAtUnix > now) shown.Add(e);

            Rect body = UiFrame.Body(r, 18f);
            if (shown.Count == 0)
            {
                GUI.Label(new Rect(body.x, body.y, body.width, Line),
                    Loc.T("Hiện chưa có sự kiện nào."));
                return;
            }

            // ── Two columns: event list (left) | detail (right) ──
            int selIdx = 0;
            for (int i = 0; i < shown.Count; i++) if (shown[i].Id == _selected) selIdx = i;
            _selected = shown[selIdx].Id;

            // 48 pitch against a 44 button leaves a 4 px gap between rows.
            const float RowPick = 48f; // list pitch (RowHeight plus breathing room)
            float listW = Mathf.Min(ListWidth, body.width * 0.4f);
            Rect listCol = new Rect(body.x, body.y, listW, body.height);
            Rect detailCol = new Rect(body.x + listW + Pad, body.y, body.width - listW - Pad, body.height);

            // Event list column.
            UiFrame.Inset(listCol);
            // For example, 10 events need 480. When that exceeds the column, the width shrinks by
            // Pad to leave room for the scrollbar.
            float listContentH = shown.Count * RowPick;
            Rect listInner = new Rect(0, 0, listCol.width - (listContentH > listCol.height ? Pad : 0), Mathf.Max(listCol.height, listContentH));
            _listScroll = TouchScroll.Begin(listCol, _listScroll, listInner);
            Color priorList = GUI.color;
            for (int i = 0; i < shown.Count; i++)
            {
                LiveEventInfo e = shown[i];
                bool running = e.StartsAtUnix <= now;
                float ry = i * RowPick;
                // Selected row is brighter; running/upcoming keep their cue colours.
                GUI.color = i == selIdx ? Color.white : Muted;
                // An empty button only catches the click. The labels drawn after it on the same
                // rect carry the text.
                if (GUI.Button(new Rect(0, ry, listInner.width, RowHeight), GUIContent.none))
                {
                    _selected = e.Id;
                    // A new selection starts its detail at the top.
                    _scroll = Vector2.zero;
                }
                GUI.color = running ? Running : Upcoming;
                GUI.Label(new Rect(8f, ry + 2f, listInner.width - 16f, Line), e.Title, OneLineStyle());
                GUI.color = Muted;
                GUI.Label(new Rect(8f, ry + Line - 2f, listInner.width - 16f, Line),
                    running ? Loc.T("Đang diễn ra") : Loc.T("Sắp tới"), OneLineStyle());
            }
            GUI.color = priorList;
            TouchScroll.End(claim: true);

            // Detail pane: plain sheet, title + status, wrapping lines, its own scroll.
            UiFrame.Inset(detailCol);
            LiveEventInfo sel = shown[selIdx];
            bool running2 = sel.StartsAtUnix <= now;
            // Fixed order: 0 title, 1 gist, 2 timing. The Add*Lines helpers overwrite index 1 with
            // the server notice, and the colouring below keys on indexes 0 and 2. Reordering
            // breaks both.
            List<string> text = new List<string>
            {
                sel.Title,
                Effect(sel),
                (running2
                    ? Loc.T("Đang diễn ra · còn ") + Span(sel.EndsAtUnix - now)
                    : Loc.T("Sắp tới · bắt đầu sau ") + Span(sel.StartsAtUnix - now))
                + " · " + Clock(sel.StartsAtUnix) + " → " + Clock(sel.EndsAtUnix)
            };
            AddCollectLines(sel, text);
            GUIStyle wrap = WrapStyle();
            Rect inner = new Rect(detailCol.x + 8, detailCol.y + 6, detailCol.width - 16, detailCol.height - Pad);
            // Reserves room for the detail scrollbar, so wrapped heights match the width actually
            // drawn.
            float innerW = inner.width - 14f;
            float[] heights = new float[text.Count];
            float total = 0f;
            for (int i = 0; i < text.Count; i++)
            {
                // Each line is at least one Line tall and rounded up. Otherwise fractional heights
                // would drift the stacked labels.
                heights[i] = Mathf.Max(Line, Mathf.Ceil(wrap.CalcHeight(new GUIContent(text[i]), innerW)))
                    + (i < 3 ? 2f : 0f); // title / status / timing breathe a little
                total += heights[i];
            }

            // Content is never shorter than the viewport, so a short detail does not collapse the
            // scroll area.
            _scroll = TouchScroll.Begin(inner, _scroll, new Rect(0, 0, innerW, Mathf.Max(inner.height, total)));
            float cy = 0f;
            for (int i = 0; i < text.Count; i++)
            {
                GUI.color = i == 0 ? (running2 ? PaperRunning : PaperUpcoming)
                    : i == 2 ? UiInk.Dim // timing line
                    : UiInk.Text;
                GUI.Label(new Rect(0, cy, innerW, heights[i]), text[i], wrap);
                cy += heights[i];
            }
            // Restores the tint captured before the list, so later GUI drawing is not left
            // coloured.
            GUI.color = priorList;
            TouchScroll.End(claim: true);
        }

        private GUIStyle OneLineStyle()
        {
            // Built lazily on first Draw because GUI.skin is only usable inside OnGUI.
            if (_oneLine == null)
            {
                _oneLine = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
                _oneLine.normal.textColor = Color.white;
            }
            return _oneLine;
        }

        private GUIStyle WrapStyle()
        {
            if (_wrap == null)
            {
                _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
                _wrap.normal.textColor = Color.white;
            }
            return _wrap;
        }

        /// <summary>How to join a live event, chained from everything the server sent: gist →
        /// how to get in → which NPC crafts → what a box holds → per-tier lines.
        /// Kinds with nothing more keep their line.</summary>
        private void AddCollectLines(LiveEventInfo e, List<string> text)
        {
            EventDetailPacket d;
            // With no book bound, or no detail for this id, only the three base lines show.
            if (_book == null || !_book.TryGetDetail(e.Id, out d)) return;
            TopUpStreakDetailPacket streak;
            if (_book.TryGetStreak(e.Id, out streak)) { AddStreakLines(d, streak, text); return; }
            TopUpGiftDetailPacket gift;
            if (_book.TryGetGift(e.Id, out gift)) { AddGiftLines(d, gift, text); return; }
            // Streak and gift details win over the event type. Only one detail kind is ever
            // appended, and any type not handled here keeps just the three base lines.
            if (e.Type == LiveEventType.LevelRace || e.Type == LiveEventType.PowerRace)
            {
                AddRaceLines(d, text);
                return;
            }
            if (e.Type != LiveEventType.CollectExchange) return;

            // Server word when there is one.
            if (!string.IsNullOrEmpty(d.Notice)) text[1] = d.Notice;
            string level = EventBook.LevelLine(d);
            if (level.Length > 0) text.Add(level);
            // Costs join as count plus item name. For example, costs (3, A) and (2, B) give "box =
            // 3 A + 2 B". The line is skipped when no item name table is bound.
            if (d.Cost != null && d.Cost.Count > 0 && _itemName != null)
            {
                List<string> parts = new List<string>();
                for (int c = 0; c < d.Cost.Count; c++)
                    parts.Add(d.Cost[c].Count + " " + _itemName(ItemKind.Goods, d.Cost[c].GoodsId));
                text.Add(Loc.T("Một ") + _itemName(ItemKind.Goods, d.BoxGoodsId) + " = " + string.Join(" + ", parts.ToArray()));
            }
            if (d.NpcKeys != null && d.NpcKeys.Count > 0)
            {
                List<string> names = new List<string>();
                for (int k = 0; k < d.NpcKeys.Count; k++)
                    names.Add(_npcLabel != null ? _npcLabel(d.NpcKeys[k]) : d.NpcKeys[k]);
                text.Add(Loc.T("Chế hộp tại: ") + string.Join(" · ", names.ToArray()));
            }
            // One line per reward tier.
            if (d.Tiers != null)
                for (int t = 0; t < d.Tiers.Count; t++)
                    text.Add(EventBook.TierLine(d.Tiers[t], _itemName));
            // The hard deadline + the reward rule in player terms: when it hits zero,
            // nothing more can be crafted; already-crafted boxes are yours to open.
            text.Add(Loc.T("Hết giờ: không chế được nữa, nguyên liệu biến mất; hộp đã chế giữ lại. Thưởng hạng gửi qua Thư."));
        }

        /// <summary>Milestone kind detail: the rule and one line per milestone.</summary>
        private void AddGiftLines(EventDetailPacket detail, TopUpGiftDetailPacket gift, List<string> text)
        {
            if (!string.IsNullOrEmpty(detail.Notice)) text[1] = detail.Notice;
            if (gift.Milestones == null || gift.Milestones.Count == 0) return;
            text.Add(Loc.T("Quà theo mốc nạp (mốc cao nhận cả quà các mốc thấp hơn):"));
            for (int i = 0; i < gift.Milestones.Count; i++)
                text.Add(EventBook.GiftLine(gift.Milestones[i], _itemName));
            text.Add(Loc.T("Tính tổng tiền nạp của nhân vật trong giờ sự kiện. Quà gửi qua Thư ngay khi nạp đủ mốc; mỗi mốc nhận một lần."));
        }

        /// <summary>Consecutive-days detail: the daily amount and one line per day.</summary>
        private void AddStreakLines(EventDetailPacket detail, TopUpStreakDetailPacket streak, List<string> text)
        {
            if (!string.IsNullOrEmpty(detail.Notice)) text[1] = detail.Notice;
            if (streak.Days == null || streak.Days.Count == 0) return;
            text.Add(Loc.T("Mỗi ngày nạp đủ ") + EventBook.Number(streak.DailyVnd) + Loc.T(" đ nhận quà ngày đó qua Thư:"));
            for (int i = 0; i < streak.Days.Count; i++)
                text.Add(EventBook.StreakLine(i + 1, streak.Days[i], _itemName));
            text.Add(Loc.T("Phải nạp liền mỗi ngày; bỏ trống một ngày thì tính lại từ ngày 1. Nhiều lần nạp trong ngày được cộng dồn. Đổi ngày lúc 0h."));
        }

        /// <summary>Race detail: the reward tiers appended to the rule lines the event already ships.</summary>
        private void AddRaceLines(EventDetailPacket detail, List<string> text)
        {
            if (!string.IsNullOrEmpty(detail.Notice)) text[1] = detail.Notice;
            if (detail.Tiers == null || detail.Tiers.Count == 0) return;
            text.Add(Loc.T("Phần thưởng (mỗi tài khoản một suất):"));
            for (int i = 0; i < detail.Tiers.Count; i++)
                text.Add(EventBook.TierLine(detail.Tiers[i], _itemName));
            text.Add(Loc.T("Trang bị đang hiện theo cấp hiện tại của bạn; lúc chốt phát theo cấp của bạn khi ấy. Thưởng gửi qua Thư sau khi sự kiện kết thúc."));
        }

        /// <summary>Plain-language gist per event kind; unknown types get a generic line.</summary>
        private static string Effect(LiveEventInfo e)
        {
            // The percent is shown as a multiplier with up to two decimals: 150 → "x1.5", 200 →
            // "x2", 125 → "x1.25". InvariantCulture keeps the dot regardless of the player's
            // locale.
            string mult = "x" + (e.MultiplierPercent / 100.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            switch (e.Type)
            {
                case LiveEventType.ExperienceRate:
                    return mult + Loc.T(" kinh nghiệm khi hạ quái");
                case LiveEventType.CollectExchange:
                    return Loc.T("Hạ quái nhặt nguyên liệu, tới NPC sự kiện chế hộp quà, đua top theo số hộp");
                case LiveEventType.LevelRace:
                    // For race kinds the same field is printed as a plain count of ranked places,
                    // not as a multiplier.
                    return Loc.T("Đua top cấp: ") + e.MultiplierPercent + Loc.T(" người cấp cao nhất lúc kết thúc nhận quà theo mốc cấp qua Thư");
                case LiveEventType.PowerRace:
                    return Loc.T("Đua top lực chiến: ") + e.MultiplierPercent + Loc.T(" hạng đầu lúc kết thúc nhận thưởng qua Thư");
                case LiveEventType.TopUpGift:
                    return Loc.T("Tích luỹ nạp: nạp đủ mốc nhận quà qua Thư");
                case LiveEventType.TopUpStreak:
                    return Loc.T("Nạp liên tiếp: mỗi ngày nạp đủ mức nhận quà ngày đó qua Thư");
                default:
                    return Loc.T("Sự kiện đặc biệt");
            }
        }

        /// <summary>Unix seconds in the player's local clock — events announce in local time.</summary>
        private static string Clock(long unix)
        {
            // Shown in local time with no year. Events announce in the player's own clock.
            DateTimeOffset t = DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime();
            return t.ToString("HH:mm dd/MM", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Span(long seconds)
        {
            // Also catches zero and negative spans, which can appear when a start or end passes
            // between packets.
            if (seconds < 60) return Loc.T("dưới 1 phút");
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            // Whole units only, and smaller units are dropped. For example, 93784 s gives 1 day 2
            // hours, and 5400 s gives 1 hour 30 minutes.
            if (t.TotalDays >= 1) return ((int)t.TotalDays) + Loc.T(" ngày ") + t.Hours + Loc.T(" giờ");
            if (t.TotalHours >= 1) return ((int)t.TotalHours) + Loc.T(" giờ ") + t.Minutes + Loc.T(" phút");
            return t.Minutes + Loc.T(" phút");
        }
    }
}
