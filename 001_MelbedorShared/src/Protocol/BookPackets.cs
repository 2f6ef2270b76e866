namespace Melbedor.Shared.Protocol
{
    /// <summary>A request to put a book from the bag into one of the book rows.</summary>
    public struct BookIntentPacket
    {
        /// <summary>Book row the click targets.</summary>
        public byte Slot;

        /// <summary>The bag slot of the book that was clicked.</summary>
        public byte BagSlot;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.BookEquip);
            w.WriteByte(Slot);
            w.WriteByte(BagSlot);
        }

        public static BookIntentPacket Read(ref PacketReader r)
        {
            var p = new BookIntentPacket();
            p.Slot = r.ReadByte();
            p.BagSlot = r.ReadByte();
            return p;
        }
    }

    /// <summary>The five book rows, and the answer to the last request.</summary>
    public struct BookSlotsPacket
    {
        public BookResult Result;

        /// <summary>Five book rows, blank rows as <c>0</c>.</summary>
        public ushort[] GoodsIds;

        /// <summary>Unspent bonus points.</summary>
        public int BonusPoints;

        /// <summary>
        /// The packet is a fixed 16 bytes: the type and result bytes, five ushorts and one int.
        /// </summary>
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.BookSlots);
            w.WriteByte((byte)Result);
            // There are always exactly five rows. A shorter or null array is padded with 0, and
            // extra entries are dropped.
            for (int i = 0; i < 5; i++)
            {
                w.WriteUShort(GoodsIds != null && i < GoodsIds.Length ? GoodsIds[i] : (ushort)0);
            }
            w.WriteInt(BonusPoints);
        }

        public static BookSlotsPacket Read(ref PacketReader r)
        {
            var p = new BookSlotsPacket();
            p.Result = (BookResult)r.ReadByte();
            // Read always builds five rows, whatever length the sender's array had.
            p.GoodsIds = new ushort[5];
            for (int i = 0; i < 5; i++)
            {
                p.GoodsIds[i] = r.ReadUShort();
            }
            p.BonusPoints = r.ReadInt();
            return p;
        }
    }
}
