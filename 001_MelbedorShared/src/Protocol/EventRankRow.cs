namespace Melbedor.Shared.Protocol;

/// <summary>
/// One row of an event ranking page.
/// </summary>
public struct EventRankRow
{
    /// <summary>1-based across pages.</summary>
    public ushort Rank;

    public string Name;

    /// <summary>Boxes crafted so far.</summary>
    public int Boxes;
}
