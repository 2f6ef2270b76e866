namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a blacksmith job was refused.
/// </summary>
public enum BlacksmithRejection : byte
{
    /// <summary>The job was done.</summary>
    Ok = 0,

    /// <summary>The slot holds no equipment.</summary>
    NoItem,

    /// <summary>The named stone is not in the bag.</summary>
    NoGem,

    /// <summary>The stone does not fit that hole.</summary>
    BadGem,

    NotEnoughGold,

    /// <summary>Every hole is already drilled.</summary>
    NoGemSlotFree,

    /// <summary>That hole is not drilled.</summary>
    NoSocket,

    /// <summary>That hole already holds a gem.</summary>
    SocketOccupied,

    /// <summary>That hole holds nothing to remove.</summary>
    SocketEmpty,

    /// <summary>Nothing to repair.</summary>
    NotBroken,

    /// <summary>A flash gem cannot be removed.</summary>
    Stubborn,

    TooFar,
    Dead,

    /// <summary>Only a legendary item one tier below the top can be forged.</summary>
    NoTopTier,

    NotEnoughShards,

    /// <summary>Only legendary items or legendary chests can be dismantled.</summary>
    NotSalvageable,

    BagFull,
    BagLocked,
}
