namespace Melbedor.Shared.Protocol;

/// <summary>
/// One row in a board page.
/// </summary>
public struct LeaderboardRow
{
    /// <summary>1-based across pages.</summary>
    public ushort Rank;

    public string Name;

    /// <summary>The guild level for the guild board. Zero elsewhere.</summary>
    public ushort Extra;

    /// <summary>
    /// One long serves as the score for every board kind.
    /// </summary>
    public long Value;
}
