namespace Melbedor.Shared.Protocol;

/// <summary>
/// Client->server message types. Written into byte 0 of every packet the client sends.
/// </summary>
public enum ClientOpcode : byte
{
    /// <summary>
    /// Each value is the wire code in byte 0, not a position in the list. Every code must stay
    /// unique within 0 to 255.
    /// </summary>
    None = 0,
    Handshake = 1,
    Ping = 2,
    Leave = 3,

    MoveInput = 10,
    AttackIntent = 11,
    UseSkillIntent = 12,
    LearnSkillIntent = 13,
    SkillBarIntent = 14,
    WatchEffectsIntent = 15,

    ChatMessage = 20,
    RequestZoneList = 21,
    ChangeZone = 22,
    WorldTravelIntent = 23,
    ReviveIntent = 24,

    EquipItem = 30,
    UnequipItem = 31,
    UseItem = 32,
    DropItem = 33,
    SwapBagIntent = 34,
    SplitBagIntent = 35,
    SortBag = 36,
    BuyBagSlot = 37,
    RequestItemDetail = 38,
    StorageIntent = 39,
    BagLock = 40,

    PartyIntent = 50,
    GuildIntent = 51,
    FriendIntent = 52,
    DuelIntent = 53,
    TradeIntent = 54,
    RequestPlayerInfo = 55,
    ClassAdvanceIntent = 56,
    ClassChangeIntent = 57,
    RenameIntent = 58,
    TitleIntent = 59,

    ShopIntent = 60,
    Blacksmith = 61,
    BookEquip = 62,
    QuestIntent = 63,
    QuizIntent = 64,
    DungeonIntent = 65,
    ScriptureIntent = 66,
    MountIntent = 67,
    PetIntent = 68,
    ChaosIntent = 69,

    /// <summary>Pick up a loot pile.</summary>
    Pickup = 72,

    Mail = 80,
    GiftcodeIntent = 81,
    DailyGiftIntent = 82,
    EventIntent = 83,
    EventRankingIntent = 84,

    /// <summary>One page of a leaderboard. The server answers with ServerOpcode.Leaderboard (114).</summary>
    Leaderboard = 85,
    ExchangeIntent = 86,

    /// <summary>Save the loot filter the auto-pickup uses.</summary>
    ApplyPickupFilter = 102,
}
