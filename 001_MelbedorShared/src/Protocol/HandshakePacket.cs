/*
 * Serializes the client's first packet: Write emits the opcode byte and then each field in order,
 * and Read starts at the version, so the caller must already have consumed the opcode.
 */
namespace Melbedor.Shared.Protocol;

/// <summary>Client → Server first packet.</summary>
public struct HandshakePacket
{
    public ushort ProtocolVersion;
    public string Ticket;
    public string ServerId;
    public long CharacterId;
    public ushort ViewRadius;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.Handshake);
        w.WriteUShort(ProtocolVersion);
        w.WriteString(Ticket);
        w.WriteString(ServerId);
        w.WriteLong(CharacterId);
        w.WriteUShort(ViewRadius);
    }

    public static HandshakePacket Read(ref PacketReader r)
    {
        // Declared without an initializer, so C# requires every field to be assigned before the
        // return; adding a field without a read line will not compile.
        HandshakePacket p;
        p.ProtocolVersion = r.ReadUShort();
        p.Ticket = r.ReadString();
        p.ServerId = r.ReadString();
        p.CharacterId = r.ReadLong();
        p.ViewRadius = r.ReadUShort();
        return p;
    }
}
