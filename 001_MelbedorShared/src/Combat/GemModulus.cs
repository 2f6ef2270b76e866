using System;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Đếm số mảnh theo cấp và gói vào một ushort: 4 bit Vết xước, 4 bit Thành công, 4 bit Lấp lánh
    /// (mỗi loại tối đa 15).
    /// </summary>
    public static class GemPack
    {
        /// <summary>
        /// Only levels 1, 2 and 3 are counted. Any other value, such as -1, is ignored, and a null
        /// array packs to 0.
        /// </summary>
        public static ushort Of(sbyte[] holes)
        {
            int chipped = 0;
            int success = 0;
            int flash = 0;
            if (holes != null)
            {
                for (int i = 0; i < holes.Length; i++)
                {
                    if (holes[i] == 1) chipped++;
                    else if (holes[i] == 2) success++;
                    else if (holes[i] == 3) flash++;
                }
            }
            // Each count is capped at 15 so it cannot spill into the next 4-bit field, and bits 12
            // to 15 stay 0. Example: 2 chipped, 1 success and 3 flash pack to 2 + 16 + 768 = 786.
            return (ushort)(Math.Min(chipped, 15) | Math.Min(success, 15) << 4 | Math.Min(flash, 15) << 8);
        }

        public static int Chipped(ushort pack)
        {
            return pack & 15;
        }

        public static int Success(ushort pack)
        {
            // Shift binds tighter than &, so this reads as (pack >> 4) & 15.
            return pack >> 4 & 15;
        }

        public static int Flash(ushort pack)
        {
            return pack >> 8 & 15;
        }
    }

    /// <summary>Hệ số của một lỗ theo cấp đá: 1 = Vết xước, 2 = Thành công, 3 = Lấp lánh.</summary>
    public sealed class GemModulus
    {
        public double Chipped { get; private set; }
        public double Success { get; private set; }
        public double Flash { get; private set; }

        internal GemModulus(double chipped, double success, double flash)
        {
            Chipped = chipped;
            Success = success;
            Flash = flash;
        }

        /// <summary>
        /// Any level outside 1 to 3 weighs 0, so empty or unknown holes add nothing to a sum.
        /// </summary>
        public double For(sbyte level)
        {
            switch (level)
            {
                case 1:
                    return Chipped;
                case 2:
                    return Success;
                case 3:
                    return Flash;
                default:
                    return 0d;
            }
        }
    }
}
