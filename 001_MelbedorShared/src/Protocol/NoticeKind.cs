namespace Melbedor.Shared.Protocol;

/// <summary>
/// Types of notices.
/// </summary>
public enum NoticeKind : byte
{
    /// <summary>
    /// None is zero. Every notice is pinned to its number, so declaration order doesn't change the
    /// wire values.
    /// </summary>
    None = 0,

    /// <summary>The player was removed from the guild.</summary>
    KickedFromGuild = 1,

    /// <summary>The guild is gone. Full reset.</summary>
    GuildDisbanded = 2,

    /// <summary>The player is no longer in the party.</summary>
    KickedFromParty = 3,

    /// <summary>The party is gone. Full reset.</summary>
    PartyDisbanded = 4,
    GuildEventLocked = 5
}
