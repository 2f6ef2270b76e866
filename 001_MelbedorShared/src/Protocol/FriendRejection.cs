namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a friend request changed nothing.
/// </summary>
public enum FriendRejection : byte
{
    /// <summary>
    /// None is zero and means the request went through. Reasons count up in declaration order.
    /// </summary>
    None = 0,
    /// <summary>No character with that name.</summary>
    NotFound,
    Self,
    /// <summary>Already friends.</summary>
    AlreadyFriends,
    AlreadyInvited,
    /// <summary>Nothing pending to accept or decline.</summary>
    NoRequest,
    /// <summary>My list is full.</summary>
    ListFull,
    /// <summary>Theirs is.</summary>
    TargetListFull,
    /// <summary>Too many invitations out.</summary>
    TooManyPending,
    NameInvalid,
    AlreadyBlocked,
    NotBlocked,
    BlockListFull,
    /// <summary>They blocked me.</summary>
    Blocked,
    /// <summary>
    /// OtherFaction is 14. Inserting a reason above it renumbers the values already on the wire.
    /// </summary>
    OtherFaction,
}
