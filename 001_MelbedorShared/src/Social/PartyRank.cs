namespace Melbedor.Shared.Social;

/// <summary>
/// Rank inside one party.
/// </summary>
public enum PartyRank : byte
{
    /// <summary>
    /// Member is 1 and Leader is 3. Zero names no rank.
    /// </summary>
    Member = 1,
    Assistant,
    Leader,
}
