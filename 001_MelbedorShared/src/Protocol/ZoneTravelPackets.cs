using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// The server's answer to asking for a map's zones.
/// </summary>
public struct ZoneListPacket
{
    public const int MaxZones = 64;

    /// <summary>
    /// The header is followed by exactly count zone entries. ReadHeader and ReadZone must read the
    /// fields back in this order, because nothing in the stream marks where a field starts.
    /// </summary>
    public static void WriteHeader(ref PacketWriter w, string mapKey, string mapDisplayName,
        ushort currentIndex, byte count)
    {
        w.WriteByte((byte)ServerOpcode.ZoneList);
        // Map keys are content references, so the client must resolve the same map even if its
        // display name is translated differently on that machine.
        w.WriteString(mapKey);
        w.WriteString(mapDisplayName);
        // The zone the asked-about player is standing in, so the client can show where they are too.
        w.WriteUShort(currentIndex);
        w.WriteByte(count);
    }

    public static void WriteZone(ref PacketWriter w, ushort index, ushort playerCount, ZoneDoorState door)
    {
        w.WriteUShort(index);
        // A crowd is well under 65535, and the list is read before deciding to travel - an approximation is
        // all it needs.
        w.WriteUShort(playerCount);
        w.WriteByte((byte)door);
    }

    public static (string MapKey, string MapDisplayName, ushort CurrentIndex, int Count) ReadHeader(
        ref PacketReader r)
    {
        string mapKey = r.ReadString();
        // Only the display name is translated on arrival. The key stays as sent, so lookups match
        // whatever the client's language is.
        string displayName = Loc.T(r.ReadString());
        ushort current = r.ReadUShort();
        return (mapKey, displayName, current, r.ReadByte());
    }

    /// <summary>
    /// Object initializers run in the order written, so Index, PlayerCount and Door are read in the
    /// same order WriteZone wrote them.
    /// </summary>
    public static ZoneListEntry ReadZone(ref PacketReader r) =>
        new ZoneListEntry { Index = r.ReadUShort(), PlayerCount = r.ReadUShort(), Door = (ZoneDoorState)r.ReadByte() };
}

public struct ChangeZoneIntentPacket
{
    public ushort ZoneIndex;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.ChangeZone);
        w.WriteUShort(ZoneIndex);
    }

    public static ChangeZoneIntentPacket Read(ref PacketReader r) =>
        new ChangeZoneIntentPacket { ZoneIndex = r.ReadUShort() };
}

/// <summary>
/// The other half of a move: where the player now stands and what to show by their name.
/// </summary>
public struct ZoneChangedPacket
{
    public string MapKey;
    public string MapDisplayName;
    public ushort ZoneIndex;
    public float X, Y;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.ZoneChanged);
        w.WriteString(MapKey);
        w.WriteString(MapDisplayName);
        w.WriteUShort(ZoneIndex);
        // Coordinates go out as fixed point at a scale of 100. Read must pass the same scale, or
        // positions come back scaled wrong.
        w.WriteFixed16(X, 100f);
        w.WriteFixed16(Y, 100f);
    }

    public static ZoneChangedPacket Read(ref PacketReader r) => new ZoneChangedPacket
    {
        MapKey = r.ReadString(),
        MapDisplayName = Loc.T(r.ReadString()),
        ZoneIndex = r.ReadUShort(),
        X = r.ReadFixed16(100f),
        Y = r.ReadFixed16(100f),
    };
}

/// <summary>
/// Why a requested move did not happen, and which zone was refused.
/// </summary>
public struct TravelRejectedPacket
{
    public TravelRejection Reason;
    public ushort ZoneIndex;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.TravelRejected);
        w.WriteByte((byte)Reason);
        w.WriteUShort(ZoneIndex);
    }

    public static TravelRejectedPacket Read(ref PacketReader r) =>
        new TravelRejectedPacket { Reason = (TravelRejection)r.ReadByte(), ZoneIndex = r.ReadUShort() };
}
