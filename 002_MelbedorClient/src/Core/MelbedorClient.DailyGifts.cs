using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.Hud;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using UnityEngine;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// The player's own daily gifts - the attendance grant and the online-time reward - as buttons
    /// beside the top HUD buttons. A button that isn't claimable is not drawn.
    /// </summary>
    public sealed partial class MelbedorClient
    {
        void ClearDailyGifts()
        {
            _attendanceReady = false;
            _onlineGiftReady = false;
            // A zero busy time lifts the busy window at once.
            _dailyGiftBusyUntil = 0f;
        }

        void ApplyDailyGiftState(DailyGiftStatePacket packet)
        {
            _attendanceReady = packet.AttendanceReady;
            _attendanceDay = packet.AttendanceDay;
            _onlineGiftReady = packet.OnlineReady;
            _onlineGiftMinutes = packet.OnlineMinutes;
            // A fresh state ends the busy window that SendDailyGift opened, even before its three
            // seconds are up.
            _dailyGiftBusyUntil = 0f;
        }

        /// <summary>
        /// <paramref name="index"/>: 0 is the nearest lit button. The row grows left from the
        /// first top-up button (or the Chaos button in touch mode, or the mail row), so buttons that
        /// aren't showing don't leave a gap.
        /// </summary>
        Rect DailyGiftRect(Rect safe, int index)
        {
            Rect anchor = FirstTopUpState.ShowButton(_firstTopUp) ? HudLayout.FirstTopUpButton(safe)
                : TouchMenu.Wanted && ChaosButtonShowing ? ChaosButtonRect()
                : HudLayout.MailRowStart(safe);
            // Index 0 sits one width plus a 6 gap left of the anchor. With a 40-wide anchor at x
            // 500, index 0 is at 454 and index 1 is at 408.
            return new Rect(anchor.x - (index + 1) * (anchor.width + 6f), anchor.y,
                anchor.width, anchor.height);
        }

        bool DailyGiftShowing => _myEntityId != 0 && MiniMapShowing && !_worldMap.Visible
            && !_topButtonsCollapsed && (_attendanceReady || _onlineGiftReady);

        bool PointerOverDailyGift(Vector2 point)
        {
            if (!DailyGiftShowing) return false;
            Rect safe = HudLayout.Safe;
            // Only the lit buttons are tested: 0, 1 or 2 of them, from index 0.
            int lit = (_attendanceReady ? 1 : 0) + (_onlineGiftReady ? 1 : 0);
            for (int i = 0; i < lit; i++)
                if (RoundButton.Contains(DailyGiftRect(safe, i), point)) return true;
            return false;
        }

        void SendDailyGift(DailyGiftKind kind)
        {
            if (_myEntityId == 0) return;
            // Busy for three seconds, or until the next state arrives.
            _dailyGiftBusyUntil = Time.unscaledTime + 3f;
            var writer = new PacketWriter(_sendBuffer);
            new DailyGiftIntentPacket { Kind = kind }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }
    }
}
