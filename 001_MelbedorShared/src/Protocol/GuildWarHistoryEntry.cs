namespace Melbedor.Shared.Protocol;

/// <summary>
/// One past battle.
/// </summary>
public struct GuildWarHistoryEntry
{
    /// <summary>
    /// MinutesAgo is relative to when the entry was built, so it ages once received.
    /// </summary>
    public string Opponent;
    public GuildWarResult Result;

    /// <summary>How long ago it was played.</summary>
    public int MinutesAgo;
}
