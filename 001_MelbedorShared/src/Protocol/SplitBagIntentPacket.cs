namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Takes a quantity out of a stacked bag slot into a free slot
    /// (<c>ClientOpcode.SplitBagIntent</c>). The server validates the slot
    /// (occupied, stackable, room) and moves the count, leaving the remainder in the source.
    /// </summary>
    public struct SplitBagIntentPacket
    {
        public byte Slot;
        /// <summary>
        /// Two bytes on the wire, so one split moves at most 65535. Zero or oversized counts are
        /// left for the server's validation.
        /// </summary>
        public ushort Quantity;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.SplitBagIntent);
            w.WriteByte(Slot);
            w.WriteUShort(Quantity);
        }

        public static SplitBagIntentPacket Read(ref PacketReader r) => new SplitBagIntentPacket
        {
            Slot = r.ReadByte(), Quantity = r.ReadUShort(),
        };
    }
}
