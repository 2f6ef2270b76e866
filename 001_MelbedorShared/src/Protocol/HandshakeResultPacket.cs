using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Server → client. Carries everything the client needs to render and control its character.
    /// </summary>
    public struct HandshakeResultPacket
    {
        public bool Accepted;

        /// <summary>
        /// Why the handshake failed — the client maps this to its own plain language.
        /// Only meaningful when <see cref="Accepted"/> is false.
        /// </summary>
        public DisconnectReason Rejection;

        public int EntityId;
        public string ServerId;
        public string ServerDisplayName;
        public string MapKey;
        public string MapDisplayName;
        public int ZoneIndex;

        /// <summary>
        /// How long the server keeps a dropped character waiting for it to come back.
        /// The client times its silent reconnecting off this.
        /// </summary>
        public ushort ReconnectGraceSeconds;

        /// <summary>
        /// The first byte is the ServerOpcode tag. Read does not consume it, so the caller must already
        /// have read it to choose this decoder.
        /// </summary>
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.HandshakeResult);
            w.WriteBool(Accepted);

            // A refusal ends after the reason byte. The character fields below are never sent, and
            // Read stops at the same point.
            if (!Accepted)
            {
                w.WriteByte((byte)Rejection);
                return;
            }

            w.WriteInt(EntityId);
            w.WriteString(ServerId);
            w.WriteString(ServerDisplayName);
            w.WriteString(MapKey);
            w.WriteString(MapDisplayName);
            w.WriteInt(ZoneIndex);
            w.WriteUShort(ReconnectGraceSeconds);
        }

        public static HandshakeResultPacket Read(ref PacketReader r)
        {
            var packet = new HandshakeResultPacket { Accepted = r.ReadBool() };
            if (!packet.Accepted)
            {
                packet.Rejection = (DisconnectReason)r.ReadByte();
                return packet;
            }

            packet.EntityId = r.ReadInt();
            packet.ServerId = r.ReadString();
            // Only the display names go through Loc.T on arrival. ServerId and MapKey stay raw.
            packet.ServerDisplayName = Loc.T(r.ReadString());
            packet.MapKey = r.ReadString();
            packet.MapDisplayName = Loc.T(r.ReadString());
            packet.ZoneIndex = r.ReadInt();
            packet.ReconnectGraceSeconds = r.ReadUShort();
            return packet;
        }
    }
}
