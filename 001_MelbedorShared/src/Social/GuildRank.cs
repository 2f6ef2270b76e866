namespace Melbedor.Shared.Social;

/// <summary>
/// Rank inside one guild.
/// </summary>
public enum GuildRank : byte
{
    /// <summary>
    /// Member is 1 and President is 3. Zero names no rank.
    /// </summary>
    Member = 1,
    Officer,
    President,
}
