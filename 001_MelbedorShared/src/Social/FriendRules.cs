namespace Melbedor.Shared.Social;

/// <summary>
/// Shared bounds for the account friend network.
/// </summary>
public static class FriendRules
{
    /// <summary>fifty accepted friends</summary>
    public const int MaxFriends = 50;

    /// <summary>fifty refused names</summary>
    public const int MaxBlocked = 50;

    /// <summary>fifty named enemies</summary>
    public const int MaxEnemies = 50;

    /// <summary>Twenty pending outgoing invitations.</summary>
    public const int MaxPendingSent = 20;

    /// <summary>
    /// A name shorter than 2 or longer than 24 falls outside these bounds.
    /// </summary>
    public const int MinNameLength = 2;

    public const int MaxNameLength = 24;
}
