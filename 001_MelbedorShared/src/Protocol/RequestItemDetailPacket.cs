namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Asks for the server's authoritative view of one of the player's own items
    /// (<c>ClientOpcode.RequestItemDetail</c>) — bloodiness, holes, unlocked tier.
    /// <c>Slot</c> is a bag slot (<c>Equipped</c> false) or an equip slot (<c>Equipped</c> true).
    /// </summary>
    public struct RequestItemDetailPacket
    {
        public byte Slot;
        public bool Equipped;
        /// <summary>Chat-link form (<c>Inspect true</c> one-shot reply): the target's entity id.</summary>
        public int EntityId;

        /// <summary>
        /// All three fields always go out, whether or not EntityId is used. The layout stays fixed,
        /// so Read never branches.
        /// </summary>
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.RequestItemDetail);
            w.WriteByte(Slot);
            w.WriteBool(Equipped);
            w.WriteInt(EntityId);
        }

        public static RequestItemDetailPacket Read(ref PacketReader r) => new RequestItemDetailPacket
        {
            Slot = r.ReadByte(), Equipped = r.ReadBool(), EntityId = r.ReadInt(),
        };
    }
}
