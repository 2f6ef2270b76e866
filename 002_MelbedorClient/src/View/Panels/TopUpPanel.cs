/*
 * Runs a gem top-up by bank transfer as an IMGUI state machine with three screens: a pack price
 * list, a QR and transfer-details view for one order, and a delivered confirmation. The panel
 * never does network work itself. Clicks set one-shot flags that an outside tick drains through
 * the Take methods, and results come back through SetPacks, SetPacksFailed, ShowOrder,
 * UpdateOrder, SetQr and SetQrFailed. Open resets all state and requests the price list, while
 * Close drops the tracked order, any pending requests and the QR texture. Bounds is recomputed
 * from the current screen and content on every call, so the window resizes as screens change.
 */
using System;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using UnityEngine;

namespace Melbedor.Client.View.Panels
{
    // Nạp ngọc qua chuyển khoản — máy trạng thái vẽ trực tiếp bằng IMGUI, không dùng
    // GameObject riêng. Cửa sổ theo khung standalone; đóng thì ngừng theo dõi đơn.
    public sealed class TopUpPanel : IFramedPanel
    {
        /// <summary>
        /// Apply, the Packs/Qr buttons and DrawDone move between these screens; Bounds,
        /// ContentHeight, Title and Draw all switch on the current value.
        /// </summary>
        private enum Screen { Packs, Qr, Done }

        /// <summary>
        /// Bounds uses QrWidth only for Screen.Qr, so Packs and Done share this width; both are
        /// clamped to the safe-area width minus Pad.
        /// </summary>
        private const float PacksWidth = 420f;
        private const float QrWidth = 600f;
        private const float Pad = 16f;
        private const float Row = 38f;
        private const float Line = 24f;
        private const float QrSize = 200f;
        private const float InfoHeight = 164f; // đủ chỗ khi số tiền và nội dung xuống 2 dòng

        private bool _visible;
        private Screen _screen;
        /// <summary>
        /// Null means the list is still loading, and DrawPacks then shows only the loading text.
        /// After a failure or a disabled list it becomes an empty array, never null.
        /// </summary>
        private TopUpPackDto[] _packs;
        private bool _packsClosed;      // nạp ngọc đang tắt hoặc không tải được bảng giá
        private bool _packsFailed;      // tải bảng giá lỗi, cho thử lại thay vì kẹt mãi _packs==null
        private bool _needsPacks;       // tick ngoài cần tải bảng giá
        private bool _waiting;          // đã bấm gói, đang tạo đơn
        private string _error = "";
        private TopUpOrderDto _order;
        private float _fetchedAt;       // realtimeSinceStartup lúc server trả secondsLeft
        /// <summary>
        /// Owned by the panel: ReleaseQr destroys it when the order changes, when the panel closes
        /// or when a new texture replaces it.
        /// </summary>
        private Texture2D _qr;
        private bool _qrFailed;
        private Vector2 _scroll;
        private string _wantPack;       // gói vừa bấm, tick ngoài lấy đúng 1 lần để tạo đơn
        private bool _wantMail;         // Hộp thư → MailPanel mở sẵn tab Nạp

        private static readonly Color GemColor = UiInk.Info;
        private static readonly Color GoldColor = UiInk.Gold;
        private static readonly Color Good = UiInk.Good;
        private static readonly Color Bad = UiInk.Bad;
        private static readonly Color Dim = UiInk.Dim;

        public string Name => "topup";
        public bool Visible => _visible;
        /// <summary>Mã đơn đang mở, rỗng nếu chưa có đơn.</summary>
        public string CurrentPayCode => _order == null ? "" : _order.payCode;

        /// <summary>
        /// Clearing _packs and setting _needsPacks makes the next TakeNeedsPacks return true, so
        /// each opening fetches a fresh price list.
        /// </summary>
        public void Open()
        {
            _visible = true;
            _screen = Screen.Packs;
            _order = null;
            ReleaseQr();
            _packs = null;
            _packsClosed = false;
            _packsFailed = false;
            _needsPacks = true;
            _error = "";               // lỗi cũ không hiện lại khi mở lại
            _waiting = false;
            _scroll = Vector2.zero;
        }

        public void Close()
        {
            _visible = false;
            _order = null;             // đóng = ngừng theo dõi đơn
            _wantPack = null;
            _wantMail = false;         // bấm Hộp thư rồi Esc thì không được lặng lẽ mở Hộp thư lần sau
            _waiting = false;
            ReleaseQr();
        }

        /// <summary>
        /// Each Take method clears its flag on read, so the outside tick acts once per request.
        /// This one also drops the request if the panel was closed in the meantime.
        /// </summary>
        public bool TakeNeedsPacks()
        {
            bool want = _needsPacks && _visible;
            _needsPacks = false;
            return want;
        }

        /// <summary>
        /// Returns false with a null key when no pack was clicked since the last call.
        /// </summary>
        public bool TakePack(out string key)
        {
            key = _wantPack;
            _wantPack = null;
            return key != null;
        }

        public bool TakeOpenMail()
        {
            bool want = _wantMail;
            _wantMail = false;
            return want;
        }

        /// <summary>
        /// A null list is treated as closed with no packs, so DrawPacks draws no rows but still
        /// shows the error line.
        /// </summary>
        public void SetPacks(TopUpPackListDto list)
        {
            // enabled=false: nạp ngọc đang tắt — báo ngay trên bảng giá
            _packs = list != null && list.items != null ? list.items : Array.Empty<TopUpPackDto>();
            // Setting _packsClosed disables every pack button in DrawPacks.
            _packsClosed = list == null || !list.enabled;
            _packsFailed = false;
            _error = _packsClosed ? TopUpStatus.ErrorText(503, "payments_disabled") : "";
        }

        /// <summary>
        /// Setting both flags disables the rows, and _packsFailed alone is what makes DrawPacks
        /// offer the Retry button.
        /// </summary>
        public void SetPacksFailed(string error)
        {
            _packs = Array.Empty<TopUpPackDto>();
            _packsClosed = true;
            _packsFailed = true;
            _error = error ?? "";
        }

        /// <summary>
        /// Clearing _waiting re-enables the pack buttons after a failed order creation, so the
        /// player can pick again.
        /// </summary>
        public void SetError(string error)
        {
            _waiting = false;
            _error = error ?? "";
        }

        /// <summary>ShowOrder: bấm gói xong thì lên trang QR. UpdateOrder: cập nhật đơn khi
        /// poll, chỉ chuyển trang khi đó là đơn mới hoặc đơn đã giao. Trả true khi bắt đầu
        /// xem một đơn mới (QR của đơn cũ đã bỏ).</summary>
        public bool ShowOrder(TopUpOrderDto order, float fetchedAt) { return Apply(order, fetchedAt, show: true); }
        public bool UpdateOrder(TopUpOrderDto order, float fetchedAt) { return Apply(order, fetchedAt, show: false); }

        /// <summary>
        /// While the panel is hidden, results are ignored, so polls landing after Close do nothing.
        /// sameOrder is true when no order was held or the pay code differs. In that case the old
        /// QR is freed and the scroll position reset. Example: a poll for the same pending order
        /// while the player is on Packs gives sameOrder false and show false. The screen stays
        /// Packs and the method returns false.
        /// </summary>
        private bool Apply(TopUpOrderDto order, float fetchedAt, bool show)
        {
            if (order == null || !_visible)
            {
                return false;
            }
            bool sameOrder = _order == null || _order.payCode != order.payCode;
            if (sameOrder)
            {
                ReleaseQr();
                _scroll = Vector2.zero;
            }
            _order = order;
            // DrawQr counts the server's secondsLeft down from this moment using elapsed realtime,
            // so polls are not needed just to tick the timer.
            _fetchedAt = fetchedAt;
            _error = "";
            if (show)
            {
                _waiting = false;
            }
            if (order.status == "delivered")
            {
                _screen = Screen.Done;
            }
            else if (show || sameOrder)
            {
                _screen = Screen.Qr;
            }
            return sameOrder;
        }

        /// <summary>
        /// Returns to the null loading state and raises _needsPacks so the outside tick fetches
        /// again.
        /// </summary>
        private void RetryPacks()
        {
            _packs = null;
            _packsClosed = false;
            _packsFailed = false;
            _needsPacks = true;
            _error = "";
        }

        /// <summary>
        /// A texture for a closed panel or for a different order is destroyed at once, because the
        /// panel will never hold or free it later.
        /// </summary>
        public void SetQr(string payCode, Texture2D texture)
        {
            if (texture == null)
            {
                return;
            }
            if (!_visible || _order == null || _order.payCode != payCode)
            {
                // ảnh đến muộn của đơn bị bỏ: trả RAM ngay
                UnityEngine.Object.Destroy(texture);
                return;
            }
            ReleaseQr();
            _qr = texture;
        }

        /// <summary>
        /// Results for a pay code other than the one being viewed are ignored.
        /// </summary>
        public void SetQrFailed(string payCode)
        {
            if (_order != null && _order.payCode == payCode)
            {
                _qrFailed = true;   // đơn vẫn đang xem: báo để chuyển tay theo thông tin bên cạnh
            }
        }

        /// <summary>
        /// Also clears _qrFailed, so a newly viewed order starts in the loading state rather than
        /// the failed one.
        /// </summary>
        private void ReleaseQr()
        {
            if (_qr != null)
            {
                UnityEngine.Object.Destroy(_qr);
            }
            _qr = null;
            _qrFailed = false;
        }

        /// <summary>
        /// Height is the content height plus 32 for the title row, capped at the safe height minus
        /// 8. Example: a 1280×720 safe area at the origin, on Packs with three rows and no error,
        /// gives content 32+3×42+34=192 and h=224. With w=420 the window sits at x=430,
        /// y=(720−224)×0.35≈173.6.
        /// </summary>
        public Rect Bounds
        {
            get
            {
                Rect safe = HudLayout.Safe;
                float w = Mathf.Min(_screen == Screen.Qr ? QrWidth : PacksWidth, safe.width - Pad);
                float h = Mathf.Min(ContentHeight(w) + 32f, safe.height - 8f);
                return new Rect(safe.x + (safe.width - w) * 0.5f, safe.y + (safe.height - h) * 0.35f, w, h);
            }
        }

        public bool ContainsMouse(Vector2 mouse) => _visible && Bounds.Contains(mouse);

        /// <summary>
        /// Left empty because IMGUI stacks windows by draw-call order.
        /// </summary>
        public void BringToFront()
        {
            // IMGUI vẽ theo thứ tự gọi, không cần đổi thứ tự.
        }

        // ======== draw (OnGUI) ========

        private float ContentHeight(float width)
        {
            // Every case includes the 32 px title row, which Draw subtracts again. Qr mirrors
            // DrawQr's layout: at width 600, QrSide(568)=200, so with no error the total is
            // 32+200+8+44+44+30=358. Packs adds Row+4 per row, the same step DrawPacks uses.
            switch (_screen)
            {
                case Screen.Qr:
                    // QR cạnh khối thông tin ngân hàng, rồi trạng thái, lỗi, lưu ý và nút
                    return 32f + Mathf.Max(QrSide(width - 32f), InfoHeight) + 8f + 44f + ErrorHeight + 44f + 30f;
                case Screen.Done:
                    return 146f;
                default:
                    int rows = _packs != null ? _packs.Length : 0;
                    return 32f + rows * (Row + 4f) + ErrorHeight + 34f;
            }
        }

        /// <summary>
        /// Matches the 44 px error labels, so the height only grows when an error is actually
        /// shown.
        /// </summary>
        private float ErrorHeight => _error.Length > 0 ? 44f : 0f;

        /// <summary>
        /// Capped at 200 and at 40% of content width so the bank-info column beside it keeps room.
        /// </summary>
        private static float QrSide(float contentWidth) => Mathf.Min(QrSize, contentWidth * 0.4f);

        /// <summary>
        /// When the Close button is pressed, the method returns right away because Close has
        /// already reset the state the rest would draw.
        /// </summary>
        public void Draw()
        {
            if (!_visible)
            {
                return;
            }
            Rect f = Bounds;
            UiFrame.Paint(f);

            float x = f.x + Pad;
            float cw = f.width - 32f;
            float y = f.y + Pad;

            UiFrame.Title(f, Title());
            if (UiFrame.Close(f))
            {
                Close();
                return;
            }
            y += 32f;

            // The view runs from below the title row to the frame bottom minus Pad.
            Rect view = new Rect(x, y, cw, f.yMax - Pad - y);
            float need = ContentHeight(f.width) - 32f;
            // The 0.5 px slack avoids a scrollbar from rounding. When scrolling, 18 px is taken
            // from the width for the bar.
            bool scroll = need > view.height + 0.5f;
            float w = scroll ? cw - 18f : cw;
            if (scroll)
            {
                // Begin and End must pair, so End below is guarded by the same flag.
                _scroll = TouchScroll.Begin(view, _scroll, new Rect(x, y, w, need));
            }
            switch (_screen)
            {
                case Screen.Qr: DrawQr(x, y, w); break;
                case Screen.Done: DrawDone(x, y, w); break;
                default: DrawPacks(x, y, w); break;
            }
            if (scroll)
            {
                TouchScroll.End();
            }
        }

        private string Title()
        {
            switch (_screen)
            {
                case Screen.Qr: return Loc.T("Nạp ngọc — quét mã chuyển khoản");
                case Screen.Done: return Loc.T("Nạp ngọc — thành công");
                default: return Loc.T("Nạp ngọc");
            }
        }

        /// <summary>
        /// Each row is a blank box button with labels drawn over it. GUI.enabled is switched around
        /// each control, so the price label greys out while disabled but the gem label never does.
        /// </summary>
        private void DrawPacks(float x, float y, float w)
        {
            Color old = GUI.color;
            if (_packs == null)
            {
                GUI.color = Dim;
                GUI.Label(new Rect(x, y, w, Line), Loc.T("Đang tải bảng giá…"), Plain());
                GUI.color = old;
                return;
            }
            for (int i = 0; i < _packs.Length; i++)
            {
                TopUpPackDto pack = _packs[i];
                Rect row = new Rect(x, y, w, Row);
                // Rows are disabled while payments are closed or failed, or while an order is
                // being created, so a second order cannot be requested before the first answers.
                bool enabled = !_packsClosed && !_waiting;
                GUI.enabled = enabled;
                if (GUI.Button(row, GUIContent.none, GUI.skin.box))
                {
                    _wantPack = pack.key;
                    _waiting = true;
                    _error = "";
                }
                GUI.enabled = true;
                GUI.color = GemColor;
                GUI.Label(new Rect(row.x + 10f, row.y, row.width * 0.55f, Row), Money.Format(pack.gems) + Loc.T(" ngọc"), MiddleLeft());
                GUI.color = old;
                GUI.enabled = enabled;
                GUI.Label(new Rect(row.xMax - 130f, row.y + 5f, 120f, 28f), Money.Format(pack.amountVnd) + Loc.T(" đ"), GUI.skin.button);
                GUI.enabled = true;
                y += Row + 4f;
            }
            // While waiting, the status line replaces both the error and the review-code button.
            if (_waiting)
            {
                GUI.color = Dim;
                GUI.Label(new Rect(x, y + 2f, w, Line), Loc.T("Đang tạo đơn…"), Plain());
                GUI.color = old;
                return;
            }
            if (_error.Length > 0)
            {
                // Leaves 100 px on the right for the Retry button drawn beside the error.
                float cap = _packsFailed ? w - 100f : w;
                GUI.color = Bad;
                GUI.Label(new Rect(x, y + 2f, cap, 42f), _error, Wrap());
                GUI.color = old;
                if (_packsFailed && UiButton.Draw(new Rect(x + w - 90f, y + 2f, 90f, 26f), Loc.T("Thử lại")))
                {
                    RetryPacks();
                }
                y += ErrorHeight;
            }
            // After "Choose another pack" the order is still held, so this returns to its QR view
            // without a new request.
            if (_order != null && UiButton.Draw(new Rect(x, y + 2f, w, 26f), Loc.T("Xem lại mã ") + _order.payCode))
            {
                _screen = Screen.Qr;
            }
        }

        private void DrawQr(float x, float y, float w)
        {
            TopUpOrderDto o = _order;
            if (o == null)
            {
                return;
            }
            Color old = GUI.color;
            float side = QrSide(w);
            Rect box = new Rect(x, y, side, side);
            GUI.Box(box, GUIContent.none);
            if (_qr != null)
            {
                GUI.DrawTexture(box, _qr, ScaleMode.ScaleToFit);
            }
            else
            {
                GUI.color = _qrFailed ? Bad : Dim;
                GUI.Label(new Rect(x + 8f, y + 8f, side - Pad, side - Pad),
                    _qrFailed ? Loc.T("Không tải được ảnh QR — chuyển tay theo thông tin bên cạnh") : Loc.T("Đang tạo mã QR…"),
                    Center());
                GUI.color = old;
            }

            // The info column starts 12 px right of the QR box and takes the remaining width.
            float ix = x + side + 12f;
            float iw = w - side - 12f;
            float iy = y;
            GUI.Label(new Rect(ix, iy, iw, Line), Loc.T("Ngân hàng: ") + o.bankName);
            iy += Line;
            GUI.Label(new Rect(ix, iy, iw - 56f, Line), Loc.T("Số TK: ") + o.accountNumber);
            // The account number and pay code each get a copy button that writes to the system
            // clipboard.
            if (UiButton.Draw(new Rect(ix + iw - 52f, iy + 1f, 52f, 22f), Loc.T("Chép")))
            {
                GUIUtility.systemCopyBuffer = o.accountNumber;
            }
            iy += Line;
            GUI.Label(new Rect(ix, iy, iw, Line), Loc.T("Chủ TK: ") + o.accountHolder);
            iy += Line + 4f;
            GUI.color = GoldColor;
            GUI.Label(new Rect(ix, iy, iw, 44f), TopUpStatus.AmountLine(o.amountVnd), Wrap());
            GUI.color = old;
            iy += 44f;
            GUI.color = GemColor;
            GUI.Label(new Rect(ix, iy, iw - 56f, 44f), TopUpStatus.ContentLine(o.payCode), Wrap());
            GUI.color = old;
            if (UiButton.Draw(new Rect(ix + iw - 52f, iy + 1f, 52f, 22f), Loc.T("Chép")))
            {
                GUIUtility.systemCopyBuffer = o.payCode;
            }
            // Advances by the taller of the QR box and the info block, the same term ContentHeight
            // uses.
            y += Mathf.Max(side, InfoHeight) + 8f;

            int secondsLeft = TopUpStatus.SecondsLeftNow(o.secondsLeft, Time.realtimeSinceStartup - _fetchedAt);
            // Only "pending" is drawn in the good colour; every other status uses gold.
            GUI.color = o.status == "pending" ? Good : GoldColor;
            GUI.Label(new Rect(x, y, w, 44f), TopUpStatus.Describe(o.status, secondsLeft), Wrap());
            GUI.color = old;
            y += 44f;
            // The colour stays Bad through both the optional error and the warning note, so both
            // are drawn in red.
            GUI.color = Bad;
            if (_error.Length > 0)
            {
                GUI.Label(new Rect(x, y, w, 44f), _error, Wrap());
                y += ErrorHeight;
            }
            GUI.Label(new Rect(x, y, w, 44f), Loc.T("Nhập ĐÚNG nội dung và ĐÚNG số tiền, nếu không ngọc sẽ không tự về."), Wrap());
            GUI.color = old;
            y += 44f;
            // _order is kept, so the Packs screen shows the button to review this code.
            if (UiButton.Draw(new Rect(x, y, 140f, 28f), Loc.T("Chọn gói khác")))
            {
                _screen = Screen.Packs;
                _error = "";
                _scroll = Vector2.zero;
            }
        }

        /// <summary>
        /// The Open Mail button only raises _wantMail for the outside tick and leaves the panel
        /// open. Close clears that flag if it was not taken.
        /// </summary>
        private void DrawDone(float x, float y, float w)
        {
            TopUpOrderDto o = _order;
            if (o == null)
            {
                return;
            }
            Color old = GUI.color;
            GUI.color = Good;
            GUI.Label(new Rect(x, y, w, Line), TopUpStatus.Describe("delivered", 0), Plain());
            GUI.color = GemColor;
            GUI.Label(new Rect(x, y + Line, w, Line), "+" + Money.Format(o.gems) + Loc.T(" ngọc"), Plain());
            GUI.color = Dim;
            GUI.Label(new Rect(x, y + Line * 2f, w, Line), Loc.T("Mã đơn ") + o.payCode + Loc.T(" — mở Hộp thư để nhận."), Plain());
            GUI.color = old;
            // 84 is the three 24 px text rows plus a 12 px gap before the buttons.
            y += 84f;
            if (UiButton.Draw(new Rect(x, y, 140f, 28f), Loc.T("Mở Hộp thư")))
            {
                _wantMail = true;
            }
            if (UiButton.Draw(new Rect(x + w - 90f, y, 90f, 28f), Loc.T("Đóng")))
            {
                Close();
            }
        }

        /// <summary>
        /// Styles are built lazily because GUI.skin is only usable during an OnGUI pass. They are
        /// static, shared by every instance, and use white text so GUI.color alone sets the tint.
        /// </summary>
        private static GUIStyle _middleLeft;
        private static GUIStyle _wrap;
        private static GUIStyle _center;
        private static GUIStyle _plain;

        private static GUIStyle MiddleLeft()
        {
            if (_middleLeft == null)
            {
                _middleLeft = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
                _middleLeft.normal.textColor = Color.white;
            }
            return _middleLeft;
        }

        private static GUIStyle Wrap()
        {
            if (_wrap == null)
            {
                _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
                _wrap.normal.textColor = Color.white;
            }
            return _wrap;
        }

        private static GUIStyle Center()
        {
            if (_center == null)
            {
                _center = new GUIStyle(GUI.skin.label) { wordWrap = true, alignment = TextAnchor.MiddleCenter };
                _center.normal.textColor = Color.white;
            }
            return _center;
        }

        private static GUIStyle Plain()
        {
            if (_plain == null)
            {
                _plain = new GUIStyle(GUI.skin.label);
                _plain.normal.textColor = Color.white;
            }
            return _plain;
        }
    }
}
