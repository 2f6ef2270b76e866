/*
 * Turns trade rejection and close reasons into localized sentences, checks whether a bag slot
 * looks tradeable, toggles the set of chosen slots under a 20-item cap, and parses typed gold
 * amounts capped at 100000000. Closed reuses Rejected for every reason it does not name itself.
 * The 20 and 100000000 limits also appear as literals in the rejection messages. Every member is
 * static and keeps no state.
 */
using System.Collections.Generic;
using Melbedor.Client.View.World;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Social
{
    /// <summary>Lý do giao dịch hỏng ra câu giải thích. Tách thuần để test.</summary>
    public static class TradeText
    {
        /// <summary>
        /// A null or empty subject becomes a generic "that person" phrase. Only the messages about
        /// the other player use it; the rest ignore it.
        /// </summary>
        public static string Rejected(TradeRejection reason, string subject)
        {
            string who = string.IsNullOrEmpty(subject) ? Loc.T("Người ấy") : subject;
            switch (reason)
            {
                case TradeRejection.TargetNotFound: return who + Loc.T(" không còn trong game.");
                case TradeRejection.TargetIsSelf: return Loc.T("Không tự giao dịch với mình được.");
                case TradeRejection.TooFar: return who + Loc.T(" ở xa quá — lại gần hơn rồi mời lại.");
                case TradeRejection.Busy: return Loc.T("Bạn đang giao dịch với người khác rồi.");
                case TradeRejection.TargetBusy: return who + Loc.T(" đang giao dịch với người khác.");
                case TradeRejection.NoInvite: return Loc.T("Lời mời giao dịch đã hết hạn.");
                case TradeRejection.Declined: return who + Loc.T(" đã từ chối giao dịch.");
                // These literals match Toggle's 20-slot cap and ParseGold's ceiling, so a change
                // to one limit must be made in both places for the message to stay true.
                case TradeRejection.TooManyItems: return Loc.T("Mỗi lần chỉ giao dịch tối đa ") + 20 + Loc.T(" món.");
                case TradeRejection.TooMuchGold: return Loc.T("Mỗi lần chỉ giao dịch tối đa ") + Melbedor.Client.View.Framework.Money.Format(100000000L) + Loc.T(" vàng.");
                case TradeRejection.NotEnoughGold: return Loc.T("Không đủ vàng.");
                case TradeRejection.ItemBound: return Loc.T("Món khoá thì không giao dịch được.");
                case TradeRejection.ItemMissing: return Loc.T("Món ấy không còn trong túi.");
                case TradeRejection.Locked: return Loc.T("Đã khoá thì không sửa được — mở khoá trước.");
                case TradeRejection.NotLocked: return Loc.T("Cả hai bên phải khoá rồi mới đồng ý được.");
                case TradeRejection.BagFull: return Loc.T("Túi không đủ chỗ nhận đồ.");
                case TradeRejection.NotTrading: return Loc.T("Không có giao dịch nào đang mở.");
                case TradeRejection.TooFrequent: return Loc.T("Mời chậm lại một chút rồi thử lại.");
                case TradeRejection.Dead: return Loc.T("Không giao dịch được khi đang nằm xuống.");
                case TradeRejection.OtherFaction: return Loc.T("Không thể giao dịch với người khác phe.");
                case TradeRejection.BagLocked: return Loc.T("Rương đang khoá — nhập mật khẩu rương để giao dịch.");
                case TradeRejection.Blocked: return Loc.T("Người này không nhận lời giao dịch của bạn.");
                case TradeRejection.VipTooLow:
                    return Loc.T("Cần VIP ") + 2 + Loc.T(" mới giao dịch được.");
                case TradeRejection.TargetVipTooLow:
                    return who + Loc.T(" chưa đủ VIP ") + 2 + Loc.T(" để giao dịch.");
                // Any value not listed gets a generic failure sentence instead of an empty string.
                default: return Loc.T("Không giao dịch được.");
            }
        }

        /// <summary>
        /// The partner name falls back to a generic "the other one" phrase before it is passed on.
        /// Because of this, Rejected's own fallback for an empty subject never applies on this
        /// path.
        /// </summary>
        public static string Closed(TradeCloseReason reason, TradeRejection detail, string partner)
        {
            string name = string.IsNullOrEmpty(partner) ? Loc.T("người kia") : partner;
            switch (reason)
            {
                case TradeCloseReason.Completed: return Loc.T("Giao dịch với ") + name + Loc.T(" thành công.");
                case TradeCloseReason.Cancelled: return Loc.T("Giao dịch với ") + name + Loc.T(" đã huỷ.");
                case TradeCloseReason.PartnerGone: return Loc.T("Giao dịch huỷ: một bên đã rời đi.");
                // For example, an unnamed close reason with detail TooFar and an empty partner
                // reads as the failure prefix, then the generic partner phrase, then the too-far
                // sentence.
                default: return Loc.T("Giao dịch hỏng: ") + Rejected(detail, name);
            }
        }

        /// <summary>
        /// Empty slots are never tradeable. Weapons and goods are checked against their own
        /// definitions, and every other kind goes to the armor rule.
        /// </summary>
        public static bool LooksTradeable(SlotView slot)
        {
            if (slot.IsEmpty) return false;
            switch (slot.Kind)
            {
                case ItemKind.Weapon: return TradeRules.Tradeable(ItemStatsText.Weapon(slot.Id), false);
                case ItemKind.Goods: return TradeRules.Tradeable(ItemStatsText.Goods(slot.Id));
                default: return TradeRules.TradeableArmor(false);
            }
        }

        /// <summary>Bỏ ô nếu đã chọn, thêm nếu chưa. Đầy rồi thì trả null.</summary>
        public static List<byte> Toggle(IReadOnlyList<byte> current, byte slot)
        {
            // The caller's list is copied, so it is never changed. Removing first lets a slot be
            // unselected even when the cap is already reached.
            List<byte> next = new List<byte>(current);
            if (next.Remove(slot)) return next;
            // With 20 slots already chosen, adding another returns null instead of a list, so
            // callers must check for null.
            if (next.Count >= 20) return null;
            next.Add(slot);
            return next;
        }

        /// <summary>Số vàng gõ vào, bỏ qua dấu chấm, phẩy, cách. Chữ lạ thì -1; quá trần thì lấy trần.</summary>
        public static long ParseGold(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0L;
            long value = 0L;
            bool anyDigit = false;
            foreach (char ch in text)
            {
                if (ch == '.' || ch == ',' || ch == ' ') continue;
                // Any character other than a digit or a separator returns -1 at once, so a minus
                // sign or a letter makes the whole input invalid.
                if (ch < '0' || ch > '9') return -1L;
                anyDigit = true;
                if (value <= 100000000L) value = value * 10L + (ch - '0');
            }
            // Input made only of separators, such as " , ", counts as zero, the same as empty
            // input.
            if (!anyDigit) return 0L;
            return value <= 100000000L ? value : 100000000L;
        }
    }
}
