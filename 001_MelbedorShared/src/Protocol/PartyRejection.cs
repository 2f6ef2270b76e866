namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a party request changed nothing.
/// </summary>
public enum PartyRejection : byte
{
    /// <summary>
    /// Zero means the request went through. The members after it count up by one in declaration
    /// order.
    /// </summary>
    None = 0,

    /// <summary>No character with that name.</summary>
    TargetNotFound,

    /// <summary>The invited player already belongs to some party.</summary>
    AlreadyInParty,

    /// <summary>Not a member of any party.</summary>
    NotInParty,

    /// <summary>The party already holds the maximum number of members.</summary>
    PartyFull,

    /// <summary>The sender is neither leader nor assistant.</summary>
    NoPermission,
    NoInvitePending,
    CannotInviteSelf,
    TooManyAssistants,

    /// <summary>The player sits in no party.</summary>
    TargetHasNoParty,
    AlreadyApplied,
    NoApplicationPending,
    Blocked,

    /// <summary>Different faction.</summary>
    OtherFaction,
    /// <summary>
    /// CannotTeleport is 14. Inserting a reason above it renumbers the values clients already read.
    /// </summary>
    CannotTeleport,
}
