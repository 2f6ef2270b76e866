namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a shop request did nothing.
/// </summary>
public enum ShopRejection : byte
{
    /// <summary>
    /// None is zero. BagLocked at 14 is the last value, so new reasons go after it.
    /// </summary>
    None = 0,
    NotNearNpc,
    NotSold,
    NotEnoughGold,
    BagFull,
    NoItem,
    BadQuantity,
    Dead,
    NotEnoughGems,

    QuestItem,

    /// <summary>Already taken back.</summary>
    BuybackGone,

    NotEnoughMaterial,
    DailyLimit,

    BagLocked,
}
