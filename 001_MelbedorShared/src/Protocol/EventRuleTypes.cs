namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why an event-action request failed.
/// </summary>
public enum EventRejection : byte
{
    /// <summary>
    /// Zero means the action went ahead. The other reasons count up from 1 in declaration order, so
    /// a new reason belongs at the end.
    /// </summary>
    None = 0,
    NotRunning,
    NotNearNpc,
    NotEnoughMaterials,
    NotEnoughGems,
    BagFull,
    BadAmount,
    Dead,
    NotSold,
    Busy,
}

/// <summary>
/// One item an event reward grants.
/// </summary>
public struct EventRewardItem
{
    /// <summary>
    /// Kind picks the catalog that ItemId is looked up in. Armor is zero, so an unset kind reads as
    /// armor.
    /// </summary>
    public ItemKind Kind;
    public ushort ItemId;
    /// <summary>
    /// Count is a ushort, so one reward line carries at most 65535. MaxBuyPerIntent's 9999 fits
    /// inside that.
    /// </summary>
    public ushort Count;
}

/// <summary>
/// Size limits for event payloads.
/// </summary>
public static class EventRules
{
    /// <summary>Most crafts in one request.</summary>
    public const int MaxCraftPerIntent = 999;

    /// <summary>Most items an event shop sells in one request.</summary>
    public const int MaxBuyPerIntent = 9999;

    /// <summary>Entries per rank page.</summary>
    public const int RankPageSize = 10;

    /// <summary>How many top entries a ranking keeps.</summary>
    public const int RankTop = 50;

    /// <summary>Longest notice text a collect event carries.</summary>
    public const int MaxNoticeChars = 160;

    /// <summary>Most separate events one world can run.</summary>
    public const int MaxNpcs = 4;

    /// <summary>Most items one craft recipe's cost lists carries.</summary>
    public const int MaxCost = 5;

    /// <summary>Most lines one event shop keeper can stock.</summary>
    public const int MaxShop = 5;

    /// <summary>Most tiers one rank event defines.</summary>
    public const int MaxTiers = 5;

    /// <summary>Most items one rank tier grants.</summary>
    public const int MaxTierItems = 6;

    /// <summary>Most entries one loot-gained packet carries.</summary>
    public const int MaxLootGained = 8;
}
