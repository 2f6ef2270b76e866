namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a guild request changed nothing.
/// </summary>
public enum GuildRejection : byte
{
    None = 0,
    TargetNotFound,
    AlreadyInGuild,
    NotInGuild,
    GuildFull,
    NoPermission,
    NoInvitePending,
    LevelTooLow,
    NotEnoughGold,
    /// <summary>
    /// Pinned to 14. NameTaken below is pinned back to 9, so NameTaken through MaxLevel take 9
    /// through 13.
    /// </summary>
    NotEnoughGems = 14,
    NameTaken = 9,
    NameInvalid,
    TooManyOfficers,
    PresidentMustDisband,
    MaxLevel,
    GuildNotFound = 15,
    /// <summary>
    /// GuildNotFound is 15 and this is 17, so no reason holds 16.
    /// </summary>
    AlreadyApplied = 17,
    NoApplicationPending,
    TooManyApplications,
    MottoTooLong,
    Blocked,
    NotEnoughFund,
    DonateLimit,
    NotEnoughContribution,
    ShopItemUnknown,
    BagFull,
    WarClosed,
    WarAlreadyRegistered,
    IconInvalid,
    AmountInvalid,
    /// <summary>A war prize the guild can't buy yet.</summary>
    GuildLevelTooLow,
    InGuildWar,
    /// <summary>A founding card is needed.</summary>
    NeedFoundingCard,
    /// <summary>The other side is on another faction.</summary>
    OtherFaction,
    WarNotJoinable,
    WarNoBoxes,
}
