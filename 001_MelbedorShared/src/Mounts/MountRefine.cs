/*
 * Holds the rules for refining mount trait lines: costs by lock count, gem prices for opening
 * slots, value ranges per attribute and quality, weighted quality rolls, and sums of lines into
 * bonuses. MountTrait is one line of attribute, quality and value, and it is empty whenever its
 * value is 0. Roll takes a caller-supplied next(bound) and calls it in a fixed order, so the same
 * number sequence always yields the same trait. Sum and SumResist split lines into six attribute
 * totals and a separate resist total.
 */
using System;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Mounts
{
    public struct MountTrait : IEquatable<MountTrait>
    {
        public byte Attribute; // 0..6 = STR AGI VIT INT SPI LUK RESIST
        public byte Quality; // 0..4
        public ushort Value;

        /// <summary>
        /// A line that has an attribute or quality but no value still counts as empty.
        /// </summary>
        public bool IsEmpty { get { return Value == 0; } }

        public MountTrait(byte attribute, byte quality, ushort value)
        {
            Attribute = attribute;
            Quality = quality;
            Value = value;
        }

        public bool Equals(MountTrait other) { return Attribute == other.Attribute && Quality == other.Quality && Value == other.Value; }
        public override bool Equals(object obj) { return obj is MountTrait && Equals((MountTrait)obj); }
        /// <summary>
        /// Attribute sits in bits 24–31, quality in bits 16–23 and value in the low 16 bits, so
        /// each field keeps its own bits.
        /// </summary>
        public override int GetHashCode() { return (Attribute << 24) | (Quality << 16) | Value; }

        public string Describe()
        {
            // Empty lines and attributes past the name list describe as "".
            if (IsEmpty || Attribute >= MountRefine.AttributeNames.Length) return "";
            return MountRefine.AttributeNames[Attribute] + " +" + Value;
        }
    }

    // Máy tinh chế mount: quy tắc thuần (server authority).
    public static class MountRefine
    {
        public const int MaxLines = 8;
        public const int StandardLines = 3;
        public const int LegendaryLines = 6;
        public const int MaxCardLines = 8;
        public const int MaxLocks = 7; // không khóa đủ cả 8 ô — luôn còn một ô có thể đổi
        public const int QualityCount = 5;
        public const int ResistKind = 6; // chỉ số kháng ngũ hành

        // trần khóa tự suy từ sức chứa (capacity 1 ⇒ 0 khóa, …, 8 ⇒ 7 khóa).
        public static int MaxLocksFor(int capacity)
        {
            // Capacity 5 gives 4 locks, capacity 10 is capped at MaxLocks 7, and 0 or below gives
            // 0.
            return Math.Max(0, Math.Min(MaxLocks, capacity - 1));
        }
        public static readonly string[] AttributeNamesVi = { Loc.N("Sức mạnh"), Loc.N("Nhanh nhẹn"), Loc.N("Thể lực"), Loc.N("Trí tuệ"), Loc.N("Tinh thần"), Loc.N("May mắn"), Loc.N("Kháng ngũ hành") };
        public static readonly string[] QualityNamesVi = { Loc.N("Phổ Thông"), Loc.N("Ưu Tú"), Loc.N("Tinh Xảo"), Loc.N("Sử Thi"), Loc.N("Truyền Thuyết") };

        /// <summary>
        /// Built from the Vi arrays through Loc.Array on each access. The count of attribute names
        /// bounds the attribute checks in Describe, IsFull, Roll and TryParseLine.
        /// </summary>
        public static string[] AttributeNames { get { return Loc.Array(AttributeNamesVi); } }
        public static string[] QualityNames { get { return Loc.Array(QualityNamesVi); } }

        /// <summary>
        /// A card quality index of 4 or above gives LegendaryLines; anything lower gives
        /// StandardLines.
        /// </summary>
        public static int LinesFor(int cardQualityIndex) { return cardQualityIndex >= 4 ? LegendaryLines : StandardLines; }

        private static readonly long[] GoldCosts = { 150000L, 200000L, 300000L, 450000L, 650000L, 900000L, 1100000L, 1300000L };
        private static readonly long[] GemCosts = { 50L, 100L, 150L, 200L, 250L, 300L, 320L, 350L };

        /// <summary>
        /// Lock counts are clamped to 0..MaxLocks before indexing, so 3 locks cost 450000 gold or
        /// 200 gems, and 10 locks fall back to the 7-lock prices.
        /// </summary>
        public static long GoldCost(int locks) { return GoldCosts[ClampLocks(locks)]; }
        public static long GemCost(int locks) { return GemCosts[ClampLocks(locks)]; }
        private static int ClampLocks(int locks) { return locks < 0 ? 0 : (locks > MaxLocks ? MaxLocks : locks); }

        // mở thêm ô: giá Ngọc theo ô.
        public static long UnlockGems(int line)
        {
            switch (line)
            {
                case 1: return 500L;
                case 2: return 1000L;
                case 3: return 1500L;
                case 4: return 2000L;
                case 5: return 3000L;
                case 6: return 3500L;
                case 7: return 4000L;
                default: return 0L;
            }
        }

        /// <summary>
        /// Indexed by attribute, then quality, then 0 for the minimum and 1 for the maximum; both
        /// bounds are inclusive.
        /// </summary>
        private static readonly int[,,] Ranges =
        {
            { { 9, 19 }, { 20, 39 }, { 40, 63 }, { 64, 92 }, { 93, 122 } },
            { { 9, 19 }, { 20, 39 }, { 40, 63 }, { 64, 92 }, { 93, 122 } },
            { { 6, 12 }, { 13, 25 }, { 26, 42 }, { 43, 61 }, { 62, 81 } },
            { { 9, 19 }, { 20, 39 }, { 40, 63 }, { 64, 92 }, { 93, 122 } },
            { { 6, 11 }, { 12, 23 }, { 24, 37 }, { 38, 55 }, { 56, 73 } },
            { { 3, 5 }, { 6, 11 }, { 12, 18 }, { 19, 27 }, { 28, 36 } },
            { { 4, 9 }, { 10, 18 }, { 19, 29 }, { 30, 43 }, { 44, 57 } }
        };

        /// <summary>
        /// Attributes outside 0..6 or qualities outside 0..4 fall off the array and throw.
        /// </summary>
        public static void Range(int attribute, int quality, out int min, out int max)
        {
            min = Ranges[attribute, quality, 0];
            max = Ranges[attribute, quality, 1];
        }

        public static bool IsFull(MountTrait line)
        {
            // Only quality 4 can be full; lower qualities return false whatever their value.
            if (line.IsEmpty || line.Attribute >= AttributeNames.Length || line.Quality != 4) return false;
            int min, max;
            Range(line.Attribute, line.Quality, out min, out max);
            return line.Value >= max; // "đầy" = phẩm chất cao nhất đạt trần.
        }

        // tỷ lệ phẩm chất (phần nghìn) cổng Vàng.
        private static readonly int[] GoldWeights = { 405, 300, 180, 90, 25 };
        // tỷ lệ phẩm chất (phần nghìn) cổng Ngọc.
        private static readonly int[] GemWeights = { 380, 300, 180, 90, 50 };

        /// <summary>
        /// Each weight table sums to 1000, and a quality outside the table gives 0.
        /// </summary>
        public static int QualityPerMille(int quality, bool gems = false)
        {
            var w = gems ? GemWeights : GoldWeights;
            return quality < 0 || quality >= w.Length ? 0 : w[quality];
        }

        // roll một line: phẩm chất theo trọng số, thuộc tính đều, giá trị đều trong khoảng của phẩm chất.
        public static MountTrait Roll(Func<int, int> next, bool gems = false)
        {
            // next(bound) is expected to return 0..bound-1. Quality, attribute and value are drawn
            // in that order, so a seeded roller depends on this order.
            var w = gems ? GemWeights : GoldWeights;
            var total = 0;
            for (var i = 0; i < w.Length; i++) total += w[i];
            var pick = next(total);
            var quality = 0;
            // Walks the cumulative weights: a gold pick of 710 passes 405 and then 300, leaving 5,
            // and stops at quality 2. The last quality takes whatever pick remains.
            while (quality < w.Length - 1 && pick >= w[quality])
            {
                pick -= w[quality];
                quality++;
            }
            var attribute = next(AttributeNames.Length);
            int min, max;
            Range(attribute, quality, out min, out max);
            // The bound adds 1 so that max is reachable; attribute 5 at quality 2 draws next(7)
            // for values 12 to 18.
            var value = min + next(max - min + 1);
            return new MountTrait((byte)attribute, (byte)quality, (ushort)value);
        }

        public static int SumResist(MountTrait[] lines)
        {
            // Only non-empty lines of ResistKind are added, and a null array gives 0.
            var s = 0;
            if (lines != null)
                for (var i = 0; i < lines.Length; i++)
                    if (!lines[i].IsEmpty && lines[i].Attribute == MountRefine.ResistKind) s += lines[i].Value;
            return s;
        }

        // tổng bonus từ các line.
        public static Attributes Sum(MountTrait[] lines)
        {
            // Holds six totals for attributes 0..5; resist lines fall outside this array and are
            // left to SumResist.
            var total = new int[6];
            if (lines != null)
                for (var i = 0; i < lines.Length; i++)
                    if (!lines[i].IsEmpty && lines[i].Attribute < total.Length) total[lines[i].Attribute] += lines[i].Value;
            return new Attributes(total[0], total[1], total[2], total[3], total[4], total[5]);
        }

        // khóa theo MASK 8-bit: mỗi ô có khóa riêng. Trả số bit bật (0..8).
        public static int LockCount(int lockMask)
        {
            var n = 0;
            // Only the low MaxLines bits are counted and higher bits are ignored; mask 161 has
            // bits 0, 5 and 7 set and gives 3.
            for (var i = 0; i < MountRefine.MaxLines; i++) if ((lockMask & (1 << i)) != 0) n++;
            return n;
        }
    }
}
