namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Swaps a carried bag for the equipped one (<c>ClientOpcode.SwapBagIntent</c>).
    /// <c>From</c> is the carried entry's slot; <c>To</c> the bag slot to trade with. The server
    /// validates both and does the exchange.
    /// </summary>
    public struct SwapBagIntentPacket
    {
        /// <summary>
        /// Both slots travel as single bytes, so only indices 0–255 can be named. Read takes From
        /// before To, matching Write.
        /// </summary>
        public byte From;
        public byte To;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.SwapBagIntent);
            w.WriteByte(From);
            w.WriteByte(To);
        }

        public static SwapBagIntentPacket Read(ref PacketReader r) => new SwapBagIntentPacket
        {
            From = r.ReadByte(), To = r.ReadByte(),
        };
    }
}
