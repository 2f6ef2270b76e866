namespace Melbedor.Shared.Protocol;

/// <summary>
/// One zone entry in a zone list reply.
/// </summary>
public struct ZoneListEntry
{
    public ushort Index;
    /// <summary>
    /// PlayerCount is a ushort, so it tops out at 65535.
    /// </summary>
    public ushort PlayerCount;

    public ZoneDoorState Door;
}
