/*
 * Builds the player-facing duel messages from protocol codes. Rejected turns a refusal code and
 * the other player's name into a sentence, Ended combines the duel outcome with its end reason,
 * and Clock formats the remaining time. Sentence fragments go through Loc.T, while player names
 * are concatenated unchanged, and a null or empty name falls back to a generic noun. Codes without
 * their own case get a generic default line instead of throwing. The methods share no state.
 */
using System;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Social
{
    /// <summary>
    /// Chuỗi mô tả kết quả khiêu chiến cho thông điệp khung đỏ phía trên màn hình —
    /// bám đúng bảng mã từ chối/kết thúc ở <c>Melbedor.Shared/Protocol/Duel.cs</c>.
    /// Static thuần: client test không cần Unity/asset, gọi thẳng.
    /// </summary>
    public static class DuelText
    {
        public static string Rejected(DuelRejection reason, string subject)
        {
            // Only some codes put the name into their message, so this fallback affects only
            // those; the other codes return fixed text.
            var who = string.IsNullOrEmpty(subject) ? Loc.T("Người ấy") : subject;
            switch (reason)
            {
                case DuelRejection.TargetNotFound: return who + Loc.T(" không còn trong game.");
                case DuelRejection.Self: return Loc.T("Không tự khiêu chiến với mình được.");
                case DuelRejection.TooFar: return who + Loc.T(" ở xa quá — lại gần hơn rồi mời lại.");
                case DuelRejection.AlreadySelfActive: return Loc.T("Bạn đang khiêu chiến rồi.");
                case DuelRejection.AlreadyTargetActive: return who + Loc.T(" đang khiêu chiến với người khác.");
                case DuelRejection.Expired: return Loc.T("Lời khiêu chiến đã hết hạn.");
                case DuelRejection.DeadSelf: return Loc.T("Không khiêu chiến được khi đang nằm xuống.");
                case DuelRejection.Declined: return who + Loc.T(" đã từ chối lời khiêu chiến.");
                case DuelRejection.NotInDuel: return Loc.T("Bạn không ở trong trận nào.");
                case DuelRejection.Cooldown: return Loc.T("Mời chậm lại một chút rồi thử lại.");
                case DuelRejection.InCombat: return Loc.T("Đang giao chiến thì không khiêu chiến được — đợi hết trận đã.");
                case DuelRejection.SameFaction: return Loc.T("Không thể khiêu chiến người khác phe.");
                case DuelRejection.NotAccepted: return Loc.T("Người này không nhận lời khiêu chiến của bạn.");
                default: return Loc.T("Không khiêu chiến được.");
            }
        }

        public static string Ended(DuelResult result, DuelEndReason reason, string opponent)
        {
            var who = string.IsNullOrEmpty(opponent) ? Loc.T("đối thủ") : opponent;
            // The outcome is chosen first and the reason then refines it. For Won and Lost, only
            // Forfeit and Abandoned have their own wording, and any other reason uses the plain
            // win or loss sentence.
            switch (result)
            {
                case DuelResult.Won:
                    switch (reason)
                    {
                        case DuelEndReason.Forfeit: return who + Loc.T(" đầu hàng. Bạn thắng!");
                        case DuelEndReason.Abandoned: return who + Loc.T(" đã rời trận. Bạn thắng!");
                        default: return Loc.T("Bạn đã hạ ") + who + Loc.T(". Bạn thắng!");
                    }
                case DuelResult.Lost:
                    switch (reason)
                    {
                        case DuelEndReason.Forfeit: return Loc.T("Bạn đã đầu hàng ") + who + ".";
                        case DuelEndReason.Abandoned: return Loc.T("Bạn rời trận nên bị xử thua.");
                        default: return Loc.T("Bạn đã thua ") + who + ".";
                    }
                // Any result other than Won or Lost is worded as a draw, and only TimeUp gets the
                // time-out wording.
                default:
                    if (reason == DuelEndReason.TimeUp) return Loc.T("Hết giờ — hoà với ") + who + ".";
                    return Loc.T("Trận với ") + who + Loc.T(" kết thúc hoà.");
            }
        }

        /// <summary>Đồng hồ đếm ngược <c>M:SS</c> từ số giây còn lại (≥ 0).</summary>
        public static string Clock(double secondsLeft)
        {
            // Rounding up keeps the clock from showing 0:00 while time remains, so 61.2 becomes 62
            // and 0.1 becomes 1. Zero or negative input is clamped to 0.
            var total = secondsLeft <= 0 ? 0 : (int)Math.Ceiling(secondsLeft);
            // Minutes are not capped, so 3600 seconds shows 60:00. Seconds are zero-padded to two
            // digits, so 62 gives 1:02.
            return (total / 60) + ":" + (total % 60).ToString("00");
        }
    }
}
