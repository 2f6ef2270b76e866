namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Server → client. The player's VIP level and what is left of its free teleports and revives.
    /// </summary>
    public struct VipStatePacket
    {
        /// <summary>A remaining count that never runs out.</summary>
        public const ushort Unlimited = 65535;

        public byte Level;
        /// <summary>
        /// Only FreeTeleportsLeft is a ushort and can carry Unlimited (65535). RevivesLeft is a
        /// byte and cannot.
        /// </summary>
        public ushort FreeTeleportsLeft;
        public byte RevivesLeft;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.VipState);
            w.WriteByte(Level);
            w.WriteUShort(FreeTeleportsLeft);
            w.WriteByte(RevivesLeft);
        }

        public static VipStatePacket Read(ref PacketReader r) => new()
        {
            Level = r.ReadByte(),
            FreeTeleportsLeft = r.ReadUShort(),
            RevivesLeft = r.ReadByte(),
        };
    }

    /// <summary>Client → server. No payload.</summary>
    public struct RequestZoneListPacket
    {
        /// <summary>
        /// The frame is just the ClientOpcode tag, and Read consumes nothing.
        /// </summary>
        public void Write(ref PacketWriter w) => w.WriteByte((byte)ClientOpcode.RequestZoneList);

        public static RequestZoneListPacket Read(ref PacketReader r) => new();
    }
}
