namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why the last chaos request was refused.
/// </summary>
public enum ChaosRejection : byte
{
    /// <summary>Nothing was refused.</summary>
    None = 0,
    Accepted = None,

    /// <summary>No turns left today.</summary>
    NoTurns,

    /// <summary>Not enough gems.</summary>
    NoResources,

    /// <summary>Today's turn purchases are used up.</summary>
    BoughtOut,

    /// <summary>No reward left to invite friends with.</summary>
    NoReward,

    /// <summary>Only friends can be invited.</summary>
    NotAFriend,

    TooMany,

    /// <summary>A friend has already had enough invites today.</summary>
    AlreadyClaimed,

    /// <summary>A friend's level does not open the feature yet.</summary>
    Locked,

    /// <summary>The character's level does not open the feature yet.</summary>
    TooLow,

    Dead,
}
