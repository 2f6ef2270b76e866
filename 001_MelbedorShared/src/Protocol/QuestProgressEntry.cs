namespace Melbedor.Shared.Protocol;

/// <summary>
/// One accepted task's kill count.
/// </summary>
public struct QuestProgressEntry
{
    public ushort QuestId;
    /// <summary>
    /// A count, not a percentage. It tops out at 65535.
    /// </summary>
    public ushort Progress;
}
