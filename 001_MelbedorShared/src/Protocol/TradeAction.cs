namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a trade request asks for.
/// </summary>
public enum TradeAction : byte
{
    /// <summary>
    /// None is zero. The actions count up from 1 in declaration order.
    /// </summary>
    None = 0,
    Invite,
    Accept,
    Decline,
    Cancel,
    SetOffer,
    Lock,
    Unlock,
    Confirm,
}
