using System;
namespace Melbedor.Shared.Social
{
    /// <summary>Bang hội: cấp độ, số ô, chi phí nâng — tính ở đây để cả hai bên luôn cho ra
    /// cùng một con số.</summary>
    public static class GuildRules
    {
        /// <summary>Đủ cấp bao nhiêu mới thành lập được bang.</summary>
        public const int LevelToCreate = 20;

        /// <summary>Số chức vụ tối đa.</summary>
        public const int MaxOfficers = 5;

        /// <summary>Chi phí lập bang, tính bằng Gem.</summary>
        public const long GemsToCreate = 1080;
        /// <summary>Khoá vật phẩm thẻ thành lập bang.</summary>
        public const string FoundingCardKey = "TheThanhLapBang";

        /// <summary>Cấp bang cao nhất.</summary>
        public const int MaxLevel = 20;

        /// <summary>Độ dài tên bang tối đa/tối thiểu.</summary>
        public const int MaxNameLength = 24;
        public const int MinNameLength = 2;

        /// <summary>Độ dài tối đa của lời tuyên bố.</summary>
        public const int MaxMottoLength = 60;

        /// <summary>Số thành viên tối đa của cấp 1.</summary>
        public const int BaseMemberCap = 20;

        /// <summary>Số thành viên được cộng thêm khi lên mỗi cấp, tăng dần từ mức thấp tới mức
        /// cao theo cấp. Tổng tính tại <see cref="MemberCap"/>.</summary>
        public const int MinMemberGainPerLevel = 3;
        public const int MaxMemberGainPerLevel = 5;

        /// <summary>Mốc tính chi phí nâng cấp bang.</summary>
        public const long UpgradeCostBase = 100000; // 100.000 vàng

        /// <summary>Số đơn xin gia nhập tối đa.</summary>
        public const int MaxApplications = 5;

        /// <summary>
        /// ContributionFor divides the gold by this and drops the remainder.
        /// Example: 250 gold gives 2 points.
        /// </summary>
        public const long GoldPerContribution = 100;
        public const int MaxShopQuantity = 999;
        public const long MinDonation = 100;
        public const int LogRows = 50;
        /// <summary>
        /// The length of EventLockAfterHop, in hours.
        /// </summary>
        public const int EventLockAfterHopHours = 24;

        /// <summary>
        /// A rounded linear step from 3 at level 2 to 5 at MaxLevel: levels 2–6 add 3, 7–15 add 4,
        /// 16–20 add 5. Outside 2..MaxLevel it adds 0.
        /// </summary>
        public static int MemberGainForLevel(int guildLevel)
        {
            if (guildLevel < 2 || guildLevel > MaxLevel) return 0;
            int steps = MaxLevel - 2;
            // Keeps the division defined if MaxLevel is 2 or less.
            if (steps < 1) steps = 1;
            int delta = MaxMemberGainPerLevel - MinMemberGainPerLevel;
            return MinMemberGainPerLevel + ((delta * (guildLevel - 2) * 2 + steps) / (steps * 2));
        }

        /// <summary>Sức chứa của một bang cấp <paramref name="guildLevel"/> — dùng ở CẢ hai phía
        /// (nâng cấp, mời, xin gia nhập đều tra bảng này), không chép số vào từng chỗ.</summary>
        public static int MemberCap(int guildLevel)
        {
            // Level 1 holds 20 and level 20 holds 96 (20 + 5×3 + 9×4 + 5×5). Levels above MaxLevel
            // are capped.
            if (guildLevel < 1) return 0;
            if (guildLevel > MaxLevel) guildLevel = MaxLevel;
            int total = BaseMemberCap;
            for (int level = 2; level <= guildLevel; level++)
                total += MemberGainForLevel(level);
            return total;
        }

        /// <summary>Chi phí để từ <paramref name="currentLevel"/> lên <c>currentLevel + 1</c>:
        /// 100.000 vàng nhân bình phương của cấp hiện tại.</summary>
        public static long UpgradeCost(int currentLevel)
        {
            int target = currentLevel + 1;
            // 0 means "cannot upgrade", not free; this covers currentLevel below 1 and at MaxLevel
            // or above.
            if (target < 2 || target > MaxLevel) return 0;   // ngoài khoảng cấp hợp lệ thì không nâng được
            long level = target - 1;
            // Example: level 1 to 2 costs 100000, 10 to 11 costs 10000000, and 19 to 20 costs
            // 36100000.
            return UpgradeCostBase * level * level;
        }

        /// <summary>Thời gian khoá sự kiện sau khi chuyển bang.</summary>
        public static readonly TimeSpan EventLockAfterHop = TimeSpan.FromHours(EventLockAfterHopHours);

        /// <summary>Còn bao lâu nữa sự kiện mới mở lại, tính từ lúc gia nhập — 0 nếu đã hết hạn
        /// hoặc chưa từng rời bang nào.</summary>
        public static TimeSpan EventLockLeft(DateTimeOffset joinedAt, DateTimeOffset? lastLeftGuildAt, DateTimeOffset now)
        {
            // The last leave time only decides whether a lock applies; the 24 hours run from
            // joinedAt. Example: joined 10 hours ago leaves 14 hours.
            if (lastLeftGuildAt == null) return TimeSpan.Zero;
            TimeSpan left = joinedAt + EventLockAfterHop - now;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }

        /// <summary>Điểm cống hiến: mỗi 100 vàng một điểm, phần lẻ bỏ. Chỉ có một chỗ định
        /// nghĩa công thức.</summary>
        public static long ContributionFor(long gold) => gold / GoldPerContribution;

        /// <summary>Thứ tự danh sách thành viên: cấp bậc cao hơn lên trước, rồi cống hiến cao
        /// hơn, bằng nhau mới so tên.</summary>
        public static int CompareRoster(GuildRank rankA, long contributedA, string nameA,
            GuildRank rankB, long contributedB, string nameB)
        {
            // A higher enum value sorts first. Names compare ordinally, ignoring case.
            if (rankA != rankB) return rankB.CompareTo(rankA);
            if (contributedA != contributedB) return contributedB.CompareTo(contributedA);
            return string.Compare(nameA, nameB, StringComparison.OrdinalIgnoreCase);
        }

        public static bool CanRegisterWar(GuildRank rank) => rank == GuildRank.President;
        /// <summary>
        /// Relies on GuildRank order: every rank above Officer also passes.
        /// </summary>
        public static bool CanInvite(GuildRank rank) => rank >= GuildRank.Officer;
        public static bool CanKick(GuildRank rank) => rank >= GuildRank.Officer;
        public static bool CanDisband(GuildRank rank) => rank == GuildRank.President;
        public static bool CanPromote(GuildRank rank) => rank == GuildRank.President;
    }
}
