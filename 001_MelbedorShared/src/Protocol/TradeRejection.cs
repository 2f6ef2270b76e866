namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a trade request changed nothing.
/// </summary>
public enum TradeRejection : byte
{
    /// <summary>
    /// Zero means accepted. The reasons count up from 1 in declaration order.
    /// </summary>
    None = 0,
    TargetNotFound,
    TargetIsSelf,
    TooFar,

    /// <summary>Already trading with someone else.</summary>
    Busy,

    /// <summary>Other side is trading with someone else.</summary>
    TargetBusy,
    NoInvite,
    Declined,
    TooManyItems,
    TooMuchGold,
    NotEnoughGold,

    /// <summary>Bound items can't leave the character.</summary>
    ItemBound,
    ItemMissing,
    Locked,
    NotLocked,
    BagFull,
    NotTrading,
    TooFrequent,
    Dead,
    Blocked,
    VipTooLow,
    TargetVipTooLow,

    /// <summary>Different faction.</summary>
    OtherFaction,

    /// <summary>
    /// BagLocked is 23. New reasons go after it so the older values stay put.
    /// </summary>
    BagLocked,
}
