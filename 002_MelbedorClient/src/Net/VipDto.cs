using System;
using Melbedor.Client.View.Framework;
using Melbedor.Shared;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.Net
{
    /// <summary>
    /// `GET /vip` — progress, plus the whole static ladder.
    ///
    /// `points`/`nextPoints` are the numerator and denominator of the progress bar.
    /// </summary>
    [Serializable]
    public class VipItemDto
    {
        public string key;
        public int count;
    }

    [Serializable]
    public class VipLevelDto
    {
        public int level;
        public long points;
        public long gold;
        public long gems;
        public VipItemDto[] items;
        public bool granted;
    }

    [Serializable]
    public class VipDto
    {
        public int level;
        public long points;
        public long nextPoints;
        public int maxLevel;
        public VipLevelDto[] levels;
    }

    /// <summary>
    /// Everything the VIP page decides, pure.
    /// </summary>
    public static class VipProgress
    {
        /// <summary>
        /// `nextPoints<=0` is the maximum-level shape; it also keeps a zero denominator off
        /// the bar.
        /// </summary>
        public static bool IsMax(VipDto vip)
        {
            // Either condition counts as the maximum, even if the server still sends a positive
            // `nextPoints` at the top level.
            return vip.nextPoints<=0||vip.level>=vip.maxLevel;
        }

        public static float Fraction(VipDto vip)
        {
            if(IsMax(vip))
                return 1f;

            // `nextPoints` is positive here. For example, 1500 of 6000 points gives 0.25; the
            // clamp holds the bar within [0, 1].
            var fraction=(float)vip.points/vip.nextPoints;
            return fraction<0f?0f:fraction>1f?1f:fraction;
        }

        public static string BarLabel(VipDto vip)
        {
            return IsMax(vip)
                ?Money.Format(vip.points)+Loc.T(" ngọc")
                :Money.Format(vip.points)+" / "+Money.Format(vip.nextPoints)+Loc.T(" ngọc");
        }

        public static string Hint(VipDto vip)
        {
            return IsMax(vip)
                ?Loc.T("Đã đạt VIP cao nhất")
                :Loc.T("Nạp thêm ")+Money.Format(vip.nextPoints-vip.points)+
                    Loc.T(" ngọc để lên VIP ")+(vip.level+1);
        }

        /// <summary>
        /// Opens on the next level to reach. At the maximum it is the maximum level itself.
        /// </summary>
        public static int DefaultShownLevel(VipDto vip)
        {
            // For example, level 3 of 10 opens on level 4.
            return vip.level>=vip.maxLevel?vip.maxLevel:vip.level+1;
        }

        public static string Badge(int level)
        {
            // A negative level shows a bare "VIP" badge.
            return level>=0?"VIP "+level:"VIP";
        }

        /// <summary>
        /// The checks run in order. Granted reads as received, a level already reached but not
        /// granted reads as in delivery, and anything higher shows its point threshold.
        /// </summary>
        public static string RewardState(VipDto vip,VipLevelDto level)
        {
            if(level.granted)
                return Loc.T("Đã nhận — xem Hộp thư");
            if(level.level<=vip.level)
                return Loc.T("Đang gửi vào Hộp thư…");
            return Loc.T("Cần ")+Money.Format(level.points)+Loc.T(" ngọc nạp");
        }
    }
}
