namespace Melbedor.Shared.Protocol;

/// <summary>
/// Sizes the leaderboard stream is built from. Declared here because both
/// sides size their buffers by them.
/// </summary>
public static class LeaderboardRules
{
    public const int PageSize = 10;

    /// <summary>
    /// Five pages of 10 rows cap each board at 50 ranks.
    /// </summary>
    public const int MaxPages = 5;
    /// <summary>
    /// Matches the seven LeaderboardBoard values, 0 through 6.
    /// </summary>
    public const int BoardCount = 7;

    /// <summary>How long a rebuilt global board is reused before it is
    /// recomputed.</summary>
    public const int CacheSeconds = 60;

    public const int MinLevel = 15;
}
