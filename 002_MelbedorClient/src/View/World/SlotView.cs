using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.World {
    /// <summary>
    /// Một ô túi đồ đã giải xong, dùng chung cho mọi nơi vẽ ô.
    /// </summary>
    public struct SlotView {
        /// <summary>Loại món.</summary>
        public ItemKind Kind;

        /// <summary>Id món; 0 là ô trống.</summary>
        public ushort Id;
        /// <summary>Số lượng.</summary>
        public ushort Quantity;

        /// <summary>Độ bền.</summary>
        public ushort Durability;

        /// <summary>Số hốc ngọc.</summary>
        public ushort Gems;

        /// <summary>
        /// Only Id decides emptiness; the other fields are ignored. IsEquipment and LooksBroken
        /// also need a non-zero Id, so an empty slot never looks broken.
        /// </summary>
        public bool IsEmpty { get { return Id == 0; } }

        /// <summary>Giáp hoặc vũ khí.</summary>
        public bool IsEquipment { get { return Id != 0 && (Kind == ItemKind.Armor || Kind == ItemKind.Weapon); } }

        /// <summary>Trang bị đã hết độ bền.</summary>
        public bool LooksBroken { get { return IsEquipment && Durability == 0; } }
    }
}
