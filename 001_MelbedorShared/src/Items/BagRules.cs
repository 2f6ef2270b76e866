namespace Melbedor.Shared.Items
{
    /// <summary>
    /// Mở thêm ô hành trang: mặc định 30, tối đa 100, mỗi ô phải trả gemstone.
    /// </summary>
    public static class BagRules
    {
        /// <summary>Số ô mặc định khi tạo nhân vật.</summary>
        public const int DefaultSlots = 30;

        /// <summary>Số ô tối đa sau khi đã mở hết.</summary>
        public const int MaxSlots = 100;

        private const int FirstCost = 40;
        private const int StepCost = 22;

        /// <summary>
        /// Gemstone cần để mở ô số <paramref name="slotNumber"/> (1-based tính cả ô mặc định).
        /// Ô 31..40 = 40; cứ 10 ô tăng thêm 22. Ô trong phần mặc định và ô quá tối đa = 0 (không mở được).
        /// </summary>
        public static int GemCost(int slotNumber)
        {
            if (slotNumber <= DefaultSlots) return 0;
            if (slotNumber > MaxSlots) return 0;
            // Ten-slot blocks above the default: slot 31 is block 0 and costs 40, slot 41 costs
            // 62, and slot 100 is block 6 and costs 172.
            int block = (slotNumber - DefaultSlots - 1) / 10;
            return FirstCost + block * StepCost;
        }

        /// <summary>Tổng gemstone mở thêm từ ô <paramref name="have"/> lên <paramref name="want"/>.</summary>
        public static long GemCostBetween(int have, int want)
        {
            long total = 0;
            // Returns 0 when want ≤ have, and slots outside (30, 100] add 0; for example, going
            // from 30 to 40 costs 400.
            for (int n = have + 1; n <= want; n++) total += GemCost(n);
            return total;
        }

        /// <summary>Giới hạn bề rộng hành trang vào [DefaultSlots, MaxSlots].</summary>
        public static int Clamp(int slots)
        {
            if (slots < DefaultSlots) return DefaultSlots;
            if (slots > MaxSlots) return MaxSlots;
            return slots;
        }
    }
}
