namespace Melbedor.Shared.Protocol;

/// <summary>
/// Result of a code entry.
/// </summary>
public enum GiftcodeResult : byte
{
    /// <summary>
    /// Ok is zero. The failure reasons count up from 1 in declaration order.
    /// </summary>
    Ok = 0,
    NotFound,
    Expired,
    UsedUp,
    AlreadyRedeemed,
    BagFull,
    TooFast,
    Disabled,
    LevelTooLow,
}
