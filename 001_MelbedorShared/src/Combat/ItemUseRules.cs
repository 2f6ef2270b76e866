using System;
using System.Collections.Generic;

namespace Melbedor.Shared.Combat {

    /// <summary>
    /// One row of the goods data.
    /// </summary>
    public sealed class GoodsDefinition {
        /// <summary>Stable item key.</summary>
        public string Key { get; private set; }

        /// <summary>Wire id in 0..65535.</summary>
        public ushort Id { get; private set; }

        /// <summary>Name shown in the log and in tooltips.</summary>
        public string DisplayName { get; private set; }

        /// <summary>The category row this item belongs to.</summary>
        public GoodsCategory Category { get; private set; }

        /// <summary>Display grade.</summary>
        public ItemQuality Quality { get; private set; }

        /// <summary>Maximum units per stack.</summary>
        public int StackSize { get; private set; }

        /// <summary>Sell price.</summary>
        public int Price { get; private set; }

        /// <summary>Whether the item can be exchanged.</summary>
        public bool Exchangeable { get; private set; }

        /// <summary>Tooltip text.</summary>
        public string Description { get; private set; }

        /// <summary>Icon id of the item.</summary>
        public int IconId { get; internal set; }

        /// <summary>
        /// Set only when the item can be "used" from its inventory slot; null
        /// for plain items.
        /// </summary>
        public GoodsUse Use { get; internal set; }

        /// <summary>
        /// Set only on book items; null otherwise.
        /// </summary>
        public GoodsBook Book { get; internal set; }

        /// <summary>True for items of the quest category.</summary>
        public bool IsQuestItem { get { return Category != null && Category.Key == ItemUseRules.QuestCategory; } }

        /// <summary>True for event material items.</summary>
        public bool IsEventMaterial { get { return Category != null && Category.Key == ItemUseRules.EventMaterialCategory; } }

        /// <summary>True for an event box.</summary>
        public bool IsEventBox { get { return Use != null && Use.Kind == GoodsUseKind.EventBox; } }

        /// <summary>
        /// True when the item may be sold: quest items, books, event material,
        /// event boxes and items that expire are never sellable.
        /// </summary>
        public bool Sellable { get { return !IsQuestItem && Book == null && !IsEventMaterial && !IsEventBox && (Use == null || Use.ExpireDays == 0); } }

        /// <summary>
        /// Use, Book and IconId are not set here but through their internal setters afterwards.
        /// Until Use and Book are attached, Sellable and IsEventBox treat the item as a plain one.
        /// </summary>
        internal GoodsDefinition(string key, ushort id, string displayName, GoodsCategory category, ItemQuality quality, int stackSize, int price, bool exchangeable, string description) {
            Key = key; Id = id; DisplayName = displayName; Category = category; Quality = quality;
            StackSize = stackSize; Price = price; Exchangeable = exchangeable; Description = description;
        }

        /// <summary>
        /// Key is used rather than DisplayName, so log output stays stable when the shown name
        /// changes.
        /// </summary>
        public override string ToString() { return Key; }
    }

    /// <summary>
    /// One goods-use rule row.
    /// </summary>
    public sealed class GoodsUse {
        /// <summary>The item's effect kind.</summary>
        public GoodsUseKind Kind { get; private set; }

        /// <summary>Minimum character level.</summary>
        public int NeedLevel { get; private set; }

        /// <summary>HP added by the use.</summary>
        public int Hp { get; private set; }

        /// <summary>MP added by the use.</summary>
        public int Mp { get; private set; }

        /// <summary>
        /// Empty = no shared timer. Nonempty = items with the same value share
        /// one cooldown.
        /// </summary>
        public string CooldownGroup { get; private set; }

        /// <summary>Cooldown length in seconds.</summary>
        public double CooldownSeconds { get; private set; }

        /// <summary>Inclusive lower bound of the gems roll.</summary>
        public int GemsMin { get; private set; }

        /// <summary>Inclusive upper bound of the gems roll.</summary>
        public int GemsMax { get; private set; }

        /// <summary>Percent of one level of experience the use grants.</summary>
        public int ExpPercent { get; private set; }

        /// <summary>Level cap for an experience grant.</summary>
        public int ExpLevel { get; private set; }

        /// <summary>
        /// Days until the item expires, 0 when the item never expires.
        /// </summary>
        public int ExpireDays { get; internal set; }

        /// <summary>
        /// Minutes an experience boost adds. 0 for every other kind.
        /// </summary>
        public int ExpBoostMinutes { get; private set; }

        /// <summary>
        /// True for a boost that also raises damage for its duration.
        /// </summary>
        public bool BoostsDamage { get; private set; }

        /// <summary>True for a use that resets the character's skills.</summary>
        public bool ResetsSkills { get; private set; }

        /// <summary>Mount sprite index for a ride use, 0 for every other kind.</summary>
        public ushort MountSprite { get; private set; }

        /// <summary>Mount name shown after a ride use.</summary>
        public string MountName { get; private set; }

        /// <summary>Days granted by a ride use.</summary>
        public int MountDays { get; private set; }

        /// <summary>
        /// Mount fragments granted by a ride use; 0 for every other kind.
        /// </summary>
        public int MountFragments { get; private set; }

        /// <summary>True for the winged mount variants.</summary>
        public bool MountWings { get; private set; }

        /// <summary>
        /// Move-speed bonus while mounted.
        /// </summary>
        public double MountSpeed { get; private set; }

        /// <summary>Choice offers. When empty the item has no choice behaviour.</summary>
        public IReadOnlyList<GoodsChoice> Choices { get; private set; }

        /// <summary>
        /// True when the choice is picked by character level.
        /// </summary>
        public bool ByLevel { get; internal set; }

        /// <summary>Index of the offer with the highest MinLevel not above the given level; 0 when none matches.</summary>
        public int ChoiceForLevel(int level) {
            // 0 is the answer when no offer's MinLevel is at or below the level, and also when
            // Choices is empty.
            int old = 0;
            // Starting below every int lets the first matching offer win even when its MinLevel is
            // negative.
            int floor = int.MinValue;
            // The strict > keeps the earliest index among offers with equal MinLevel. With
            // MinLevels {1, 10, 10, 20}, level 15 gives 1, level 25 gives 3 and level 0 gives 0.
            for (int i = 0; i < Choices.Count; i++)
                if (Choices[i].MinLevel <= level && Choices[i].MinLevel > floor) { old = i; floor = Choices[i].MinLevel; }
            return old;
        }

        /// <summary>Loot rows of the item.</summary>
        public IReadOnlyList<GoodsLootRow> Loot { get; private set; }

        /// <summary>
        /// Pet use data, null for other kinds.
        /// </summary>
        public Melbedor.Shared.Pets.GoodsPetUse Pet { get; internal set; }

        /// <summary>Number of mount info lines.</summary>
        public int MountLines { get; internal set; }

        /// <summary>
        /// Title use data, null for other kinds.
        /// </summary>
        public Melbedor.Shared.Titles.GoodsTitleUse Title { get; internal set; }

        internal GoodsUse(GoodsUseKind kind, int needLevel, int hp, int mp, string cooldownGroup, double cooldownSeconds, int gemsMin, int gemsMax, int expPercent, int expLevel, IReadOnlyList<GoodsChoice> choices, IReadOnlyList<GoodsLootRow> loot = null, int expBoostMinutes = 0, bool boostsDamage = false, bool resetsSkills = false,
            ushort mountSprite = 0, string mountName = null, int mountDays = 0, int mountFragments = 0, bool mountWings = false, double mountSpeed = 0) {
            // MountName is never null, even for kinds other than ride.
            MountWings = mountWings; MountSpeed = mountSpeed; MountFragments = mountFragments; MountSprite = mountSprite; MountName = mountName ?? ""; MountDays = mountDays;
            ExpBoostMinutes = expBoostMinutes; BoostsDamage = boostsDamage; ResetsSkills = resetsSkills;
            // Null lists become shared empty arrays, so Choices.Count and Loot.Count can be read
            // on every use row without a null check.
            Choices = choices ?? NoChoices; Loot = loot ?? NoLoot; ExpPercent = expPercent; ExpLevel = expLevel;
            // A null group becomes "", so the rule that empty means no shared timer covers rows
            // built without a group.
            Kind = kind; NeedLevel = needLevel; Hp = hp; Mp = mp; CooldownGroup = cooldownGroup ?? ""; CooldownSeconds = cooldownSeconds; GemsMin = gemsMin; GemsMax = gemsMax;
        }

        /// <summary>
        /// A zero-length array has no elements to change, so one instance serves every row.
        /// </summary>
        static readonly GoodsChoice[] NoChoices = new GoodsChoice[0];
        static readonly GoodsLootRow[] NoLoot = new GoodsLootRow[0];
    }

    /// <summary>
    /// Points and set bonus of a book item.
    /// </summary>
    public sealed class GoodsBook {
        /// <summary>Points the book grants.</summary>
        public int Points { get; private set; }

        /// <summary>Bonus while the book is worn.</summary>
        public int SetBonus { get; private set; }

        internal GoodsBook(int points, int setBonus) { Points = points; SetBonus = setBonus; }
    }

    /// <summary>
    /// Shared rules for using items from the inventory.
    /// </summary>
    public static class ItemUseRules {
        /// <summary>
        /// A factor, so with 2 an experience gain of 100 becomes 200 while the boost runs.
        /// </summary>
        public const int ExpBoostMultiplier = 2;

        /// <summary>
        /// Applies only while a boost with BoostsDamage is active.
        /// </summary>
        public const int DamageBoostMultiplier = 2;

        /// <summary>
        /// Maximum number of uses in one request.
        /// </summary>
        public const int MaxUsesPerIntent = 99;

        /// <summary>Goods key of the speaker item.</summary>
        public const string SpeakerGoodsKey = "LoaNho";

        /// <summary>Goods category value marking quest items.</summary>
        public const string QuestCategory = "NhiemVu";

        /// <summary>Goods category value marking event material.</summary>
        public const string EventMaterialCategory = "SuKienNguyenLieu";

        public const int MaxChoices = 8;

        public const int MaxChoiceItems = 8;

        public const int MaxPresetHoles = 12;

        /// <summary>
        /// Kinds that ask for a quantity before the use command. Every other
        /// kind uses one unit directly.
        /// </summary>
        public static bool AsksQuantity(GoodsUseKind kind) {
            // A kind missing from this list always uses one unit per command, so a new bulk-usable
            // kind has to be added here.
            return kind == GoodsUseKind.Chest || kind == GoodsUseKind.Exp || kind == GoodsUseKind.Choice ||
                kind == GoodsUseKind.EventBox || kind == GoodsUseKind.LootBox || kind == GoodsUseKind.ExpBoost;
        }
    }
}
