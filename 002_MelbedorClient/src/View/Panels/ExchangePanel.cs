/*
 * Converts gems to gold in a small dialog. The amount field accepts digits only, and there are
 * quick-amount buttons and a preview at 1000 gold per gem. Pressing exchange stores the amount and
 * waits: the caller drains it through TakeSend, then passes the server's reply to Apply, which
 * ends the wait and shows a green or red message. A separate top-up button raises a flag read once
 * by TakeTopUp.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// Gem → gold.
    public sealed class ExchangePanel : IFramedPanel
    {
        private const float Width = 380f, Height = 250f, Pad = 16f, Line = 24f;
        private static readonly Color Good = UiInk.Good, Bad = UiInk.Bad, GoldColor = UiInk.Gold;

        private static GUIStyle _tinted;
        /// <summary>
        /// Built on first use and then reused by every instance.
        /// </summary>
        private static GUIStyle Tinted() { if (_tinted != null) return _tinted; _tinted = new GUIStyle(GUI.skin.label); _tinted.normal.textColor = Color.white; return _tinted; }

        private bool _visible;
        private long _gems;
        private string _amount = "10";
        /// <summary>
        /// Keeps the exchange button disabled from the click until Apply receives a result.
        /// </summary>
        private bool _waiting;
        private string _message = "";
        private bool _messageGood;
        /// <summary>
        /// Pending amount to send. Zero means nothing is pending.
        /// </summary>
        private int _send;
        private bool _wantTopUp;

        private static readonly int[] Quick = { 10, 100, 1000 };

        public string Name => "exchange";
        public bool Visible => _visible;

        public void Open() { _visible = true; _waiting = false; _message = ""; }
        public void Close() => _visible = false;
        public void Bind(long gems) => _gems = gems;

        /// <summary>
        /// Hands over the pending amount once and resets it to 0.
        /// </summary>
        public bool TakeSend(out int gems) { gems = _send; _send = 0; return gems > 0; }

        public void Apply(ExchangeResultPacket result)
        {
            _waiting = false;
            _messageGood = result.Result == ExchangeResult.Ok;
            _message = Describe(result);
        }

        /// <summary>
        /// Static so other code can describe an exchange result without opening the panel.
        /// </summary>
        public static string Describe(ExchangeResultPacket result)
        {
            switch (result.Result)
            {
                case ExchangeResult.Ok: return Loc.T("Đã đổi ") + Money.Format(result.Gems) + Loc.T(" ngọc lấy ") + Money.Format(result.Gold) + Loc.T(" vàng.");
                case ExchangeResult.NotEnoughGems: return Loc.T("Không đủ ngọc.");
                // The 100000 limit shown here matches the upper bound Draw checks before enabling
                // the button.
                case ExchangeResult.BadAmount: return Loc.T("Mỗi lần đổi từ 1 tới ") + Money.Format(100000L) + Loc.T(" ngọc.");
                case ExchangeResult.Dead: return Loc.T("Không đổi được lúc đang gục.");
                default: return Loc.T("Không đổi được.");
            }
        }

        public Rect Bounds
        {
            get
            {
                Rect safe = HudLayout.Safe;
                // Centred horizontally and placed 35% down the spare safe-area height.
                float w = Mathf.Min(Width, safe.width - Pad), h = Mathf.Min(Height, safe.height - 8f);
                return new Rect(safe.x + (safe.width - w) * 0.5f, safe.y + (safe.height - h) * 0.35f, w, h);
            }
        }

        public bool ContainsMouse(Vector2 mouse) => _visible && Bounds.Contains(mouse);
        public void BringToFront() { }

        /// <summary>
        /// Anything that does not parse, including an empty field, counts as 0. The 6-character
        /// field limit keeps the value within int.
        /// </summary>
        private int Amount => int.TryParse(_amount, out int v) ? v : 0;   // filtered to digits as you type

        public void Draw()
        {
            if (!_visible) return;
            Rect r = Bounds;
            UiFrame.Paint(r, Loc.T("Đổi ngọc lấy vàng"));
            float left = r.x + Pad, width = r.width - Pad * 2;
            float y = r.y + Pad;

            if (UiFrame.Close(r)) Close();
            y += 32f;

            GUI.Label(new Rect(left, y, width, Line), Loc.T("1 ngọc = ") + Money.Format(1000L) + Loc.T(" vàng  ·  đang có ") + Money.Format(_gems) + Loc.T(" ngọc"));
            y += 30f;

            string typed = UiInput.Text(new Rect(left, y, width * 0.45f, 28f), _amount, 6);
            // Strips every non-digit, so pasted text cannot reach Amount.
            _amount = Regex.Replace(typed, @"[^0-9]", "");
            float quickLeft = left + width * 0.45f + 8f;
            // The space right of the field, minus the 8-pixel gap and 4-pixel gaps between
            // buttons, is split evenly among the quick buttons.
            float quickWidth = (width - width * 0.45f - 8f - 4f * (Quick.Length - 1)) / Quick.Length;
            for (int i = 0; i < Quick.Length; i++)
                if (UiButton.Field(new Rect(quickLeft + i * (quickWidth + 4f), y, quickWidth, 28f), Money.Format(Quick[i]))) _amount = Quick[i].ToString();
            y += 36f;

            int gems = Amount;
            Color prev = GUI.color;
            GUI.color = GoldColor;
            // Computed in long; for example, 250 gems previews 250,000 gold.
            GUI.Label(new Rect(left, y, width, Line), Loc.T("Nhận: ") + Money.Format(gems * 1000L) + Loc.T(" vàng"), Tinted());
            GUI.color = prev;
            y += 28f;

            if (_message.Length > 0)
            {
                GUI.color = _messageGood ? Good : Bad;
                GUI.Label(new Rect(left, y, width, Line), _message, Tinted());
                GUI.color = prev;
            }

            float buttonY = r.yMax - Pad - 30f;
            // Enabled only when not waiting and the amount is 1 to 100000 and no more than the
            // shown balance.
            GUI.enabled = !_waiting && gems > 0 && gems <= _gems && gems <= 100000;
            if (UiButton.Draw(new Rect(left, buttonY, 140f, 30f), _waiting ? "..." : Loc.T("Đổi")))
            {
                _send = gems;
                _waiting = true;
                _message = "";
            }
            GUI.enabled = true;

            // Only raises a flag; TakeTopUp reads and clears it.
            if (UiButton.Draw(new Rect(left + width - 140f, buttonY, 140f, 30f), Loc.T("Nạp ngọc"))) _wantTopUp = true;
        }

        public bool TakeTopUp() { bool w = _wantTopUp; _wantTopUp = false; return w; }
    }
}
