/*
 * Maps storage refusals to localized text for the player and encodes the storage frames. The
 * client's intent names an action, slot, quantity and NPC. The server's snapshot header carries a
 * result, the store's capacity and an entry count. Each Write starts with its opcode byte, while
 * each Read begins at the first field after it, so the caller must consume the opcode first to
 * choose the decoder.
 */
namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// The player-facing line for each storage refusal.
    /// </summary>
    public static class StorageTexts
    {
        /// <summary>
        /// None gives an empty string, so there is no line to show. Any value not listed, such as
        /// an unrecognised byte cast from the wire, falls through to the generic try-again line.
        /// </summary>
        public static string Of(StorageRejection rejection) => rejection switch
        {
            StorageRejection.None => "",
            StorageRejection.NotNearNpc => Localization.Loc.T("Hãy đứng gần người giữ kho."),
            StorageRejection.Empty => Localization.Loc.T("Ô ấy không có gì."),
            StorageRejection.StorageFull => Localization.Loc.T("Kho đã đầy."),
            StorageRejection.BagFull => Localization.Loc.T("Túi đã đầy."),
            StorageRejection.MaxSlots => Localization.Loc.T("Kho đã mở hết ô."),
            StorageRejection.BagLocked => Localization.Loc.T("Rương đang khoá — nhập mật khẩu rương để lấy đồ khỏi kho."),
            StorageRejection.NotEnoughGems => Localization.Loc.T("Không đủ ngọc."),
            StorageRejection.Trading => Localization.Loc.T("Đang giao dịch, chưa dùng kho được."),
            _ => Localization.Loc.T("Chưa làm được, thử lại sau."),
        };
    }

    /// <summary>Client → server: one storage action, naming the NPC being spoken to.</summary>
    public struct StorageIntentPacket
    {
        public StorageAction Action;
        public byte Slot;
        public ushort Quantity;
        public string NpcKey;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.StorageIntent);
            w.WriteByte((byte)Action);
            w.WriteByte(Slot);
            w.WriteUShort(Quantity);
            // A null NpcKey is written as an empty string, so the frame always carries its string
            // field.
            w.WriteString(NpcKey ?? "");
        }

        public static StorageIntentPacket Read(ref PacketReader r) => new()
        {
            Action = (StorageAction)r.ReadByte(),
            Slot = r.ReadByte(),
            Quantity = r.ReadUShort(),
            NpcKey = r.ReadString(),
        };
    }

    /// <summary>
    /// Server → client: the store's contents. Capacity rides along rather than being a
    /// constant the client could guess wrong.
    /// </summary>
    public struct StorageSnapshotPacket
    {
        public static void WriteHeader(ref PacketWriter w, StorageRejection result, byte capacity, byte count)
        {
            w.WriteByte((byte)ServerOpcode.StorageSnapshot);
            w.WriteByte((byte)result);
            w.WriteByte(capacity);
            w.WriteByte(count);
        }

        /// <summary>
        /// The count is returned as an int although it was written as a byte, so it lies in the
        /// range 0–255.
        /// </summary>
        public static (StorageRejection result, byte capacity, int count) ReadHeader(ref PacketReader r)
        {
            var result = (StorageRejection)r.ReadByte();
            var capacity = r.ReadByte();
            var count = r.ReadByte();
            return (result, capacity, count);
        }
    }
}
