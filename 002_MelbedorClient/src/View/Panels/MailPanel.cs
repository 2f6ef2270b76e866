using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// The in-game mailbox: one window with a scrolled list of mails on the
    /// left (subject, sender and time remaining) and the open mail's body and
    /// its attachments on the right. The footer holds delete, delete-read and
    /// claim-all; claiming a single mail sits under its attachments.
    /// </summary>
    public sealed class MailPanel : IFramedPanel, IPanel, ISessionScoped
    {
        const float Width = 720f;
        const float Height = 500f;
        const float Pad = 12f;
        const float Line = 24f;
        const float ListWidth = 260f;

        /// <summary>The unread / unclaimed count the bar and the notice read.</summary>
        public MailBadgePacket Badge { get; private set; }
        public bool HasBadge => Badge.Unread > 0 || Badge.Unclaimed > 0;

        public string Name => "mail";
        public bool Visible => _visible;

        // Pages of a listing collect here and replace the rows once the last one arrives.
        readonly List<MailHeader> _rows = new();
        readonly List<MailHeader> _incoming = new();
        bool _visible;
        long _selected;
        MailDetailPacket? _detail;
        string _message = "";
        Vector2 _listScroll;
        Vector2 _detailScroll;
        readonly Queue<MailIntentPacket> _outbox = new();

        // Set while a change is in flight; its result clears it.
        bool _waiting;

        const float FooterHeight = 46f;
        const float ButtonHeight = 30f;
        const float DetailPad = 10f;
        Vector2 _giftScroll;
        static GUIStyle _wrapStyle;
        static GUIStyle _rowRight;
        static GUIStyle _messageStyle;
        static GUIStyle _rowStyle;

        static readonly Color Unread = new(1f, 0.85f, 0.4f);
        static readonly Color Muted = new(0.7f, 0.7f, 0.7f);

        static readonly Color Gold = UiInk.Gold;
        static readonly Color Faded = UiInk.Dim;

        /// <summary>
        /// Each open clears the last message and asks for a fresh listing.
        /// </summary>
        public void Open() { _visible = true; _message = ""; Send(MailAction.List, 0); }
        public void Toggle() { if (_visible) Close(); else Open(); }
        public void Close() => _visible = false;

        public void ResetForNewSession()
        {
            _visible = false;
            _rows.Clear();
            _incoming.Clear();
            _outbox.Clear();
            _selected = 0;
            _detail = null;
            _message = "";
            _waiting = false;
            Badge = default;
        }

        void Send(MailAction action, long mailId)
        {
            _outbox.Enqueue(new MailIntentPacket { Action = action, MailId = mailId });
            // Reads are safe to repeat, so only a change locks the buttons.
            if (IsChange(action)) _waiting = true;
        }

        static bool IsChange(MailAction action) => action != MailAction.List && action != MailAction.Open;

        /// <summary>
        /// Hands out the queued requests one at a time, oldest first; false once the queue is
        /// empty, so the caller drains it in a loop.
        /// </summary>
        public bool TakeSend(out MailAction action, out long mailId)
        {
            if (_outbox.Count == 0)
            {
                action = default;
                mailId = 0;
                return false;
            }
            var intent = _outbox.Dequeue();
            action = intent.Action;
            mailId = intent.MailId;
            return true;
        }

        public void ApplyBadge(MailBadgePacket badge)
        {
            // New mail while the window is open refreshes the list.
            if (_visible && badge.Unread > Badge.Unread)
                Send(MailAction.List, 0);
            Badge = badge;
        }

        /// <summary>
        /// Pages build up in _incoming and the visible rows are swapped only when the last page
        /// lands, so the list never shows half a listing. Page 0 always starts a fresh buffer. With
        /// PageCount 3, pages 0 and 1 return early and page 2 swaps. With PageCount 0 or 1, page 0
        /// swaps at once.
        /// </summary>
        public void ApplyList(MailListPacket page)
        {
            if (page.Page == 0)
                _incoming.Clear();
            if (page.Rows != null)
                _incoming.AddRange(page.Rows);
            if (page.Page + 1 < page.PageCount)
                return;

            _rows.Clear();
            _rows.AddRange(_incoming);
            _incoming.Clear();
            // The open mail is closed when the new listing no longer holds it, because the detail
            // pane reads its header from _rows.
            if (_selected != 0 && IndexOf(_selected) < 0)
            {
                _selected = 0;
                _detail = null;
            }
        }

        public void ApplyResult(MailResultPacket result)
        {
            if (IsChange(result.Action))
                _waiting = false;
            _message = Describe(result);

            // Any Detail result that names the open mail closes it, whatever its Result.
            if (result.Action == MailAction.Open && result.MailId == _selected)
            {
                _selected = 0;
                _detail = null;
            }
            if (result.Action == MailAction.Delete && result.Result == MailResult.Ok && result.MailId == _selected)
            {
                _selected = 0;
                _detail = null;
            }
            if (!_visible || result.Action == MailAction.List)
                return;

            // Every result other than a listing's own re-lists while the window is open, so flags
            // like Read and Claimed refresh from the server. Nothing is re-fetched while the window
            // is closed.
            Send(MailAction.List, 0);
            // A claimed mail's detail is fetched again so it shows as claimed.
            if (_selected != 0 && result.Action == MailAction.Claim && result.MailId == _selected)
                Send(MailAction.Open, _selected);
        }

        /// <summary>
        /// Only the detail of the mail still open is kept; one that arrives after the player
        /// picked another row is dropped.
        /// </summary>
        public void ApplyDetail(MailDetailPacket detail)
        {
            if (detail.MailId != _selected)
                return;
            _detail = detail;
        }

        /// <summary>The footer line for a server result.</summary>
        public static string Describe(MailResultPacket result)
        {
            switch (result.Result)
            {
                case MailResult.Ok:
                    if (result.Action == MailAction.ClaimAll)
                        return Loc.T("Đã nhận quà của ") + result.Claimed + Loc.T(" thư.");
                    if (result.Action == MailAction.DeleteRead)
                        return Loc.T("Đã xoá ") + result.Claimed + Loc.T(" thư.");
                    if (result.Action == MailAction.Claim)
                        return Loc.T("Đã nhận quà.");
                    return result.Action == MailAction.Delete ? Loc.T("Đã xoá thư.") : "Xong.";
                case MailResult.PartlyClaimed:
                    return Loc.T("Đã nhận ") + result.Claimed + Loc.T(" thư — ") + result.Skipped + Loc.T(" thư còn lại không vừa túi.");
                case MailResult.BagFull: return Loc.T("Túi không đủ chỗ — dọn túi rồi nhận lại (thư vẫn còn nguyên).");
                case MailResult.AlreadyClaimed: return Loc.T("Thư này đã nhận quà rồi.");
                case MailResult.Expired: return Loc.T("Thư đã hết hạn.");
                case MailResult.Locked: return Loc.T("Không xoá được: thư còn quà chưa nhận, hoặc là thư quan trọng.");
                case MailResult.TooFast: return Loc.T("Chậm lại một chút.");
                case MailResult.NotLoaded: return Loc.T("Thư đang tải — thử lại sau giây lát.");
                case MailResult.Broken: return Loc.T("Quà trong thư bị lỗi — hãy báo quản trị (thư vẫn còn nguyên).");
                case MailResult.NothingToDo: return Loc.T("Không có thư nào để làm.");
                // Any result not listed above, including values added later, reads as "not found".
                default: return Loc.T("Không tìm thấy thư.");
            }
        }

        public Rect Bounds
        {
            get
            {
                // Clamped to the safe play area, so small screens do not clip
                // the footer buttons.
                Rect safe = HudLayout.Safe;
                float width = Mathf.Min(Width, safe.width - 16f);
                float height = Mathf.Min(Height, safe.height - 8f);
                // Width leaves an 8-pixel margin on each side, and the window sits at 30% of the
                // spare height. In a 640x400 safe area it is 624x392, at safe.x + 8 and safe.y +
                // 2.4.
                return new Rect(safe.x + (safe.width - width) * 0.5f, safe.y + (safe.height - height) * 0.3f, width, height);
            }
        }

        public bool ContainsMouse(Vector2 mouse) => _visible && Bounds.Contains(mouse);
        public void BringToFront() { }

        int IndexOf(long mailId)
        {
            for (int i = 0; i < _rows.Count; i++)
                if (_rows[i].MailId == mailId) return i;
            return -1;
        }

        public void Draw()
        {
            if (!_visible) return;
            Rect window = Bounds;

            UiFrame.Paint(window, Loc.T("Thư") + (Badge.Unclaimed > 0 ? " · " + Badge.Unclaimed + Loc.T(" thư có quà") : ""), FooterHeight);
            if (UiFrame.Close(window)) Close();
            Rect body = UiFrame.Body(window, FooterHeight);

            // A scrolled list on the left, the open mail's text and its
            // attachments on the right.
            float listWidth = Mathf.Min(ListWidth, body.width * 0.42f);
            DrawList(new Rect(body.x, body.y, listWidth, body.height));
            DrawDetail(new Rect(body.x + listWidth + Pad, body.y, body.width - listWidth - Pad, body.height));

            // Delete and delete-read sit on the left, claim-all apart on the right.
            Rect footer = UiFrame.Footer(window, FooterHeight);
            float by = footer.y + 8f;
            int index = IndexOf(_selected);
            bool deletable = false;
            if (index >= 0)
            {
                var open = _rows[index];
                // The Delete button is enabled only for a listed, non-important mail that has no
                // gift or whose gift is already claimed.
                bool claimable = ((int)open.Flags & (int)MailFlags.HasAttachment) != 0;
                bool unclaimed = ((int)open.Flags & (int)MailFlags.Claimed) == 0;
                // The client mirrors the server rule for the greyed button only;
                // the server still decides.
                deletable = ((int)open.Flags & (int)MailFlags.Locked) == 0 &&
                    (!claimable || !unclaimed);
            }
            GUI.enabled = !_waiting && deletable;
            if (UiButton.Draw(new Rect(footer.x, by, 90f, ButtonHeight), Loc.T("Xoá")))
                Send(MailAction.Delete, _selected);
            GUI.enabled = !_waiting;
            if (UiButton.Draw(new Rect(footer.x + 98f, by, 140f, ButtonHeight), Loc.T("Xoá thư đã đọc")))
                Send(MailAction.DeleteRead, 0);
            // Claim-all follows the server badge, not the rows in the list.
            GUI.enabled = !_waiting && Badge.Unclaimed > 0;
            if (UiButton.Draw(new Rect(footer.xMax - 110f, by, 110f, ButtonHeight), Loc.T("Nhận hết")))
                Send(MailAction.ClaimAll, 0);
            // IMGUI keeps GUI.enabled across later draws, so it is restored here or the rest of
            // the UI would stay greyed.
            GUI.enabled = true;
            // The last result, in the width left between the buttons.
            if (_message.Length > 0)
                GUI.Label(new Rect(footer.x + 246f, footer.y, footer.width - 246f - 118f, FooterHeight), _message, MessageStyle());
        }

        void DrawList(Rect area)
        {
            UiFrame.Inset(area);
            float height = _rows.Count * 52f;
            // Rows are 48 pixels with a 4-pixel gap. When the rows are taller than the area, such
            // as 10 rows at 520 pixels, the content narrows by Pad to make room for the scrollbar.
            Rect viewport = new Rect(0f, 0f, area.width - (height > area.height ? Pad : 0f), Mathf.Max(area.height, height));
            _listScroll = TouchScroll.Begin(area, _listScroll, viewport);

            float y = 0f;
            Color legible = GUI.color;
            foreach (var header in _rows)
            {
                bool read = ((int)header.Flags & (int)MailFlags.Read) != 0;
                bool attached = ((int)header.Flags & (int)MailFlags.HasAttachment) != 0 &&
                    ((int)header.Flags & (int)MailFlags.Claimed) == 0;

                // One button carries the whole row: its tint reads as the state.
                GUI.color = header.MailId == _selected ? Color.white : (read ? Muted : Unread);
                if (GUI.Button(new Rect(0f, y, viewport.width, 48f), GUIContent.none))
                {
                    _selected = header.MailId;
                    // Picking a row drops the old detail and sends a fresh Detail request. The
                    // pane shows "..." until the new detail arrives.
                    _detailScroll = Vector2.zero;
                    _detail = null;
                    Send(MailAction.Open, header.MailId);
                }
                // A row with an unclaimed gift says so.
                GUI.Label(new Rect(8f, y + 2f, viewport.width - 16f, Line), (attached ? Loc.T("[Quà] ") : "") + header.Title, RowStyle());
                // Sender and the time left before the mail expires.
                GUI.Label(new Rect(8f, y + Line, viewport.width - 16f, Line), header.Sender + " · " + Remaining(header.ExpiresAtUnix), RowStyle());
                y += 52f;
            }
            GUI.color = legible;
            TouchScroll.End(true);

            // This is drawn after the scroll view ends, so it uses the area's coordinates rather
            // than scroll space.
            if (_rows.Count == 0)
                GUI.Label(new Rect(area.x + 8f, area.y + 8f, area.width - 16f, Line), Loc.T("Không có thư."));
        }

        void DrawDetail(Rect area)
        {
            UiFrame.Inset(area);
            float x = area.x + DetailPad;
            float width = area.width - DetailPad * 2f;
            float y = area.y + DetailPad;

            int index = IndexOf(_selected);
            if (index < 0)
            {
                GUI.Label(new Rect(x, y, width, Line), Loc.T("Chọn một thư để đọc."));
                return;
            }
            var header = _rows[index];

            // Subject in gold, then sender and time left.
            var legible = GUI.color;
            GUI.color = Gold;
            GUI.Label(new Rect(x, y, width, Line), header.Title, RowStyle());
            GUI.color = Faded;
            y += Line;
            GUI.Label(new Rect(x, y, width * 0.6f, Line), Loc.T("Từ: ") + header.Sender, RowStyle());
            GUI.Label(new Rect(x + width * 0.6f, y, width * 0.4f, Line), Remaining(header.ExpiresAtUnix), RowRightStyle());
            GUI.color = legible;
            y += 28f;
            // Rule saves and restores GUI.color, so the tint above is not lost.
            Rule(x, y, width);
            y += 7f;

            if (_detail == null)
            {
                GUI.Label(new Rect(x, y, width, Line), "...");
                return;
            }
            var detail = _detail.Value;
            bool hasGifts = ((int)header.Flags & (int)MailFlags.HasAttachment) != 0;
            // Both flags are read from the list header, not the detail packet.
            bool claimed = ((int)header.Flags & (int)MailFlags.Claimed) != 0;

            // One row each for gold, gems and every item.
            int giftRows = hasGifts ? (detail.Gold > 0 ? 1 : 0) + (detail.Gems > 0 ? 1 : 0) + (detail.Items?.Count ?? 0) : 0;
            float giftContent = giftRows * 26f;
            // The gift list takes at most 45% of the height left under the header, but never less
            // than one 26-pixel row. With gold 100, no gems and 3 items, that is 4 rows, or 104
            // pixels. If the mail is flagged but carries nothing, the height is 0.
            float giftHeight = hasGifts ? Mathf.Min(giftContent, Mathf.Max(26f, (area.height - (y - area.y)) * 0.45f)) : 0f;
            // What sits under the attachments shrinks with them, so the body
            // gets the room a mail without gifts does not need.
            float footReserve = hasGifts ? 31f + giftHeight + 6f + ButtonHeight : 0f;
            float bottomLimit = area.yMax - DetailPad;
            float footTop = bottomLimit - footReserve;

            var wrap = WrapStyle();
            string body = detail.Body ?? "";
            // The body keeps at least one line even when the gifts take the whole pane.
            Rect bodyArea = new Rect(x, y, width, Mathf.Max(Line, footTop - y));
            float inner = bodyArea.width - 14f;
            // The scroll content is sized to the wrapped text's real height, so long bodies scroll
            // instead of clipping.
            float natural = wrap.CalcHeight(new GUIContent(body), inner);
            _detailScroll = TouchScroll.Begin(bodyArea, _detailScroll, new Rect(0f, 0f, inner, Mathf.Max(bodyArea.height, natural)));
            GUI.Label(new Rect(0f, 0f, inner, natural), body, wrap);
            TouchScroll.End(true);

            if (!hasGifts)
                return;

            float foot = footTop;
            Rule(x, foot, width);
            foot += 7f;
            GUI.color = claimed ? Faded : Gold;
            GUI.Label(new Rect(x, foot, width, Line), claimed ? Loc.T("Quà đính kèm — đã nhận") : Loc.T("Quà đính kèm"), RowStyle());
            GUI.color = legible;
            foot += Line;

            // The gift rows scroll between their header and the claim button.
            Rect giftArea = new Rect(x, foot, width, giftHeight);
            float giftInner = giftArea.width - 14f;
            // Gift rows are laid out in scroll-local coordinates, starting at 0.
            _giftScroll = TouchScroll.Begin(giftArea, _giftScroll, new Rect(0f, 0f, giftInner, Mathf.Max(giftHeight, giftContent)));
            float gift = 0f;
            GUI.color = claimed ? new Color(1f, 1f, 1f, 0.5f) : Color.white;
            if (detail.Gold > 0)
            {
                UiMoney.Left(new Rect(4f, gift, giftInner - 4f, Line), true, "×" + Money.Format(detail.Gold), Line);
                gift += 26f;
            }
            if (detail.Gems > 0)
            {
                UiMoney.Left(new Rect(4f, gift, giftInner - 4f, Line), false, "×" + Money.Format(detail.Gems), Line);
                gift += 26f;
            }
            if (detail.Items != null)
            {
                foreach (var item in detail.Items)
                {
                    // One row is an icon, a name and a count.
                    var entry = item;
                    Rect row = new Rect(4f, gift, Line, Line);
                    GUI.color = claimed ? new Color(1f, 1f, 1f, 0.5f) : Color.white;
                    ItemView.DrawIcon(row, ItemIcon(entry), 1f);
                    GUI.color = claimed ? Faded : Gold;
                    GUI.Label(new Rect(row.xMax + 6f, gift, giftInner - Line - 14f, Line),
                        ItemName(entry) + " ×" + entry.Count, RowStyle());
                    gift += 26f;
                }
            }
            GUI.color = legible;
            TouchScroll.End(true);

            // One claim button under the gifts, labelled with the mail's state.
            GUI.enabled = !_waiting && !claimed;
            if (UiButton.Draw(new Rect(x + (width - 130f) * 0.5f, bottomLimit - ButtonHeight, 130f, ButtonHeight),
                claimed ? Loc.T("Đã nhận") : Loc.T("Nhận quà")))
                Send(MailAction.Claim, header.MailId);
            GUI.enabled = true;
        }

        static void Rule(float x, float y, float width)
        {
            var legible = GUI.color;
            GUI.color = new Color(0.35f, 0.2f, 0.05f, 0.4f);
            GUI.DrawTexture(new Rect(x, y, width, 1f), Texture2D.whiteTexture);
            GUI.color = legible;
        }

        // The body is wrapped paragraph text in the UI's ink colour.
        static GUIStyle WrapStyle()
        {
            if (_wrapStyle == null)
            {
                // Styles are built lazily on first draw because GUI.skin can only be read during
                // OnGUI. They are static and shared.
                _wrapStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
                _wrapStyle.normal.textColor = UiInk.Text;
            }
            return _wrapStyle;
        }

        // The expiry line is right-aligned.
        static GUIStyle RowRightStyle()
        {
            // Copying RowStyle keeps its clipping and zero padding.
            return _rowRight ??= new GUIStyle(RowStyle()) { alignment = TextAnchor.MiddleRight };
        }

        static GUIStyle MessageStyle()
        {
            if (_messageStyle == null)
            {
                _messageStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, alignment = TextAnchor.MiddleCenter, fontSize = 12 };
                _messageStyle.normal.textColor = UiInk.Text;
            }
            return _messageStyle;
        }

        // List rows and the open mail's lines: single-line, clipped at the
        // column rather than wrapping.
        static GUIStyle RowStyle()
        {
            if (_rowStyle != null)
                return _rowStyle;
            _rowStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
            _rowStyle.padding = new RectOffset(0, 0, 0, 0);
            // White text lets GUI.color set the final colour, because IMGUI multiplies the two.
            _rowStyle.normal.textColor = Color.white;
            return _rowStyle;
        }

        /// <summary>The attachment's icon from the item catalogue, or null when it has none.</summary>
        static Sprite ItemIcon(MailAttachmentItem item)
        {
            int iconId = 0;
            switch (item.Kind)
            {
                case ItemKind.Weapon: { var weapon = ItemStatsText.Weapon(item.Id); if (weapon != null) iconId = weapon.IconId; break; }
                case ItemKind.Goods: { var goods = ItemStatsText.Goods(item.Id); if (goods != null) iconId = goods.IconId; break; }
                // Any kind other than Weapon or Goods is looked up as armour. A missing entry or
                // icon id 0 gives null.
                default: { var armor = ItemStatsText.Armor(item.Id); if (armor != null) iconId = armor.IconId; break; }
            }
            return iconId > 0 ? ArtLibrary.Sprite("Icon/Item", iconId) : null;
        }

        static string ItemName(MailAttachmentItem item)
        {
            switch (item.Kind)
            {
                // Unknown ids fall back to a generic name for their kind, so a row still shows.
                case ItemKind.Weapon: { var weapon = ItemStatsText.Weapon(item.Id); return weapon != null ? weapon.DisplayName : Loc.T("Vũ khí"); }
                case ItemKind.Goods: { var goods = ItemStatsText.Goods(item.Id); return goods != null ? goods.DisplayName : Loc.T("Vật phẩm"); }
                default: { var armor = ItemStatsText.Armor(item.Id); return armor != null ? armor.DisplayName : Loc.T("Trang bị"); }
            }
        }

        static string Remaining(long expiresAtUnix)
        {
            // Counts are truncated: 47 hours shows 1 day, and 90 minutes shows 1 hour. Under an
            // hour, or already past, shows the expiring-soon text.
            var left = DateTimeOffset.FromUnixTimeSeconds(expiresAtUnix) - DateTimeOffset.UtcNow;
            if (left.TotalDays >= 1) return Loc.T("còn ") + (int)left.TotalDays + Loc.T(" ngày");
            if (left.TotalHours >= 1) return Loc.T("còn ") + (int)left.TotalHours + Loc.T(" giờ");
            return Loc.T("sắp hết hạn");
        }
    }
}
