using System;

namespace Melbedor.Shared.Combat
{
    public static class EnhanceMath
    {
        /// <summary>
        /// Tổng hệ số cộng dồn các lỗ (tối đa rules.Holes lỗ).
        /// 
        /// Mảnh Flash cộng thêm hệ số của lỗ liền trước; nếu hai lỗ liền trước cũng là Flash
        /// thì cộng thêm cả hệ số của lỗ thứ hai phía trước.
        /// </summary>
        public static double SumModulus(sbyte[] holes, EnhanceCatalog rules)
        {
            // Null rules throw, while null holes return 0.
            if (rules == null)
                throw new ArgumentNullException("rules");

            if (holes == null)
                return 0d;

            double sum = 0d;
            for (int i = 0; i < holes.Length && i < rules.Holes; i++)
            {
                sbyte level = holes[i];
                if (level == -1)
                    continue;

                if (level == 3)   //mảnh Flash: cộng thêm hệ số lân cận
                {
                    sum += rules.ModulusAt(i).For(3);   //chính nó
                    if (i >= 1)
                        sum += rules.ModulusAt(i - 1).For(Normalize(holes[i - 1]));   //lân cận 1
                    if (i >= 2 && holes[i - 1] == 3 && holes[i - 2] == 3)
                        sum += rules.ModulusAt(i - 2).For(Normalize(holes[i - 2]));   //lân cận 2
                    continue;
                }

                sum += rules.ModulusAt(i).For(level);
            }
            return sum;
        }

        /// <summary>Cộng phần đá vào gốc vũ khí/chỉ số. baseValue là gốc trước khi thêm NGỌC đục lỗ.</summary>
        public static int Apply(int baseValue, double sumModulus)
        {
            // The product is truncated. Example: base 200 with sum 0.355 gives 200 + 71 = 271. A
            // sum at or below 0 returns the base unchanged.
            return sumModulus <= 0d ? baseValue : baseValue + (int)(baseValue * sumModulus);
        }

        /// <summary>Tổng hệ số đá (permille) và cấp Ngọc Thức Tỉnh PvE/PvP theo số kill.</summary>
        public static void Summarize(sbyte[] holes, int pveKills, int pvpKills, EnhanceCatalog rules,
            out ushort enhancePermille, out byte pveLevel, out byte pvpLevel, out byte maxLevel)
        {
            enhancePermille = 0;
            pveLevel = 0;
            pvpLevel = 0;
            maxLevel = 0;
            if (rules == null)
                return;

            double sum = SumModulus(holes, rules);
            // Permille of the sum, clamped to 0..65535. Example: 0.35 becomes 350, and any sum
            // above 65.535 saturates.
            enhancePermille = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, (int)Math.Round(sum * 1000d)));

            if (rules.Bloody == null)
                return;

            // All three levels are clamped to the byte range.
            maxLevel = (byte)Math.Min(byte.MaxValue, rules.Bloody.MaxLevel);
            pveLevel = (byte)Math.Min(byte.MaxValue, LevelFor(pveKills, rules.Bloody.PveBaseCount, rules.Bloody.MaxLevel));
            pvpLevel = (byte)Math.Min(byte.MaxValue, LevelFor(pvpKills, rules.Bloody.PvpBaseCount, rules.Bloody.MaxLevel));
        }

        /// <summary>Tách hệ số của đá Vết xước và Thành công thành permille riêng.</summary>
        public static void SplitPermille(sbyte[] holes, EnhanceCatalog rules,
            out ushort chippedPermille, out ushort successPermille)
        {
            chippedPermille = 0;
            successPermille = 0;
            if (rules == null || holes == null)
                return;

            double chipped = 0d, success = 0d;
            for (int i = 0; i < holes.Length && i < rules.Holes; i++)
            {
                sbyte level = holes[i];
                if (level == 1) chipped += rules.ModulusAt(i).For(level);
                else if (level == 2) success += rules.ModulusAt(i).For(level);
            }

            chippedPermille = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, (int)Math.Round(chipped * 1000d)));
            successPermille = (ushort)Math.Max(0, Math.Min(ushort.MaxValue, (int)Math.Round(success * 1000d)));
        }

        /// <summary>
        /// Cấp Bloody theo số kill. levelN cần baseCount × n² kill (để tổng dồn).
        /// Kill &lt; baseCount → 0.
        /// </summary>
        public static int LevelFor(int kills, int baseCount, int maxLevel)
        {
            // Example with baseCount 10: level 1 at 10 kills, level 2 at 50 and level 3 at 140.
            // Reaching a threshold exactly counts, and the level never exceeds maxLevel. The
            // running total is long so large counts cannot overflow.
            if (kills <= 0)
                return 0;

            int level = 0;
            long required = 0;
            for (int n = 1; n <= maxLevel; n++)
            {
                required += (long)n * n * baseCount;   //cấp n cần n²×baseCount kill (dồn từ đầu)
                if (kills < required) break;
                level = n;
            }
            return level;
        }

        /// <summary>Số kill còn thiếu để lên cấp kế tiếp. 0 nếu đã max.</summary>
        public static long KillsToNextLevel(int kills, int baseCount, int maxLevel)
        {
            // Uses the same thresholds as LevelFor, and negative kills count as 0. Example: with
            // baseCount 10, 60 kills returns 140 − 60 = 80.
            if (kills < 0) kills = 0;
            long required = 0;
            for (int n = 1; n <= maxLevel; n++)
            {
                required += (long)n * n * baseCount;
                if (kills < required) return required - kills;
            }
            return 0;
        }

        private static sbyte Normalize(sbyte level)
        {
            // Maps -1 and any other value outside 1 to 3 to 0, which For weighs as 0.
            return level >= 1 && level <= 3 ? level : (sbyte)0;
        }
    }
}
