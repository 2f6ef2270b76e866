/*
 * Gives each server-to-client message type the byte that opens its packet. Values are set
 * explicitly in numbered groups with gaps between them. Because of that, declaration order does
 * not follow numeric order: Chat (40) is declared after the zone codes (60-62).
 */
namespace Melbedor.Shared.Protocol;

/// <summary>
/// Server->client message types. Written into byte 0 of every packet.
/// </summary>
public enum ServerOpcode : byte
{
    /// <summary>
    /// Zero is the byte default, so an unset or zeroed opcode reads as None.
    /// </summary>
    None = 0,
    HandshakeResult = 1,
    Pong = 2,
    JoinWorld = 3,

    /// <summary>
    /// Entity spawn, despawn and state messages start at 10, leaving 4 through 9 unassigned.
    /// </summary>
    EntitySpawn = 10,
    EntityDespawn = 11,
    EntityState = 12,

    /// <summary>Many entities' states in one packet instead of one each.</summary>
    EntityStateBatch = 13,
    /// <summary>
    /// Combat, skill and character stat messages occupy 20 through 29.
    /// </summary>
    AttackResult = 20,
    SkillResult = 21,
    StatChanged = 22,
    ExperienceChanged = 23,
    CharacterStats = 24,
    AttackRejected = 25,
    SkillList = 26,
    SkillRejected = 27,

    /// <summary>New status effects or removed ones, per affected entity.</summary>
    EffectChanged = 28,

    /// <summary>Several stats changed at once.</summary>
    StatChangedBatch = 29,
    /// <summary>
    /// Inventory messages use 50 through 52. The ranges 30-39, 42-49 and 53-59 are unassigned.
    /// </summary>
    InventorySnapshot = 50,
    EquipRejected = 51,
    ItemDetail = 52,
    ZoneList = 60,
    ZoneChanged = 61,
    TravelRejected = 62,
    /// <summary>
    /// Chat takes 40 and 41 even though it is declared here. The explicit values, not the
    /// declaration order, decide the byte written to the wire.
    /// </summary>
    Chat = 40,
    ChatRejected = 41,
    /// <summary>
    /// From 70 on, the codes run without gaps up to 155.
    /// </summary>
    PartyState = 70,
    PartyInvite = 71,
    PartyRejected = 72,
    GuildState = 73,
    GuildInvite = 74,
    GuildRejected = 75,
    GuildRoster = 76,
    LootPile = 77,
    LootPileGone = 78,
    PickupRejected = 79,
    ClassAdvanceRejected = 80,
    PlayerInfo = 81,
    GuildList = 82,
    GuildApplication = 83,
    GuildApplications = 84,
    PartyApplications = 85,
    FriendList = 86,
    FriendRequests = 87,
    FriendRejected = 88,
    GuildProfile = 89,
    Notice = 90,
    PlayerInfoMissing = 91,
    DuelInvite = 92,
    DuelStarted = 93,
    DuelEnded = 94,
    DuelRejected = 95,
    TradeInvite = 96,
    TradeState = 97,
    TradeClosed = 98,
    TradeRejected = 99,
    ShopContents = 100,
    ShopRejected = 101,
    BlacksmithQuote = 102,
    BlacksmithResult = 103,
    QuestState = 104,
    QuestRejected = 105,
    BlockList = 106,
    ItemUsed = 107,
    ItemUseRejected = 108,
    GuildLog = 109,
    GuildShop = 110,
    GuildWarState = 111,
    GuildWarScore = 112,
    EscortState = 113,
    Leaderboard = 114,
    GiftcodeResult = 115,
    BookSlots = 116,
    DungeonNotice = 117,
    ExchangeResult = 118,
    EnemyList = 119,
    MailList = 120,
    MailDetail = 121,
    MailResult = 122,
    MailBadge = 123,
    LiveEvents = 124,
    QuizState = 125,
    LootGained = 126,
    EventDetail = 127,
    EventResult = 128,
    EventRanking = 129,
    BuybackList = 130,
    ExpBoost = 131,
    DamageBoost = 132,
    TopUpGiftDetail = 133,
    StorageSnapshot = 134,
    ReviveResult = 135,
    SkillBar = 136,
    MountState = 137,
    EntityMount = 138,
    DailyGiftState = 139,

    /// <summary>Active buffs on one other entity.</summary>
    TargetEffects = 140,
    VipState = 141,
    SkillCast = 142,
    LootFilterState = 143,
    TopUpStreakDetail = 144,
    RenameResult = 145,
    PetState = 146,
    EntityPet = 147,
    /// <summary>
    /// Pet swings get their own opcode rather than reusing AttackResult, and PetStrikeKind says
    /// what the pet did.
    /// </summary>
    PetStrike = 148,
    ChaosState = 149,
    EffectDamage = 150,
    BagLockState = 151,
    ClassChangeResult = 152,
    ScriptureState = 153,
    TitleState = 154,
    EntityTitle = 155,

    /// <summary>
    /// Kick and Error sit at the top of the byte range, apart from the regular codes, with 156
    /// through 249 unassigned.
    /// </summary>
    Kick = 250,
    Error = 255,
}
