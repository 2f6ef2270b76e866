namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a duel request was refused. The packet's Subject names the player concerned.
/// </summary>
public enum DuelRejection : byte
{
    None = 0,
    TargetNotFound,
    Self,
    TooFar,

    /// <summary>The requester is already in a duel.</summary>
    AlreadySelfActive,

    /// <summary>The target is already in a duel.</summary>
    AlreadyTargetActive,

    /// <summary>The invitation has expired.</summary>
    Expired,

    DeadSelf,

    /// <summary>The target declined.</summary>
    Declined,

    NotInDuel,

    /// <summary>Invites sent too fast.</summary>
    Cooldown,

    InCombat,

    /// <summary>The target is of the other faction.</summary>
    SameFaction,

    /// <summary>The target has not invited the requester.</summary>
    NotAccepted,
}
