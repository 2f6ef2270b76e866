using System;
using Melbedor.Shared.Localization;
namespace Melbedor.Shared.Vip
{
    /// <summary>Tất cả quyền lợi VIP theo cấp — nguồn duy nhất, cả hai phía dùng chung.</summary>
    public static class VipPerks
    {
        /// <summary>
        /// NewAt lists these unlocks by hand, so moving a threshold here means moving its text
        /// there too.
        /// </summary>
        public const int StorageLevel = 2;        // Kho theo người
        public const int FreeTeleportLevel = 3;   // Dịch chuyển miễn phí
        public const int PortableShopLevel = 4;   // Tiệm theo người
        public const int TradeLevel = 2;          // Giao dịch
        public const int AutoEnhanceLevel = 5;    // Tự phụ ma
        public const int PetAutoFeedLevel = 5;    // Dị thú tự ăn khi đói
        public const int ChatBadgeLevel = 5;      // Chữ V trong khung chat
        public const int ReviveInPlaceLevel = 6;  // Hồi sinh tại chỗ miễn phí
        public const int PortableSmithLevel = 5;  // Thợ rèn theo người (đục/khảm/phụ ma)
        public const int PartyTeleportLevel = 9;  // Dịch chuyển thẳng tới đồng đội
        public const int AfkKeeperLevel = 7;      // Treo máy: tự sửa đồ khi đang tự đánh
        public const int DelegationLevel = 7;     // Uỷ thác boss thế giới

        /// <summary>
        /// This is a marker, not a count. Callers must test for it before comparing or subtracting,
        /// or -1 reads as "none left".
        /// </summary>
        public const int Unlimited = -1;
        public const int MaxLevel = 12;          // VIP cao nhất hiện tại

        /// <summary>Số lần dịch chuyển miễn phí mỗi ngày. -1 = vô hạn.</summary>
        public static int FreeTeleportsPerDay(int vipLevel)
        {
            // Checks run from the highest tier down and the first match wins, so a new tier must
            // go above the lower ones. Levels 3–5 get 20, 6–9 get 40, 10 gets 60, 11 gets 80, and
            // 12 and above are unlimited.
            if (vipLevel >= VipPerks.MaxLevel) return VipPerks.Unlimited;
            if (vipLevel >= 11) return 80;
            if (vipLevel >= 10) return 60;
            if (vipLevel >= 6) return 40;
            if (vipLevel >= VipPerks.FreeTeleportLevel) return 20;
            return 0;
        }

        /// <summary>Phần thưởng cộng thêm cho Rương Ngọc May Mắn, đơn vị %: từ 50% tới 100%
        /// theo cấp VIP.</summary>
        public static int ChestBonusPercent(int vipLevel)
        {
            // Levels below 4 get no bonus; 4–7 give 50, 8–9 give 60.
            if (vipLevel >= VipPerks.MaxLevel) return 100;
            if (vipLevel >= 11) return 90;
            if (vipLevel >= 10) return 80;
            if (vipLevel >= 8) return 60;
            if (vipLevel >= 4) return 50;
            return 0;
        }

        /// <summary>Những quyền lợi MỚI xuất hiện ở cấp VIP này. Số trùng với các hằng quyền
        /// lợi phía trên; đổi ngưỡng quyền lợi phải cập nhật ở đây luôn.</summary>
        public static string[] NewAt(int vipLevel)
        {
            // The numbers in these texts are typed by hand and must agree with
            // FreeTeleportsPerDay, ChestBonusPercent and RevivesInPlacePerDay. Levels 1, 0,
            // negatives and anything above 12 get an empty array.
            switch (vipLevel)
            {
                case 2: return new[] { Loc.T("Kho theo người: mở kho ở bất cứ đâu (nút Kho trên bảng túi)."), Loc.T("Giao dịch với người chơi khác (cả hai bên đều phải từ VIP 2).") };
                case 3: return new[] { Loc.T("20 lượt dịch chuyển miễn phí mỗi ngày (không tốn Đá Dịch Chuyển).") };
                case 4: return new[] { Loc.T("Tiệm theo người: mua bình, bán đồ, sửa đồ ở bất cứ đâu."), Loc.T("Rương Ngọc May Mắn: tỉ lệ rơi và trần mỗi ngày +50%.") };
                case 5: return new[] { Loc.T("Thợ rèn theo người: đục lỗ, khảm, phụ ma ở bất cứ đâu."), Loc.T("Tự động phụ ma: tự bấm lại từng lượt tới khi ô ra Lấp Lánh."), Loc.T("Chữ V phát sáng trước tên trong khung chat."), Loc.T("Dị thú tự ăn Đại Địa Tinh Hoa trong túi khi no dưới 20%.") };
                case 6: return new[] { Loc.T("40 lượt dịch chuyển miễn phí mỗi ngày."), Loc.T("Hồi sinh tại chỗ miễn phí 5 lượt mỗi ngày."), Loc.T("Hỗn Độn Hư Không: 10 lượt tìm dị thú mỗi ngày.") };
                case 7: return new[] { Loc.T("Treo máy: đang tự đánh thì tự sửa đồ sắp hỏng."), Loc.T("Uỷ thác boss thế giới: mỗi lượt boss xuất hiện tự nhận một phần đồ rơi qua thư, kể cả lúc offline (tích tối đa 24 giờ)."), Loc.T("Uỷ thác phó bản: mỗi ngày mọi phó bản đủ cấp chưa đánh bản khó tự nhận đồ rơi của các boss bản khó qua thư (tính sang ngày hôm sau)."), Loc.T("Hỗn Độn Hư Không: 15 lượt tìm dị thú mỗi ngày.") };
                case 8: return new[] { Loc.T("Rương Ngọc May Mắn: tỉ lệ rơi và trần mỗi ngày +60%."), Loc.T("Hỗn Độn Hư Không: 20 lượt tìm dị thú mỗi ngày.") };
                case 9: return new[] { Loc.T("Dịch chuyển thẳng tới đồng đội.") };
                case 10: return new[] { Loc.T("60 lượt dịch chuyển miễn phí mỗi ngày."), Loc.T("10 lượt hồi sinh tại chỗ miễn phí mỗi ngày."), Loc.T("Rương Ngọc May Mắn: tỉ lệ rơi và trần mỗi ngày +80%.") };
                case 11: return new[] { Loc.T("80 lượt dịch chuyển miễn phí mỗi ngày."), Loc.T("20 lượt hồi sinh tại chỗ miễn phí mỗi ngày."), Loc.T("Rương Ngọc May Mắn: tỉ lệ rơi và trần mỗi ngày +90%.") };
                case 12: return new[] { Loc.T("Dịch chuyển miễn phí không giới hạn."), Loc.T("Rương Ngọc May Mắn: tỉ lệ rơi và trần mỗi ngày +100%.") };
                default: return Array.Empty<string>();
            }
        }

        /// <summary>Số lần hồi sinh tại chỗ miễn phí mỗi ngày.</summary>
        public static int RevivesInPlacePerDay(int vipLevel)
        {
            // There is no separate top tier here: 11 and every level above it stay at 20.
            if (vipLevel >= 11) return 20;
            if (vipLevel >= 10) return 10;
            if (vipLevel >= ReviveInPlaceLevel) return 5;
            return 0;
        }
    }
}
