namespace Melbedor.Shared.Protocol;

/// <summary>
/// Moving to another realm.
/// </summary>
public struct WorldTravelIntentPacket
{
    public byte Realm;
    /// <summary>
    /// The portal or walking board the player is using.
    /// </summary>
    public ushort Node;
    /// <summary>
    /// The NPC whose route the player is using.
    /// </summary>
    public string NpcKey;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.WorldTravelIntent);
        w.WriteByte(Realm);
        w.WriteUShort(Node);
        // A null key is sent as an empty string, so the reader gets "" rather than null when the
        // move uses no NPC route.
        w.WriteString(NpcKey ?? "");
    }

    public static WorldTravelIntentPacket Read(ref PacketReader r) => new WorldTravelIntentPacket
    {
        Realm = r.ReadByte(),
        Node = r.ReadUShort(),
        NpcKey = r.ReadString(),
    };
}
