/*
 * Runs a three-step giftcode flow in a framed panel: entering a code, previewing its rewards, then
 * showing the outcome. No request is sent from here. Send records a code and a confirm flag, the
 * owner drains them with TakeSend, and the server's reply arrives through Apply, which chooses the
 * next step. A check sends the normalized code with confirm false, and the claim button resends
 * that same code with confirm true. While a reply is pending, the action buttons are disabled and
 * show an ellipsis.
 */
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    public sealed class GiftcodePanel : IFramedPanel
    {
        /// <summary>
        /// Enter moves to Preview or Done after a reply; Cancel and the enter-another button lead
        /// back to Enter.
        /// </summary>
        private enum Step { Enter, Preview, Done }

        private const float Width = 400f;
        private const float Pad = 14f;
        private const float Line = 30f;
        private const float IconSize = 26f;
        private bool _visible;
        private Step _step;
        private string _code = "";
        /// <summary>
        /// The normalized code that was checked; the claim button and the preview title reuse it.
        /// </summary>
        private string _previewCode = "";
        private string _message = "";
        private bool _waiting;
        /// <summary>
        /// Read only while _step is Preview, which Apply sets together with this field.
        /// </summary>
        private GiftcodeResultPacket _preview;
        private bool _messageGood;

        public string Name { get { return "giftcode"; } }
        public bool Visible { get { return _visible; } }

        /// <summary>
        /// Each open starts a fresh Enter step; _preview is left in place, but it is read only
        /// after a new preview reply.
        /// </summary>
        public void Open() { _visible = true; _step = Step.Enter; _waiting = false; _message = ""; _code = ""; }
        public void Close() { _visible = false; _code = ""; }

        private bool _hasSend;
        private string _sendCode = "";
        private bool _sendConfirm;

        /// <summary>
        /// Returns true once per Send. The outputs carry the last values even when it returns
        /// false.
        /// </summary>
        public bool TakeSend(out string code, out bool confirm)
        {
            code = _sendCode;
            confirm = _sendConfirm;
            bool a = _hasSend;
            _hasSend = false;
            return a;
        }

        private void Send(string code, bool confirm)
        {
            _hasSend = true;
            _sendCode = code;
            _sendConfirm = confirm;
            // Stays set until Apply receives the reply.
            _waiting = true;
        }

        public void Apply(GiftcodeResultPacket result)
        {
            _waiting = false;
            // Only preview replies that are Ok or BagFull lead to the preview step. Any other
            // preview result, and every claim reply, ends in Done.
            if (result.Preview && (result.Result == GiftcodeResult.Ok || result.Result == GiftcodeResult.BagFull))
            {
                // A bag-full preview still lists the rewards; the claim button stays held back.
                _preview = result;
                _step = Step.Preview;
                return;
            }
            _messageGood = result.Result == GiftcodeResult.Ok;
            // A preview error and a failed claim use Describe, and a successful claim shows the
            // mail notice. For example, a preview reply of NotFound lands in Done with a red
            // message.
            _message = result.Preview ? Describe(result) : _messageGood ? SentToMail : Describe(result);
            _step = Step.Done;
            // The input is cleared only after a success, so a failed code can be edited and
            // retried.
            if (_messageGood) _code = "";
        }

        private static string SentToMail { get { return Loc.T("Quà đã gửi vào Thư — mở Thư để nhận."); } }

        public static string Describe(GiftcodeResultPacket result)
        {
            switch (result.Result)
            {
                case GiftcodeResult.Ok: return result.Preview ? Loc.T("Mã hợp lệ.") : SentToMail;
                case GiftcodeResult.NotFound: return Loc.T("Mã không đúng.");
                case GiftcodeResult.Expired: return Loc.T("Mã đã hết hạn.");
                case GiftcodeResult.UsedUp: return Loc.T("Mã đã hết lượt dùng.");
                case GiftcodeResult.AlreadyRedeemed: return Loc.T("Nhân vật này đã dùng mã này rồi.");
                case GiftcodeResult.BagFull: return Loc.T("Túi không đủ chỗ — dọn túi rồi nhập lại (mã chưa bị dùng).");
                case GiftcodeResult.TooFast: return Loc.T("Nhập chậm lại một chút rồi thử lại.");
                case GiftcodeResult.Disabled: return Loc.T("Mã đang tạm khoá.");
                // Unknown result values fall through to the default message.
                case GiftcodeResult.LevelTooLow: return Loc.T("Cần đạt cấp ") + 20 + Loc.T(" mới nhập được mã.");
                default: return Loc.T("Không dùng được mã.");
            }
        }

        /// <summary>The gold, gems and goods of a result, in that order.</summary>
        private static System.Collections.Generic.List<string> RewardLines(GiftcodeResultPacket result)
        {
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            if (result.Gold > 0) lines.Add(Money.Format(result.Gold) + Loc.T(" vàng"));
            if (result.Gems > 0) lines.Add(Money.Format(result.Gems) + Loc.T(" ngọc"));
            if (result.Items != null)
                foreach (GiftcodeRewardItem item in result.Items)
                {
                    GiftcodeRewardItem rewardItem = item;
                    GoodsDefinition goods = ItemStatsText.Goods(rewardItem.GoodsId);
                    lines.Add((goods != null ? goods.DisplayName : Loc.T("Vật phẩm")) + " ×" + rewardItem.Quantity);
                }
            return lines;
        }

        private static string Rewards(GiftcodeResultPacket result)
        {
            System.Collections.Generic.List<string> lines = RewardLines(result);
            // An empty list yields a placeholder, so the result is never an empty string.
            return lines.Count == 0 ? Loc.T("không có gì") : string.Join(", ", lines.ToArray());
        }

        private float Height
        {
            get
            {
                // Non-preview steps use a fixed 190. A preview uses 150 plus 30 per reward line
                // (at least one line, for the no-reward text), plus 40 when the bag is full. For
                // example, gold and two items with a full bag give 150 + 90 + 40 = 280.
                if (_step != Step.Preview) return 150 + 40;
                int lines = Mathf.Max(1, RewardLines(_preview).Count);
                return 110 + 40 + lines * Line + (_preview.Result == GiftcodeResult.BagFull ? 40 : 0);
            }
        }

        public Rect Bounds
        {
            get
            {
                // The box is capped by the safe area (width − 16, height − 8), centred
                // horizontally, and placed at 35% of the spare height. With a 600-high safe area
                // and a 190 box, that is 143.5 below the top.
                Rect panel = HudLayout.Safe;
                float width = Mathf.Min(Width, panel.width - 16f);
                float height = Mathf.Min(Height, panel.height - 8f);
                return new Rect(panel.x + (panel.width - width) * 0.5f, panel.y + (panel.height - height) * 0.35f, width, height);
            }
        }

        public bool ContainsMouse(Vector2 mouse) { return _visible && Bounds.Contains(mouse); }
        /// <summary>
        /// A no-op; the panel keeps no stacking order of its own.
        /// </summary>
        public void BringToFront() { }

        public void Draw()
        {
            if (!_visible) return;
            Rect box = Bounds;
            float x = box.x + Pad;
            // Leaves Pad on the left and 14 px on the right.
            float w = box.width - Pad - 14f;
            float y = box.y + Pad;
            UiFrame.Paint(box);
            UiFrame.Title(box, _step == Step.Preview ? Loc.T("Phần thưởng của mã ") + _previewCode : Loc.T("Nhập giftcode"));
            if (UiFrame.Close(box)) Close();
            // Skips the title row before the step content.
            y += 10 + 24;

            if (_step == Step.Enter) DrawEnter(x, y, w);
            else if (_step == Step.Preview) DrawPreview(x, y, w, box);
            else DrawDone(x, y, w);
        }

        private static readonly Color Good = UiInk.Good;
        private static readonly Color Bad = UiInk.Bad;
        private static readonly Color Gold = UiInk.Gold;

        private static GUIStyle _rowStyle;
        private static GUIStyle RowStyle
        {
            get
            {
                if (_rowStyle != null) return _rowStyle;
                _rowStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false, padding = new RectOffset() };
                _rowStyle.normal.textColor = Color.white;
                return _rowStyle;
            }
        }

        private static GUIStyle _tintWrap;
        private static GUIStyle TintWrap
        {
            get
            {
                if (_tintWrap != null) return _tintWrap;
                _tintWrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
                _tintWrap.normal.textColor = Color.white;
                return _tintWrap;
            }
        }

        private void DrawEnter(float x, float y, float w)
        {
            // Codes are normalized before they are sent; the check button stays off until the
            // normalized form has any text.
            _code = UiInput.Text(new Rect(x, y, w - 110, 28), _code, 32);
            string canonical = GiftcodeRules.Normalize(_code);
            // GUI.enabled applies to the button drawn next and is restored afterwards, so later
            // controls stay active.
            GUI.enabled = !_waiting && canonical.Length > 0;
            if (UiButton.Field(new Rect(x + w - 100, y, 100, 28), _waiting ? "..." : Loc.T("Kiểm tra")))
            {
                // Stores the normalized form, so the claim sends exactly the code that was
                // previewed.
                _previewCode = canonical;
                Send(canonical, false);
            }
            GUI.enabled = true;
            GUI.Label(new Rect(x, y + 40, w, 44), Loc.T("Nhập mã rồi bấm Kiểm tra để xem phần thưởng. Mỗi mã dùng một lần cho mỗi nhân vật."), new GUIStyle(GUI.skin.label) { wordWrap = true });
        }

        private void DrawPreview(float x, float y, float w, Rect box)
        {
            Color prev = GUI.color;
            // Gold, gems, then items, one Line each; this is the same count RewardLines gives
            // Height, so the buttons below fit.
            if (_preview.Gold > 0) { UiMoney.Left(new Rect(x + 8, y, w - 8, Line), true, Money.Format(_preview.Gold), IconSize); y += Line; }
            if (_preview.Gems > 0) { UiMoney.Left(new Rect(x + 8, y, w - 8, Line), false, Money.Format(_preview.Gems), IconSize); y += Line; }
            if (_preview.Items != null)
                foreach (GiftcodeRewardItem item in _preview.Items)
                {
                    GiftcodeRewardItem rewardItem = item;
                    GoodsDefinition goods = ItemStatsText.Goods(rewardItem.GoodsId);
                    // Icons are looked up through a goods SlotView with quantity 1. Rows without
                    // an icon keep the same text indent.
                    Sprite icon = ItemView.Icon(new SlotView { Kind = ItemKind.Goods, Id = rewardItem.GoodsId, Quantity = 1 });
                    if (icon != null) ItemView.DrawIcon(new Rect(x + 8, y + 2f, IconSize, IconSize), icon);
                    GUI.color = Gold;
                    GUI.Label(new Rect(x + 8 + IconSize + 6, y, w - Pad - IconSize, Line), (goods != null ? goods.DisplayName : Loc.T("Vật phẩm")) + " ×" + rewardItem.Quantity, RowStyle);
                    GUI.color = prev;
                    y += Line;
                }
            // Fills an otherwise blank preview with one line, matching the minimum of one line in
            // Height.
            if (RewardLines(_preview).Count == 0)
            {
                GUI.Label(new Rect(x, y, w, Line), Loc.T("Mã này không có phần thưởng."));
                y += Line;
            }
            // A full bag disables only the claim button; Cancel stays usable unless a reply is
            // pending.
            bool overflow = _preview.Result == GiftcodeResult.BagFull;
            if (overflow)
            {
                GUI.color = Bad;
                GUI.Label(new Rect(x, y + 4, w, 36), Loc.T("Túi không đủ chỗ — dọn túi rồi kiểm tra lại. Mã chưa bị dùng."), TintWrap);
                GUI.color = prev;
            }
            // The buttons are pinned to the bottom of the box, below the rows that Height made
            // room for.
            float by = box.yMax - Pad - Line;
            GUI.enabled = !_waiting && !overflow;
            if (UiButton.Draw(new Rect(x, by, 140, Line), _waiting ? "..." : Loc.T("Nhận"))) Send(_previewCode, true);
            GUI.enabled = !_waiting;
            // Going back to Enter keeps _code, so the typed code remains in the field.
            if (UiButton.Draw(new Rect(x + w - 140, by, 140, Line), Loc.T("Huỷ"))) _step = Step.Enter;
            GUI.enabled = true;
        }

        private void DrawDone(float x, float y, float w)
        {
            Color prev = GUI.color;
            GUI.color = _messageGood ? Good : Bad;
            GUI.Label(new Rect(x, y, w, 60), _message, TintWrap);
            GUI.color = prev;
            // Clears the message but keeps _code, which Apply has already emptied after a success.
            if (UiButton.Draw(new Rect(x, y + 70, 160, Line), Loc.T("Nhập mã khác"))) { _step = Step.Enter; _message = ""; }
            if (UiButton.Draw(new Rect(x + w - 100, y + 70, 100, Line), Loc.T("Đóng"))) Close();
        }
    }
}
