namespace Melbedor.Shared.Items
{
    /// <summary>
    /// Mở thêm ô rương: mặc định 50, tối đa 100, mỗi ô phải trả gemstone.
    /// Giá bằng nửa giá mở ô hành trang cùng số thứ tự, làm tròn xuống.
    /// </summary>
    public static class StorageRules
    {
        /// <summary>Số ô mặc định trong rương.</summary>
        public const int DefaultSlots = 50;

        /// <summary>Số ô tối đa sau khi đã mở hết.</summary>
        public const int MaxSlots = 100;

        /// <summary>
        /// Gemstone cần để mở ô số <paramref name="slotNumber"/> (1-based tính cả ô mặc định):
        /// nửa giá bag tương ứng (<see cref="BagRules.GemCost"/>); ô trong phần mặc định và
        /// ô quá tối đa = 0 (không mở được).
        /// </summary>
        public static int GemCost(int slotNumber)
        {
            // This check is needed because BagRules charges for slots 31..50, which storage
            // already has by default.
            if (slotNumber <= DefaultSlots) return 0;
            if (slotNumber > MaxSlots) return 0;
            // Slot 51 has a bag cost of 84, so it costs 42 here; slot 100 has a bag cost of 172,
            // so it costs 86.
            return BagRules.GemCost(slotNumber) / 2;
        }

        /// <summary>Giới hạn bề rộng rương vào [DefaultSlots, MaxSlots].</summary>
        public static int Clamp(int slots)
        {
            if (slots < DefaultSlots) return DefaultSlots;
            if (slots > MaxSlots) return MaxSlots;
            return slots;
        }
    }
}
