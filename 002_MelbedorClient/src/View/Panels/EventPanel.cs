/*
 * Shows one live event in a three-tab window: crafting boxes from materials, buying materials with
 * gems, and a paged ranking with prize tiers. Open picks the event and NPC and resets the view.
 * Bind supplies the event book, the inventory and name lookups, and the gem balance. Draw reads
 * the event from the book each frame and closes the panel if the book no longer has it. Button
 * clicks are not sent directly: they queue intent packets or raise a ranking-request flag, which
 * the caller drains through TakeIntent and TakeRanking. Server replies come back through the two
 * Apply overloads, which ignore packets for any other event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// The event site: craft boxes, trade materials for gems, see the ranking.
    /// </summary>
    public sealed class EventPanel : IFramedPanel, ISessionScoped
    {
        /// <summary>
        /// Pixel sizes for the layout: Line is the height of one text label and Row is the height
        /// of one button row.
        /// </summary>
        private const float Width = 520f, Height = 430f, Pad = 12f, Line = 22f, Row = 30f;
        /// <summary>
        /// While the ranking tab is drawn, it asks the server again once this many seconds of
        /// unscaled time have passed.
        /// </summary>
        private const float RankRefreshSeconds = 30f;

        /// <summary>
        /// Tab captions are kept as marked source strings and translated by Tabs on every access.
        /// Index 2 is the ranking tab, which Apply and Draw check for.
        /// </summary>
        private static readonly string[] TabsVi = { Loc.N("Chế hộp"), Loc.N("Mua nguyên liệu"), Loc.N("Xếp hạng") };
        private static string[] Tabs => Loc.Array(TabsVi);
        private static readonly Color Gold = UiInk.Gold, Good = UiInk.Good, Bad = UiInk.Bad, Muted = UiInk.Dim;

        private bool _visible;
        private long _eventId;
        private int _tab;
        /// <summary>
        /// Sent in every intent packet. Open turns null into an empty string.
        /// </summary>
        private string _npcKey = "";
        private string _message = "";
        private bool _messageBad;
        private EventBook _book;
        /// <summary>
        /// Returns how many of a goods id the player holds. When it is null, Have answers 0, so
        /// nothing counts as craftable.
        /// </summary>
        private Func<ushort, int> _have;
        private Func<ItemKind, ushort, string> _itemName;
        private long _gems;
        /// <summary>
        /// Filled by button clicks and drained one packet per TakeIntent call. The buy-for-one-box
        /// button enqueues one packet per cost line.
        /// </summary>
        private readonly Queue<EventIntentPacket> _intents = new Queue<EventIntentPacket>();
        private bool _hasRanking;
        private EventRankingPacket _ranking;
        /// <summary>
        /// One-shot flag: AskRanking sets it and TakeRanking clears it.
        /// </summary>
        private bool _rankRequest;
        private byte _rankPage;
        /// <summary>
        /// Unscaled time of the last ranking request, compared against RankRefreshSeconds in
        /// DrawRanking.
        /// </summary>
        private float _rankAskedAt;
        private Vector2 _scroll;

        public string Name => Loc.T("sự kiện");
        public bool Visible => _visible;
        public long EventId => _eventId;

        /// <summary>
        /// Clearing the queue drops intents still tagged with the previous event id. No ranking is
        /// requested here; that waits until the ranking tab is chosen.
        /// </summary>
        public void Open(long eventId, string npcKey)
        {
            _visible = true;
            _eventId = eventId;
            _npcKey = npcKey ?? "";
            _tab = 0;
            _message = "";
            _hasRanking = false;
            _rankPage = 0;
            _scroll = Vector2.zero;
            _intents.Clear();
        }

        public void Close() => _visible = false;

        /// <summary>
        /// Drops pending intents and any ranking request, so nothing from the old session is sent
        /// in the new one.
        /// </summary>
        public void ResetForNewSession()
        {
            _visible = false;
            _intents.Clear();
            _hasRanking = false;
            _rankRequest = false;
            _message = "";
        }

        /// <summary>
        /// Draw closes the panel while the book is null. _gems is only the figure shown and
        /// compared against, not a live balance.
        /// </summary>
        public void Bind(EventBook book, Func<ushort, int> have, Func<ItemKind, ushort, string> itemName, long gems)
        {
            _book = book;
            _have = have;
            _itemName = itemName;
            _gems = gems;
        }

        /// <summary>
        /// Returns at most one packet per call, so the caller should loop until it returns false.
        /// </summary>
        public bool TakeIntent(out EventIntentPacket intent)
        {
            if (_intents.Count == 0) { intent = default(EventIntentPacket); return false; }
            intent = _intents.Dequeue();
            return true;
        }

        /// <summary>
        /// Always reports the current event and page, but returns true only once per AskRanking.
        /// </summary>
        public bool TakeRanking(out long eventId, out byte page)
        {
            eventId = _eventId;
            page = _rankPage;
            bool wanted = _rankRequest;
            _rankRequest = false;
            return wanted;
        }

        /// <summary>
        /// A rejection is shown in red using the book's description. A success is shown in green.
        /// </summary>
        public void Apply(EventResultPacket result)
        {
            if (result.EventId != _eventId) return;
            if (result.Rejection != EventRejection.None)
            {
                _message = EventBook.Describe(result.Rejection); _messageBad = true; return;
            }
            _messageBad = false;
            // A successful craft reports the server's running total of crafted boxes; any other
            // action gets a short confirmation.
            _message = result.Action == EventAction.Craft ? Loc.T("Chế hộp thành công — bạn đã chế tổng cộng ") + EventBook.Number(result.MyBoxes) + Loc.T(" hộp.") : Loc.T("Đã mua.");
            // Refetches the page already on screen, so a new craft shows up at once when the
            // ranking tab is open.
            if (result.Action == EventAction.Craft && _tab == 2) AskRanking(_rankPage);          // the list just changed
        }

        /// <summary>
        /// Takes the page number from the packet, so later refreshes ask for the page actually
        /// displayed.
        /// </summary>
        public void Apply(EventRankingPacket packet)
        {
            if (packet.EventId != _eventId) return;
            _ranking = packet; _hasRanking = true; _rankPage = packet.Page;
        }

        private void AskRanking(byte page)
        {
            _rankPage = page;
            _rankRequest = true;
            _rankAskedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Clearing the message hides the previous result while the request is pending. Count is
        /// capped at 999; for example, craftable 1500 sends 999.
        /// </summary>
        private void Craft(int count)
        {
            if (count <= 0) return;
            _message = "";
            _intents.Enqueue(new EventIntentPacket { Action = EventAction.Craft, EventId = _eventId,
                                                     Count = (ushort)Mathf.Min(count, 999), NpcKey = _npcKey });
        }

        /// <summary>
        /// Same pattern as Craft, with the quantity capped at 9999.
        /// </summary>
        private void Buy(ushort goodsId, int count)
        {
            if (count <= 0) return;
            _message = "";
            _intents.Enqueue(new EventIntentPacket { Action = EventAction.BuyGoods, EventId = _eventId, GoodsId = goodsId,
                                                     Count = (ushort)Mathf.Min(count, 9999), NpcKey = _npcKey });
        }

        private string NameOf(ushort goodsId) => _itemName == null ? Loc.T("Vật phẩm") : _itemName(ItemKind.Goods, goodsId);
        private int Have(ushort goodsId) => _have == null ? 0 : _have(goodsId);

        // ---- layout -----------------------------------------------------------------------------
        public Rect Bounds
        {
            // Width and height shrink to fit the safe area, the panel is centred horizontally, and
            // it sits 30% down the spare height. For example, with a safe height of 1080 and h =
            // 430, the top is 195 below the safe top.
            get
            {
                Rect safe = HudLayout.Safe;
                float w = Mathf.Min(Width, safe.width - 16f), h = Mathf.Min(Height, safe.height - 8f);
                return new Rect(safe.x + (safe.width - w) * 0.5f, safe.y + (safe.height - h) * 0.3f, w, h);
            }
        }

        public bool ContainsMouse(Vector2 mouse) => _visible && Bounds.Contains(mouse);

        public void BringToFront()
        {
        }

        // ---- draw -------------------------------------------------------------------------------
        public void Draw()
        {
            if (!_visible) return;
            // The event must still be known to the book; otherwise the panel closes itself before
            // painting anything.
            if (_book == null || !_book.TryGet(_eventId, out LiveEventInfo info, out EventDetailPacket detail)) { Close(); return; }
            // Current Unix seconds, used both for the running check and for the remaining-time
            // text.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool running = EventBook.IsRunning(info, now);

            Rect r = Bounds;
            UiFrame.Paint(r, null);
            float left = r.x + Pad, width = r.width - Pad * 2;
            float y = r.y + Pad;
            Color prevColor = GUI.color;

            UiFrame.Title(r, info.Title);
            if (UiFrame.Close(r)) { Close(); return; }
            // Skips the 39-pixel title strip plus a 6-pixel gap.
            y = r.y + 39f + 6f;

            // The status line is dim while the event runs and red once it has ended.
            GUI.color = running ? Muted : Bad;
            GUI.Label(new Rect(left, y, width, Line), running
                ? Loc.T("Còn ") + Span(info.EndsAtUnix - now) + Loc.T(" · bạn đã chế ") + EventBook.Number(detail.MyBoxes) + Loc.T(" hộp")
                : Loc.T("Sự kiện đã kết thúc — không chế được nữa. Hộp đã chế vẫn mở được."), Tint());
            GUI.color = prevColor;
            y += 26f;

            // Three tabs share the width minus two 4-pixel gaps.
            float tabW = (width - 8f) / Tabs.Length;
            for (int i = 0; i < Tabs.Length; i++)
            {
                bool was = GUI.enabled;
                // The selected tab is drawn disabled, which marks it as current and makes it
                // unclickable.
                GUI.enabled = _tab != i;
                if (UiButton.Draw(new Rect(left + i * (tabW + 4f), y, tabW, 30f), Tabs[i]))
                {
                    _tab = i;
                    _scroll = Vector2.zero;
                    // Entering the ranking tab always starts from page 0.
                    if (i == 2) AskRanking(0);
                }
                GUI.enabled = was;
            }
            y += 38f;

            float bottom = r.yMax - Pad - Line;                 // the message line sits above the close padding
            Rect body = new Rect(left, y, width, bottom - y - 4f);
            // Tab 2 and any unexpected index fall through to the ranking view.
            switch (_tab)
            {
                case 0: DrawCraft(body, detail, running); break;
                case 1: DrawShop(body, detail, running); break;
                default: DrawRanking(body, detail); break;
            }

            if (_message.Length > 0)
            {
                GUI.color = _messageBad ? Bad : Good;
                GUI.Label(new Rect(left, bottom, width, Line), _message, Tint());
                GUI.color = prevColor;
            }
        }

        private void DrawCraft(Rect area, EventDetailPacket detail, bool running)
        {
            Color prev = GUI.color;
            float y = area.y;

            // What one box needs, and what you have against it.
            GUI.Label(new Rect(area.x, y, area.width, Line), Loc.T("Một ") + NameOf(detail.BoxGoodsId) + Loc.T(" cần:"));
            y += 24f;
            // A null cost list is treated as empty.
            int costs = detail.Cost == null ? 0 : detail.Cost.Count;
            for (int i = 0; i < costs; i++)
            {
                EventGoodsCount cost = detail.Cost[i];
                int have = Have(cost.GoodsId);
                // A cost line turns green when held count meets the required count, otherwise red.
                GUI.color = have >= cost.Count ? Good : Bad;
                GUI.Label(new Rect(area.x + Pad, y, area.width - Pad, Line),
                    NameOf(cost.GoodsId) + Loc.T(": có ") + EventBook.Number(have) + Loc.T(" / cần ") + cost.Count, Tint());
                y += Line;
            }
            GUI.color = prev;
            y += 6f;

            int craftable = EventBook.Craftable(detail, Have);
            GUI.Label(new Rect(area.x, y, area.width, Line), Loc.T("Chế được ngay: ") + EventBook.Number(craftable) + Loc.T(" hộp"));
            y += 28f;

            bool was = GUI.enabled;
            // Despite the name, this is the width of three buttons separated by two 8-pixel gaps.
            float halves = (area.width - 16f) / 3f;
            // The buttons need the event to be running and enough materials. Craft 10 requires at
            // least 10 craftable. The craft-all label clamps to 999 to match the cap in Craft.
            GUI.enabled = running && craftable >= 1;
            if (UiButton.Draw(new Rect(area.x, y, halves, 30f), Loc.T("Chế 1 hộp"))) Craft(1);
            GUI.enabled = running && craftable >= 10;
            if (UiButton.Draw(new Rect(area.x + halves + 8f, y, halves, 30f), Loc.T("Chế 10 hộp"))) Craft(10);
            GUI.enabled = running && craftable >= 1;
            if (UiButton.Draw(new Rect(area.x + (halves + 8f) * 2f, y, halves, 30f), Loc.T("Chế tất cả (") + Mathf.Min(craftable, 999) + ")")) Craft(craftable);
            GUI.enabled = was;
            y += 40f;

            GUI.color = Muted;
            string level = EventBook.LevelLine(detail);
            // The drop-level hint appears only when LevelLine returns text, and then pushes the
            // next note down.
            if (level.Length > 0) { GUI.Label(new Rect(area.x, y, area.width, 44f), Loc.T("Nguyên liệu rơi khi hạ quái. ") + level + ".", TintWrap()); y += 44f; }
            GUI.Label(new Rect(area.x, y, area.width, 44f), Loc.T("Nguyên liệu không giao dịch được và biến mất khi sự kiện kết thúc. Hộp đã chế thì giữ lại."), TintWrap());
            GUI.color = prev;
        }

        private void DrawShop(Rect area, EventDetailPacket detail, bool running)
        {
            Color prev = GUI.color;
            float y = area.y;
            GUI.color = Gold;
            GUI.Label(new Rect(area.x, y, area.width, Line), Loc.T("Ngọc của bạn: ") + EventBook.Number(_gems), Tint());
            GUI.color = prev;
            y += 26f;

            int entries = detail.Shop == null ? 0 : detail.Shop.Count;
            // With no shop entries the tab shows a notice and returns, so the one-box bundle
            // button is also hidden.
            if (entries == 0) { GUI.Label(new Rect(area.x, y, area.width, Line), Loc.T("Sự kiện này không bán nguyên liệu.")); return; }

            bool was = GUI.enabled;
            // The label column leaves room for three 62-pixel quantity buttons, each with a
            // 6-pixel gap.
            float qtyW = 62f, labelW = area.width - (qtyW + 6f) * 3f;
            for (int i = 0; i < entries; i++)
            {
                EventShopEntry entry = detail.Shop[i];
                GUI.Label(new Rect(area.x, y + 4f, labelW, Line), NameOf(entry.GoodsId) + " — " + entry.Gems + Loc.T(" ngọc (đang có ") + EventBook.Number(Have(entry.GoodsId)) + ")");
                int[] quick = { 1, 10, 100 };
                for (int q = 0; q < quick.Length; q++)
                {
                    // Enabled only if the shown gems cover price times quantity. The product is
                    // computed in long.
                    GUI.enabled = running && _gems >= (long)entry.Gems * quick[q];
                    if (UiButton.Draw(new Rect(area.x + labelW + q * (qtyW + 6f), y, qtyW, 30f), "+" + quick[q]))
                        Buy(entry.GoodsId, quick[q]);
                }
                GUI.enabled = was;
                y += Row + 6f;
            }

            // When the book gives a positive bundle price, the button queues one Buy per cost line
            // for that line's count.
            long perBox = EventBook.BoxPrice(detail);
            if (perBox > 0)
            {
                y += 4f;
                GUI.enabled = running && _gems >= perBox;
                if (UiButton.Draw(new Rect(area.x, y, area.width, 30f), Loc.T("Mua đủ nguyên liệu cho 1 hộp — ") + EventBook.Number(perBox) + Loc.T(" ngọc")))
                    for (int i = 0;i < detail.Cost.Count;i++) Buy(detail.Cost[i].GoodsId, detail.Cost[i].Count);
                GUI.enabled = was;
                y += Row + 6f;
            }

            GUI.color = Muted;
            GUI.Label(new Rect(area.x, y, area.width, 44f), Loc.T("Mua xong sang tab Chế hộp để chế. Chỉ bán trong giờ sự kiện."), TintWrap());
            GUI.color = prev;
        }

        private void DrawRanking(Rect area, EventDetailPacket detail)
        {
            Color prev = GUI.color;

            // Keeps the ranking fresh while the tab stays open; the request goes out on the next
            // TakeRanking.
            if (Time.unscaledTime - _rankAskedAt > RankRefreshSeconds) AskRanking(_rankPage);

            int tiers = detail.Tiers == null ? 0 : detail.Tiers.Count;
            string[] lines = new string[tiers];
            float[] heights = new float[tiers];
            // Each tier line is measured with the word-wrap style, rounded up, and given at least
            // one Line of height.
            float width = area.width - 18f, contentHeight = 0f;                      // 18 is the scroll bar's width
            for (int i = 0;i < tiers;i++)
            {
                lines[i] = EventBook.TierLine(detail.Tiers[i], _itemName);
                heights[i] = Mathf.Max(Line, Mathf.Ceil(Wrap().CalcHeight(new GUIContent(lines[i]), width)));
                contentHeight += heights[i];
            }
            int rows = _hasRanking && _ranking.Rows != null ? _ranking.Rows.Count : 0;
            // Reserves height for the header, ranking rows, your-own line and spacing (rows + 4
            // lines), the 30-pixel page buttons, and 16 pixels of margin.
            contentHeight += Line * (rows + 4) + 30f + 16f;                          // ranking block + page buttons + prize block

            // The scroll content is never shorter than the visible area.
            _scroll = TouchScroll.Begin(area, _scroll, new Rect(0f, 0f, width, Mathf.Max(area.height, contentHeight)));
            float y = 0f;

            GUI.color = Gold;
            GUI.Label(new Rect(0f, y, width, Line), Loc.T("Xếp theo tổng số hộp đã chế — bằng nhau thì ai đạt trước xếp trên"), Tint());
            GUI.color = prev;
            y += Line;
            // Until the first ranking packet arrives, a waiting line is shown instead of rows and
            // page buttons.
            if (!_hasRanking) { GUI.Label(new Rect(0f, y, width, Line), Loc.T("Đang hỏi máy chủ…")); y += Line; }
            else
            {
                if (rows == 0) { GUI.Label(new Rect(0f, y, width, Line), Loc.T("Chưa ai chế hộp nào — hãy là người đầu tiên!")); y += Line; }
                for (int i = 0; i < rows; i++)
                {
                    EventRankRow row = _ranking.Rows[i];
                    // Ranks 1 to 3 are drawn in gold.
                    GUI.color = row.Rank <= 3 ? Gold : UiInk.Text;
                    GUI.Label(new Rect(0f, y, 44f, Line), "#" + row.Rank, Tint());
                    GUI.Label(new Rect(48f, y, width - 150f, Line), row.Name, Tint());
                    GUI.Label(new Rect(width - 100f, y, 100f, Line), EventBook.Number(row.Boxes) + Loc.T(" hộp"), RightStyle());
                    y += Line;
                }
                GUI.color = prev;

                GUI.color = Good;
                // A MyRank of 0 or less is shown as not yet ranked.
                GUI.Label(new Rect(0f, y, width, Line), Loc.T("Bạn: ") + (_ranking.MyRank > 0 ? Loc.T("hạng ") + _ranking.MyRank : Loc.T("chưa có hạng"))
                    + " · " + EventBook.Number(_ranking.MyBoxes) + Loc.T(" hộp"), Tint());
                GUI.color = prev;
                y += Row - 4f;

                bool was = GUI.enabled;
                // Previous is enabled after page 0 and Next while another page exists. The page
                // label treats a count of 0 as 1.
                GUI.enabled = _ranking.Page > 0;
                if (UiButton.Draw(new Rect(0f, y, 70f, 30f), Loc.T("< Trước"))) AskRanking((byte)(_ranking.Page - 1));
                GUI.enabled = _ranking.Page + 1 < _ranking.PageCount;
                if (UiButton.Draw(new Rect(width - 70f, y, 70f, 30f), Loc.T("Sau >"))) AskRanking((byte)(_ranking.Page + 1));
                GUI.enabled = was;
                GUI.Label(new Rect(78f, y + 4f, width - 156f, Line), Loc.T("Trang ") + (_ranking.Page + 1) + "/" + Mathf.Max(1, _ranking.PageCount), CenterStyle());
                y += Row + 8f;
            }

            GUI.color = Gold;
            GUI.Label(new Rect(0f, y, width, Line), Loc.T("Phần thưởng (gửi qua Thư vài phút sau khi sự kiện kết thúc)"), Tint());
            GUI.color = prev;
            y += Line;
            for (int i = 0; i < tiers; i++) { GUI.Label(new Rect(0f, y, width, heights[i]), lines[i], Wrap()); y += heights[i]; }

            TouchScroll.End();
        }

        /// <summary>
        /// Styles are created lazily on first use and then shared by every panel instance.
        /// </summary>
        private static GUIStyle _wrap, _right, _center, _tint, _tintWrap;
        private static GUIStyle Wrap() { if (_wrap == null) { _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true }; _wrap.normal.textColor = UiInk.Text; } return _wrap; }
        private static GUIStyle RightStyle() { if (_right == null) { _right = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight }; _right.normal.textColor = Color.white; } return _right; }
        private static GUIStyle CenterStyle() { if (_center == null) { _center = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter }; _center.normal.textColor = UiInk.Text; } return _center; }
        private static GUIStyle Tint() { if (_tint == null) { _tint = new GUIStyle(GUI.skin.label); _tint.normal.textColor = Color.white; } return _tint; }
        private static GUIStyle TintWrap() { if (_tintWrap == null) { _tintWrap = new GUIStyle(GUI.skin.label) { wordWrap = true }; _tintWrap.normal.textColor = Color.white; } return _tintWrap; }

        /// <summary>
        /// Under 60 seconds, including negative values, shows a fixed short text. Otherwise it
        /// shows days and hours, hours and minutes, or minutes. For example, 90061 s gives 1 day 1
        /// hour, and 3700 s gives 1 hour 1 minute.
        /// </summary>
        private static string Span(long seconds)
        {
            if (seconds < 60) return Loc.T("dưới 1 phút");
            TimeSpan t = TimeSpan.FromSeconds(seconds);
            if (t.TotalDays >= 1) return (int)t.TotalDays + Loc.T(" ngày ") + t.Hours + Loc.T(" giờ");
            if (t.TotalHours >= 1) return (int)t.TotalHours + Loc.T(" giờ ") + t.Minutes + Loc.T(" phút");
            return t.Minutes + Loc.T(" phút");
        }
    }
}
