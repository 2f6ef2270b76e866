using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Quests
{
    /// <summary>One thing the player receives on finishing a quest.</summary>
    public sealed class QuestRewardItem
    {
        public Melbedor.Shared.Protocol.ItemKind Kind { get; private set; }
        public string Key { get; private set; }
        public int Count { get; private set; }

        internal QuestRewardItem(Melbedor.Shared.Protocol.ItemKind kind, string key, int count)
        {
            Kind = kind;
            Key = key;
            Count = count;
        }
    }

    /// <summary>One creature a collect-quest can harvest its item from.</summary>
    public sealed class QuestDrop
    {
        public string MonsterKey { get; private set; }

        public double Odds { get; private set; }

        internal QuestDrop(string monsterKey, double odds)
        {
            MonsterKey = monsterKey;
            Odds = odds;
        }
    }

    /// <summary>One place of an explore-quest.</summary>
    public sealed class QuestSpot
    {
        public string MapKey { get; private set; }
        public double X { get; private set; }
        public double Y { get; private set; }

        internal QuestSpot(string mapKey, double x, double y)
        {
            MapKey = mapKey;
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// One quest: what it needs, what finishing it gives, which NPC offers it
    /// and which one takes it back.
    /// </summary>
    public sealed class QuestDefinition
    {
        public string Key { get; private set; }

        /// <summary>Display name.</summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// ushort, so ids range 0 to 65535.
        /// </summary>
        public ushort Id { get; private set; }

        /// <summary>Minimum level.</summary>
        public int NeedLevel { get; private set; }

        public QuestKind Kind { get; private set; }
        public QuestCategory Category { get; private set; }

        /// <summary>The NPC who offers it.</summary>
        public string GiverKey { get; private set; }

        /// <summary>The NPC who accepts it back.</summary>
        public string SubmitKey { get; private set; }

        /// <summary>
        /// Another quest that must be finished first. Null for a quest that
        /// stands on its own.
        /// </summary>
        public QuestDefinition Requires { get; internal set; }

        /// <summary>Kind-dependent target key.</summary>
        public string TargetKey { get; private set; }

        /// <summary>The monster to defeat, or empty for a quest that is not a kill.</summary>
        public string TargetMonsterKey
        {
            // TargetKey also holds other kinds' targets; this view exposes it only for kill quests
            // and is empty otherwise.
            get { return Kind == QuestKind.Kill ? TargetKey : ""; }
        }

        /// <summary>What the quest calls the target, shown in its description.</summary>
        public string TargetName { get; private set; }

        public int TargetCount { get; private set; }

        /// <summary>Collect-quest: creatures the item drops from. Empty otherwise.</summary>
        public IReadOnlyList<QuestDrop> Drops { get; private set; }

        /// <summary>Explore-quest: its places. Empty otherwise.</summary>
        public IReadOnlyList<QuestSpot> Spots { get; internal set; } = new List<QuestSpot>();

        public int SpotRespawnSeconds { get; internal set; }

        public int SpotImageId { get; internal set; }

        public double ExploreRadius { get; internal set; }

        /// <summary>Escort-quest: minutes the escort lasts. 0 = not an escort quest.</summary>
        public int EscortMinutes { get; private set; }

        /// <summary>Escort-quest: map of the escort.</summary>
        public string EscortMap { get; private set; }

        public double EscortX { get; private set; }

        public double EscortY { get; private set; }

        public double EscortRange { get; private set; }

        /// <summary>Escort-quest: NPC the escort starts from.</summary>
        public string EscortStartNpc { get; internal set; } = "";

        public string HintMap { get; private set; }
        public double HintX { get; private set; }
        public double HintY { get; private set; }

        /// <summary>
        /// A null or empty HintMap means no hint.
        /// </summary>
        public bool HasHint { get { return !string.IsNullOrEmpty(HintMap); } }

        /// <summary>Destination map of the quest teleport; empty = none.</summary>
        public string TeleportMap { get; internal set; } = "";

        public double TeleportX { get; internal set; }
        public double TeleportY { get; internal set; }

        public string Faction { get; internal set; } = "";

        public bool HasTeleport { get { return !string.IsNullOrEmpty(TeleportMap); } }

        public int RepeatPerDay { get; private set; }

        /// <summary>Whether the quest can be taken more than once at all.</summary>
        public bool Repeatable { get { return RepeatPerDay > 0; } }

        /// <summary>
        /// A repeatable, non-event quest is outgrown once the player is more
        /// than 10 levels past its minimum.
        /// </summary>
        public bool OutgrownAt(int level)
        {
            // Example: NeedLevel 20 is outgrown at level 31 (31 - 20 = 11 > 10) but not at 30.
            // Event quests and one-off quests are never outgrown.
            return Repeatable && Category != QuestCategory.Event
                && level - NeedLevel > 10;
        }

        /// <summary>First day the quest is offered, 0 = any day.</summary>
        public int WindowFrom { get; private set; }

        /// <summary>Last day the quest is offered, 0 = any day.</summary>
        public int WindowTo { get; private set; }

        /// <summary>
        /// Both bounds are inclusive, and 0 leaves that side open. Example: from 5 to 9 is open on
        /// days 5 through 9. With both bounds set and From above To, the quest is never open.
        /// </summary>
        public bool OpenOn(int today)
        {
            if (WindowFrom != 0 && today < WindowFrom) { return false; }
            if (WindowTo != 0 && today > WindowTo) { return false; }
            return true;
        }

        /// <summary>Experience granted on completion.</summary>
        public int RewardExp { get; private set; }
        public long RewardGold { get; private set; }

        public IReadOnlyList<QuestRewardItem> RewardItems { get; private set; }
        public IReadOnlyList<QuestRewardItem> ChooseItems { get; private set; }

        public string OfferText { get; private set; }
        public string ProgressText { get; private set; }
        public string DoneText { get; private set; }

        public override string ToString() { return Key; }

        /// <summary>
        /// Replaces the empty lists set by the constructor; the lists are stored as given.
        /// </summary>
        internal void SetExtras(
            QuestKind kind,
            QuestCategory category,
            int repeatPerDay,
            int windowFrom,
            int windowTo,
            List<QuestDrop> drops,
            List<QuestRewardItem> rewards,
            List<QuestRewardItem> choose)
        {
            Kind = kind;
            Category = category;
            RepeatPerDay = repeatPerDay;
            WindowFrom = windowFrom;
            WindowTo = windowTo;
            Drops = drops;
            RewardItems = rewards;
            ChooseItems = choose;
        }

        internal void SetEscort(
            int minutes,
            string map,
            double x,
            double y,
            double range)
        {
            EscortMinutes = minutes;
            EscortMap = map;
            EscortX = x;
            EscortY = y;
            EscortRange = range;
            // The escort position becomes the hint only when no hint is set yet. A SetHint made
            // before this call is kept, and one made after overwrites it.
            if (!HasHint) { SetHint(map, x, y); }
        }

        /// <summary>Where to take it.</summary>
        internal void SetHint(string map, double x, double y)
        {
            HintMap = map;
            HintX = x;
            HintY = y;
        }

        /// <summary>
        /// HintMap is left null, so HasHint reads false until SetHint or SetEscort runs.
        /// </summary>
        internal QuestDefinition(
            string key,
            ushort id,
            string displayName,
            int needLevel,
            string giverKey,
            string submitKey,
            string targetMonsterKey,
            string targetName,
            int targetCount,
            int rewardExp,
            long rewardGold,
            string offerText,
            string progressText,
            string doneText)
        {
            Key = key;
            Id = id;
            DisplayName = displayName;
            NeedLevel = needLevel;
            GiverKey = giverKey;
            SubmitKey = submitKey;
            // The target key parameter is stored as TargetKey for any quest kind; null becomes
            // empty.
            TargetKey = targetMonsterKey ?? "";
            TargetName = targetName ?? "";
            TargetCount = targetCount;
            RewardExp = rewardExp;
            RewardGold = rewardGold;
            OfferText = offerText;
            ProgressText = progressText;
            DoneText = doneText;
            Drops = new List<QuestDrop>();
            RewardItems = new List<QuestRewardItem>();
            ChooseItems = new List<QuestRewardItem>();
            EscortMap = "";
        }
    }
}
