namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a party request asks the server to do.
/// </summary>
public enum PartyAction : byte
{
    Invite = 1,
    Accept,
    Decline,
    Leave,
    Kick,
    Promote,
    SetLeader,
    Apply,
    /// <summary>
    /// Pinned to 12 and 13. The application members below take 9 through 11.
    /// </summary>
    Together = 12,
    TeleportTo,
    AcceptApplication = 9,
    DeclineApplication,

    /// <summary>Withdraw my own pending application.</summary>
    WithdrawApplication,
}
