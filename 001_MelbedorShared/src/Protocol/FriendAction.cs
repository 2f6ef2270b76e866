namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a friend request asks for.
/// </summary>
public enum FriendAction : byte
{
    /// <summary>
    /// None is zero. RemoveEnemy at 12 is the last value, so new actions go after it.
    /// </summary>
    None = 0,
    /// <summary>Fill the friends list.</summary>
    RequestList,
    RequestPending,
    Invite,
    Accept,
    Decline,
    /// <summary>Take back mine.</summary>
    Withdraw,
    /// <summary>Either side - drop the friendship.</summary>
    Remove,
    Block,
    Unblock,
    RequestBlocked,
    RequestEnemies,
    RemoveEnemy,
}
