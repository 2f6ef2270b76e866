namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a guild request asks the server to do.
/// </summary>
public enum GuildAction : byte
{
    /// <summary>
    /// Starts at 1, so a zero byte names no action.
    /// </summary>
    Create = 1,
    Invite,
    Accept,
    Decline,
    Leave,
    Kick,
    Promote,
    Demote,
    Disband,
    Upgrade,
    RequestRoster,
    RequestList,
    Apply,
    AcceptApplication,
    DeclineApplication,
    RequestApplications,
    WithdrawApplication,
    SetMotto,
    RequestProfile,
    Donate,
    RequestLog,
    RequestShop,
    /// <summary>
    /// BuyShop is 23. WarRegister below is pinned at 25, so no action has the value 24.
    /// </summary>
    BuyShop,
    /// <summary>Enter the guild-war signup queue.</summary>
    WarRegister = 25,
    /// <summary>Ask for history and the join button state.</summary>
    RequestWar,
    /// <summary>Join the running war.</summary>
    WarEnter,
    /// <summary>Leave the running war.</summary>
    WarLeave,
    /// <summary>Hand over the treasure box.</summary>
    WarGiveBox,
}
