/*
 * Loads combat, regeneration and experience tuning from the "formula" object of a parsed JSON
 * config into a StatFormula, and loads per-key attribute weights into a StatProfile. Both types
 * have private constructors, so their Read methods are the only way to build them, and nothing
 * outside the class can change a value once Read returns. Each scalar is read through ConfigReader
 * with explicit bounds, and the file name and table/key are passed along so any error can point at
 * its source. Level-keyed tables are kept as lists of (threshold, value) pairs that Read forces to
 * be strictly ascending. The lookup methods scan those lists and pick the last threshold not above
 * the queried level, falling back to a default that differs per table.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Every constant is settable only inside the class; Read fills all scalars in one object
    /// initializer, then appends the optional level tables, then runs one cross-field check before
    /// returning the instance.
    /// </summary>
    public sealed class StatFormula
    {
        /// <summary>
        /// Read as a whole number in 1..1000 and narrowed from long to int; the bounds fit in int,
        /// so the cast cannot truncate.
        /// </summary>
        public int LevelCap { get; private set; }

        /// <summary>
        /// The offset is bounded 0..100000 and the divisor 1..1000000, so the divisor's lower bound
        /// keeps it at 1 or above.
        /// </summary>
        public double AttributeCurveOffset { get; private set; }
        public double AttributeCurveDivisor { get; private set; }

        /// <summary>
        /// All four base and per-level values share the bounds 0..1000.
        /// </summary>
        public double HpPerStaminaBase { get; private set; }
        public double HpPerStaminaPerLevel { get; private set; }
        public double MpPerIntellectBase { get; private set; }
        public double MpPerIntellectPerLevel { get; private set; }

        /// <summary>
        /// Both are bounded away from zero: the time to 0.1..60 and the range to 0.1..1000.
        /// </summary>
        public double UnarmedImmobilityTime { get; private set; }
        public double UnarmedAttackRange { get; private set; }

        /// <summary>
        /// Each value here named Divisor is read with a lower bound of 0.01 or 1.0 rather than 0;
        /// CriticalMultiplier is at least 1.0, and LevelDifferenceCap is an integer in 0..1000.
        /// </summary>
        public double AttackAttributeDivisor { get; private set; }
        public double MagicAttackPerIntellectDivisor { get; private set; }
        public double DefenseLevelFactor { get; private set; }
        public double DefenseConstant { get; private set; }
        public double MagicResistFactor { get; private set; }
        public int LevelDifferenceCap { get; private set; }
        public double PhysicalLevelBonusPercent { get; private set; }
        public double MagicLevelBonusPercent { get; private set; }
        public double CriticalMultiplier { get; private set; }
        public double CriticalLuckyBonus { get; private set; }
        public double CriticalLuckyDivisor { get; private set; }
        public double CriticalLevelDivisor { get; private set; }
        public double DuckLevelDivisor { get; private set; }

        /// <summary>
        /// HitMinPercent and HitMaxPercent are each bounded 0..100, and Read also rejects a minimum
        /// greater than the maximum; equal values are accepted.
        /// </summary>
        public double HitBasePercent { get; private set; }
        public double HitLuckyPercent { get; private set; }
        public double HitLuckyConstant { get; private set; }
        public double HitLevelFactor { get; private set; }
        public double HitLevelOffset { get; private set; }
        public double HitLevelPenaltyPercent { get; private set; }
        public double HitMinPercent { get; private set; }
        public double HitMaxPercent { get; private set; }

        /// <summary>
        /// In this group and the critical group below, weights, bonuses and offsets are bounded
        /// 0..1000, while the penalty and max percents are bounded 0..100.
        /// </summary>
        public double DuckLevelWeight { get; private set; }
        public double DuckLevelBonus { get; private set; }
        public double DuckLevelOffset { get; private set; }
        public double DuckLevelPenaltyPercent { get; private set; }
        public double DuckMaxPercent { get; private set; }

        public double CriticalLevelWeight { get; private set; }
        public double CriticalLevelBonus { get; private set; }
        public double CriticalLevelOffset { get; private set; }
        public double CriticalLevelPenaltyPercent { get; private set; }
        public double CriticalMaxPercent { get; private set; }

        /// <summary>
        /// MagicCriticalLevelDiffPenalty is bounded 0..1000, unlike the percent-named penalties
        /// elsewhere, which stop at 100.
        /// </summary>
        public double MagicCriticalLevelDivisor { get; private set; }
        public double MagicCriticalLevelWeight { get; private set; }
        public double MagicCriticalLevelBonus { get; private set; }
        public double MagicCriticalLevelOffset { get; private set; }
        public double MagicCriticalLevelDiffPenalty { get; private set; }
        public double MagicCriticalMaxPercent { get; private set; }

        /// <summary>
        /// MagicHitResistDivisor allows up to 10000, where the other divisors in this class stop at
        /// 1000 or 1000000.
        /// </summary>
        public double MagicSkillCastDivisor { get; private set; }
        public double MagicHitBasePercent { get; private set; }
        public double MagicHitResistPercent { get; private set; }
        public double MagicHitResistDivisor { get; private set; }

        /// <summary>
        /// The interval is 0.1..3600 seconds, the in-combat HP and MP factors are fractions in
        /// 0..1, and RegenMinimum is an integer in 0..1000000.
        /// </summary>
        public double RegenIntervalSeconds { get; private set; }
        public double RegenPercentOfMax { get; private set; }
        public int RegenMinimum { get; private set; }
        public double RegenInCombatHpFactor { get; private set; }
        public double RegenInCombatMpFactor { get; private set; }
        public double InCombatSeconds { get; private set; }

        /// <summary>
        /// ExperienceAtLevelOne is at least 1 and ExperienceGrowthFactor lies in 1..10; the two
        /// monster base values share the bounds 0..1000000.
        /// </summary>
        public double ExperienceAtLevelOne { get; private set; }
        public double ExperienceGrowthFactor { get; private set; }
        public double ExperienceLevelTerm { get; private set; }
        public double MonsterExperienceBase { get; private set; }
        public double MonsterExperiencePerLevel { get; private set; }
        /// <summary>
        /// The 1.0 initializer runs before Read's object initializer, which always assigns this
        /// property and writes 1.0 itself when the member is absent. A missing member keeps meaning
        /// 1.0 only while both places agree.
        /// </summary>
        public double MonsterExperienceScale { get; private set; } = 1.0;
        /// <summary>
        /// Both penalty percents are bounded 0..100, and both level caps are integers in 0..1000.
        /// </summary>
        public double ExperienceMonsterAbovePenaltyPercent { get; private set; }
        public int ExperienceMonsterAboveLevelCap { get; private set; }
        public double ExperienceMonsterBelowPenaltyPercent { get; private set; }
        public int ExperienceMonsterBelowLevelCap { get; private set; }
        public int ExperienceMinimum { get; private set; }
        /// <summary>
        /// Bounded 0..1000, so values above 100 percent are valid config.
        /// </summary>
        public double ForeignTerritoryExperiencePercent { get; private set; }

        // `null` nếu luật không có mục; giá trị hiệu lực là `MonsterExperienceScale`.
        private double? _questLowLevelExperienceScale;
        /// <summary>
        /// Null, not zero, marks absence, so an explicit 0 is kept. For example, with the member
        /// absent and monsterExperienceScale 2.5 this returns 2.5; with
        /// questLowLevelExperienceScale set to 0 it returns 0.
        /// </summary>
        public double QuestLowLevelExperienceScale
            => _questLowLevelExperienceScale ?? MonsterExperienceScale;

        /// <summary>
        /// Each list holds (threshold, value) pairs that only Read appends, and always in strictly
        /// ascending key order; readonly fixes the list reference, not its contents. The lookup
        /// methods depend on that order to return the highest threshold reached.
        /// </summary>
        private readonly List<KeyValuePair<int, double>> _experienceMultipliers
            = new List<KeyValuePair<int, double>>();
        private readonly List<KeyValuePair<int, double>> _monsterExperienceLevelScales
            = new List<KeyValuePair<int, double>>();
        private readonly List<KeyValuePair<int, double>> _questLevelShares
            = new List<KeyValuePair<int, double>>();
        private readonly List<KeyValuePair<int, double>> _dailyQuestShares
            = new List<KeyValuePair<int, double>>();
        private readonly List<KeyValuePair<int, double>> _experienceRequiredMultipliers
            = new List<KeyValuePair<int, double>>();
        private readonly List<KeyValuePair<int, double>> _partySharePercents
            = new List<KeyValuePair<int, double>>();

        /// <summary>
        /// Private, so every instance comes from Read with all bounds already applied.
        /// </summary>
        private StatFormula()
        {
        }

        /// <summary>
        /// Scans every entry and keeps the value of the last one whose key is at or below level;
        /// because keys ascend, that is the highest threshold reached. With (1, 1.0), (30, 1.5),
        /// (60, 2.0): level 45 gives 1.5 and level 60 gives 2.0. An empty table, or a level below
        /// the first key, gives 1.0. The cost is linear in the table size on each call.
        /// </summary>
        public double ExperienceMultiplier(int level)
        {
            double multiplier = 1.0;
            for (int i = 0; i < _experienceMultipliers.Count; i++)
                if (_experienceMultipliers[i].Key <= level) multiplier = _experienceMultipliers[i].Value;
            return multiplier;
        }

        /// <summary>
        /// Same step lookup over the monster table; when no threshold is reached, or the table is
        /// empty, the result is 1.0.
        /// </summary>
        public double MonsterExperienceLevelScale(int level)
        {
            double scale = 1.0;
            for (int i = 0; i < _monsterExperienceLevelScales.Count; i++)
                if (_monsterExperienceLevelScales[i].Key <= level) scale = _monsterExperienceLevelScales[i].Value;
            return scale;
        }

        /// <summary>
        /// True only when questLevelSharePercentByLevel supplied at least one entry; an absent
        /// member and an empty array both give false.
        /// </summary>
        public bool QuestRewardsByLevelShare => _questLevelShares.Count > 0;
        /// <summary>
        /// Returns the first threshold, or int.MaxValue when the table is empty, so a test of level
        /// against it fails for every level below int.MaxValue.
        /// </summary>
        public int QuestLevelShareFromLevel => _questLevelShares.Count > 0
            ? _questLevelShares[0].Key : int.MaxValue;

        /// <summary>
        /// Step lookup with default 0.0, so a level below the first threshold, or an empty table,
        /// gets a zero share.
        /// </summary>
        public double QuestLevelSharePercent(int level)
        {
            double pct = 0.0;
            for (int i = 0; i < _questLevelShares.Count; i++)
                if (_questLevelShares[i].Key <= level) pct = _questLevelShares[i].Value;
            return pct;
        }

        /// <summary>
        /// Assigned only while Read handles questLevelSharePercentByLevel, even when that array is
        /// empty; without that member it stays 0.0.
        /// </summary>
        public double DailyQuestLevelSharePercent { get; private set; }

        /// <summary>
        /// Starts from DailyQuestLevelSharePercent and lets the last threshold at or below level
        /// override it. With a base of 10 and entries (20, 15), (50, 25): level 5 gives 10, level
        /// 30 gives 15 and level 70 gives 25.
        /// </summary>
        public double DailyQuestSharePercent(int level)
        {
            double pct = DailyQuestLevelSharePercent;
            for (int i = 0; i < _dailyQuestShares.Count; i++)
                if (_dailyQuestShares[i].Key <= level) pct = _dailyQuestShares[i].Value;
            return pct;
        }

        /// <summary>
        /// Same step lookup with default 1.0, over a table kept apart from ExperienceMultiplier's.
        /// </summary>
        public double ExperienceRequiredMultiplier(int level)
        {
            double multiplier = 1.0;
            for (int i = 0; i < _experienceRequiredMultipliers.Count; i++)
                if (_experienceRequiredMultipliers[i].Key <= level) multiplier = _experienceRequiredMultipliers[i].Value;
            return multiplier;
        }

        /// <summary>
        /// Plain scalars read with the other fields: the bonus per member is bounded 0..100 and the
        /// surcharge 0..10.
        /// </summary>
        public double ExperiencePartyBonusPercentPerMember { get; private set; }
        public double ExperiencePartyDivisorSurcharge { get; private set; }

        /// <summary>
        /// The default is -1.0, not 0. Since Read requires keys of at least 2, a partySize of 1 or
        /// less, or an empty table, always yields -1.0, which callers can tell apart from a
        /// configured 0 percent. With (2, 60), (4, 40): size 3 gives 60 and size 5 gives 40.
        /// </summary>
        public double ExperiencePartySharePercent(int partySize)
        {
            double percent = -1.0;
            for (int i = 0; i < _partySharePercents.Count; i++)
                if (_partySharePercents[i].Key <= partySize) percent = _partySharePercents[i].Value;
            return percent;
        }

        /// <summary>
        /// The interval is 0..600 seconds, the respawn time 0..3600 seconds, and MinimumDamage an
        /// integer in 0..1000000.
        /// </summary>
        public double MinAttackIntervalSeconds { get; private set; }
        public int MinimumDamage { get; private set; }
        public double RespawnSeconds { get; private set; }

        /// <summary>
        /// Runs in a fixed order: it validates the "formula" member, reads all scalars, fills the
        /// optional tables, then checks the hit range. Any exception along the way means no formula
        /// is returned, and every error message carries fileName.
        /// </summary>
        internal static StatFormula Read(string fileName, JsonValue root)
        {
            // An absent member is reported at the root's line; a member that exists but is not an
            // object is reported at its own line.
            JsonValue node = root.Member("formula");
            if (node == null)
                throw new ConfigException(fileName, "thiếu mục \"formula\"", root.Line);
            if (node.Kind != JsonKind.Object)
                throw new ConfigException(fileName, "\"formula\" phải là một object", node.Line);

            // The two lambdas fix the file, the node and the "formula" table/key context, so each
            // read names only its field and bounds; whole returns long, so each use casts to int.
            Func<string, double, double, double> num =
                (field, min, max) => ConfigReader.ReadNumber(fileName, node, field, "formula", "formula", min, max);
            Func<string, long, long, long> whole =
                (field, min, max) => ConfigReader.ReadInt(fileName, node, field, "formula", "formula", min, max);

            // The object initializer evaluates in the listed order, so the first read that throws
            // stops the whole load. Optional members are checked with node.Member before they are
            // read, and the private nullable field can be set here because the code is inside the
            // class.
            var formula = new StatFormula
            {
                LevelCap = (int)whole("levelCap", 1, 1000),
                AttributeCurveOffset = num("attributeCurveOffset", 0.0, 100000.0),
                AttributeCurveDivisor = num("attributeCurveDivisor", 1.0, 1000000.0),
                HpPerStaminaBase = num("hpPerStaminaBase", 0.0, 1000.0),
                HpPerStaminaPerLevel = num("hpPerStaminaPerLevel", 0.0, 1000.0),
                MpPerIntellectBase = num("mpPerIntellectBase", 0.0, 1000.0),
                MpPerIntellectPerLevel = num("mpPerIntellectPerLevel", 0.0, 1000.0),
                UnarmedImmobilityTime = num("unarmedImmobilityTime", 0.1, 60.0),
                UnarmedAttackRange = num("unarmedAttackRange", 0.1, 1000.0),
                AttackAttributeDivisor = num("attackAttributeDivisor", 0.01, 1000.0),
                MagicAttackPerIntellectDivisor = num("magicAttackPerIntellectDivisor", 0.01, 1000.0),
                DefenseLevelFactor = num("defenseLevelFactor", 0.0, 100000.0),
                DefenseConstant = num("defenseConstant", 1.0, 1000000.0),
                MagicResistFactor = num("magicResistFactor", 0.0, 10000.0),
                LevelDifferenceCap = (int)whole("levelDifferenceCap", 0, 1000),
                PhysicalLevelBonusPercent = num("physicalLevelBonusPercent", 0.0, 100.0),
                MagicLevelBonusPercent = num("magicLevelBonusPercent", 0.0, 100.0),
                CriticalMultiplier = num("criticalMultiplier", 1.0, 100.0),
                CriticalLuckyBonus = num("criticalLuckyBonus", 0.0, 100.0),
                CriticalLuckyDivisor = num("criticalLuckyDivisor", 1.0, 1000000.0),
                CriticalLevelDivisor = num("criticalLevelDivisor", 0.01, 1000.0),
                DuckLevelDivisor = num("duckLevelDivisor", 0.01, 1000.0),
                HitBasePercent = num("hitBasePercent", 0.0, 100.0),
                HitLuckyPercent = num("hitLuckyPercent", 0.0, 100.0),
                HitLuckyConstant = num("hitLuckyConstant", 0.01, 1000000.0),
                HitLevelFactor = num("hitLevelFactor", 0.0, 1000000.0),
                HitLevelOffset = num("hitLevelOffset", 0.0, 1000.0),
                HitLevelPenaltyPercent = num("hitLevelPenaltyPercent", 0.0, 100.0),
                HitMinPercent = num("hitMinPercent", 0.0, 100.0),
                HitMaxPercent = num("hitMaxPercent", 0.0, 100.0),
                DuckLevelWeight = num("duckLevelWeight", 0.0, 1000.0),
                DuckLevelBonus = num("duckLevelBonus", 0.0, 1000.0),
                DuckLevelOffset = num("duckLevelOffset", 0.0, 1000.0),
                DuckLevelPenaltyPercent = num("duckLevelPenaltyPercent", 0.0, 100.0),
                DuckMaxPercent = num("duckMaxPercent", 0.0, 100.0),
                CriticalLevelWeight = num("criticalLevelWeight", 0.0, 1000.0),
                CriticalLevelBonus = num("criticalLevelBonus", 0.0, 1000.0),
                CriticalLevelOffset = num("criticalLevelOffset", 0.0, 1000.0),
                CriticalLevelPenaltyPercent = num("criticalLevelPenaltyPercent", 0.0, 100.0),
                CriticalMaxPercent = num("criticalMaxPercent", 0.0, 100.0),
                MagicCriticalLevelDivisor = num("magicCriticalLevelDivisor", 0.01, 1000.0),
                MagicCriticalLevelWeight = num("magicCriticalLevelWeight", 0.0, 1000.0),
                MagicCriticalLevelBonus = num("magicCriticalLevelBonus", 0.0, 1000.0),
                MagicCriticalLevelOffset = num("magicCriticalLevelOffset", 0.0, 1000.0),
                MagicCriticalLevelDiffPenalty = num("magicCriticalLevelDiffPenalty", 0.0, 1000.0),
                MagicCriticalMaxPercent = num("magicCriticalMaxPercent", 0.0, 100.0),
                MagicSkillCastDivisor = num("magicSkillCastDivisor", 0.01, 1000.0),
                MagicHitBasePercent = num("magicHitBasePercent", 0.0, 100.0),
                MagicHitResistPercent = num("magicHitResistPercent", 0.0, 100.0),
                MagicHitResistDivisor = num("magicHitResistDivisor", 0.01, 10000.0),
                RegenIntervalSeconds = num("regenIntervalSeconds", 0.1, 3600.0),
                RegenPercentOfMax = num("regenPercentOfMax", 0.0, 100.0),
                RegenMinimum = (int)whole("regenMinimum", 0, 1000000),
                RegenInCombatHpFactor = num("regenInCombatHpFactor", 0.0, 1.0),
                RegenInCombatMpFactor = num("regenInCombatMpFactor", 0.0, 1.0),
                InCombatSeconds = num("inCombatSeconds", 0.0, 3600.0),
                ExperienceAtLevelOne = num("experienceAtLevelOne", 1.0, 1000000.0),
                ExperienceGrowthFactor = num("experienceGrowthFactor", 1.0, 10.0),
                ExperienceLevelTerm = num("experienceLevelTerm", 0.0, 1000000.0),
                MonsterExperienceBase = num("monsterExperienceBase", 0.0, 1000000.0),
                MonsterExperiencePerLevel = num("monsterExperiencePerLevel", 0.0, 1000000.0),
                ExperienceMonsterAbovePenaltyPercent = num("experienceMonsterAbovePenaltyPercent", 0.0, 100.0),
                ExperienceMonsterAboveLevelCap = (int)whole("experienceMonsterAboveLevelCap", 0, 1000),
                ExperienceMonsterBelowPenaltyPercent = num("experienceMonsterBelowPenaltyPercent", 0.0, 100.0),
                ExperienceMonsterBelowLevelCap = (int)whole("experienceMonsterBelowLevelCap", 0, 1000),
                ExperienceMinimum = (int)whole("experienceMinimum", 0, 1000000),
                ForeignTerritoryExperiencePercent = num("foreignTerritoryExperiencePercent", 0.0, 1000.0),
                MonsterExperienceScale = (node.Member("monsterExperienceScale") == null) ? 1.0
                    : num("monsterExperienceScale", 0.0, 1000.0),
                _questLowLevelExperienceScale = (node.Member("questLowLevelExperienceScale") != null)
                    ? num("questLowLevelExperienceScale", 0.0, 1000.0) : (double?)null,
                ExperiencePartyBonusPercentPerMember = num("experiencePartyBonusPercentPerMember", 0.0, 100.0),
                ExperiencePartyDivisorSurcharge = num("experiencePartyDivisorSurcharge", 0.0, 10.0),
                MinAttackIntervalSeconds = num("minAttackIntervalSeconds", 0.0, 600.0),
                MinimumDamage = (int)whole("minimumDamage", 0, 1000000),
                RespawnSeconds = num("respawnSeconds", 0.0, 3600.0),
            };

            // Optional table: when it is absent the list stays empty and ExperienceMultiplier
            // returns 1.0, while a present non-array is an error. Each element must be an object
            // holding fromLevel in 1..1000 and multiplier in 0.01..10000.
            JsonValue multipliers = node.Member("experienceMultiplierByLevel");
            if (multipliers != null)
            {
                if (multipliers.Kind != JsonKind.Array)
                    throw new ConfigException(fileName,
                        "\"experienceMultiplierByLevel\" phải là mảng", multipliers.Line);
                foreach (JsonValue entry in multipliers.Items())
                {
                    ConfigReader.RequireObjectElement(fileName, entry, "experienceMultiplierByLevel");
                    int fromLevel = (int)ConfigReader.ReadInt(fileName, entry, "fromLevel",
                        "formula", "formula", 1, 1000);
                    double value = ConfigReader.ReadNumber(fileName, entry, "multiplier",
                        "formula", "formula", 0.01, 10000.0);
                    // Compares only with the most recently accepted key, which already exceeds
                    // every earlier one, so this keeps the list strictly ascending and also
                    // rejects duplicates. For example, keys 1, 30, 30 fail on the third entry, as
                    // do 1, 30, 20.
                    if (formula._experienceMultipliers.Count > 0 &&
                        fromLevel <= formula._experienceMultipliers[formula._experienceMultipliers.Count - 1].Key)
                        throw new ConfigException(fileName,
                            "experienceMultiplierByLevel phải tăng dần theo fromLevel", entry.Line);
                    formula._experienceMultipliers.Add(new KeyValuePair<int, double>(fromLevel, value));
                }
            }

            // Keyed by members starting at 2, with percent in 0..1000; the same strictly ascending
            // rule applies, and when the table is absent the lookup returns -1.0.
            JsonValue parties = node.Member("experiencePartySharePercentBySize");
            if (parties != null)
            {
                if (parties.Kind != JsonKind.Array)
                    throw new ConfigException(fileName,
                        "\"experiencePartySharePercentBySize\" phải là mảng", parties.Line);
                foreach (JsonValue entry in parties.Items())
                {
                    ConfigReader.RequireObjectElement(fileName, entry, "experiencePartySharePercentBySize");
                    int members = (int)ConfigReader.ReadInt(fileName, entry, "members",
                        "formula", "formula", 2, 1000);
                    double percent = ConfigReader.ReadNumber(fileName, entry, "percent",
                        "formula", "formula", 0.0, 1000.0);
                    if (formula._partySharePercents.Count > 0 &&
                        members <= formula._partySharePercents[formula._partySharePercents.Count - 1].Key)
                        throw new ConfigException(fileName,
                            "experiencePartySharePercentBySize phải tăng dần theo members", entry.Line);
                    formula._partySharePercents.Add(new KeyValuePair<int, double>(members, percent));
                }
            }

            // Same shape and bounds as the experience multiplier table, stored in a separate list
            // that MonsterExperienceLevelScale reads.
            JsonValue monsterScales = node.Member("monsterExperienceLevelScale");
            if (monsterScales != null)
            {
                if (monsterScales.Kind != JsonKind.Array)
                    throw new ConfigException(fileName,
                        "\"monsterExperienceLevelScale\" phải là mảng", monsterScales.Line);
                foreach (JsonValue entry in monsterScales.Items())
                {
                    ConfigReader.RequireObjectElement(fileName, entry, "monsterExperienceLevelScale");
                    int fromLevel = (int)ConfigReader.ReadInt(fileName, entry, "fromLevel",
                        "formula", "formula", 1, 1000);
                    double multiplier = ConfigReader.ReadNumber(fileName, entry, "multiplier",
                        "formula", "formula", 0.01, 10000.0);
                    if (formula._monsterExperienceLevelScales.Count > 0 &&
                        fromLevel <= formula._monsterExperienceLevelScales[formula._monsterExperienceLevelScales.Count - 1].Key)
                        throw new ConfigException(fileName,
                            "monsterExperienceLevelScale phải tăng dần theo fromLevel", entry.Line);
                    formula._monsterExperienceLevelScales.Add(new KeyValuePair<int, double>(fromLevel, multiplier));
                }
            }

            // Same shape and bounds again, stored in the list that ExperienceRequiredMultiplier
            // reads.
            JsonValue requirements = node.Member("experienceRequiredMultiplierByLevel");
            if (requirements != null)
            {
                if (requirements.Kind != JsonKind.Array)
                    throw new ConfigException(fileName,
                        "\"experienceRequiredMultiplierByLevel\" phải là mảng", requirements.Line);
                foreach (JsonValue entry in requirements.Items())
                {
                    ConfigReader.RequireObjectElement(fileName, entry, "experienceRequiredMultiplierByLevel");
                    int fromLevel = (int)ConfigReader.ReadInt(fileName, entry, "fromLevel",
                        "formula", "formula", 1, 1000);
                    double multiplier = ConfigReader.ReadNumber(fileName, entry, "multiplier",
                        "formula", "formula", 0.01, 10000.0);
                    if (formula._experienceRequiredMultipliers.Count > 0 &&
                        fromLevel <= formula._experienceRequiredMultipliers[formula._experienceRequiredMultipliers.Count - 1].Key)
                        throw new ConfigException(fileName,
                            "experienceRequiredMultiplierByLevel phải tăng dần theo fromLevel", entry.Line);
                    formula._experienceRequiredMultipliers.Add(new KeyValuePair<int, double>(fromLevel, multiplier));
                }
            }

            // Percent is bounded 0..100 here. The presence of this member also gates reading the
            // daily base value and the daily table below.
            JsonValue shares = node.Member("questLevelSharePercentByLevel");
            if (shares != null)
            {
                if (shares.Kind != JsonKind.Array)
                    throw new ConfigException(fileName,
                        "\"questLevelSharePercentByLevel\" phải là mảng", shares.Line);
                foreach (JsonValue entry in shares.Items())
                {
                    ConfigReader.RequireObjectElement(fileName, entry, "questLevelSharePercentByLevel");
                    int fromLevel = (int)ConfigReader.ReadInt(fileName, entry, "fromLevel",
                        "formula", "formula", 1, 1000);
                    double percent = ConfigReader.ReadNumber(fileName, entry, "percent",
                        "formula", "formula", 0.0, 100.0);
                    if (formula._questLevelShares.Count > 0 &&
                        fromLevel <= formula._questLevelShares[formula._questLevelShares.Count - 1].Key)
                        throw new ConfigException(fileName,
                            "questLevelSharePercentByLevel phải tăng dần theo fromLevel", entry.Line);
                    formula._questLevelShares.Add(new KeyValuePair<int, double>(fromLevel, percent));
                }
                // Read only inside this branch, so a file without the quest table needs no
                // dailyQuestLevelSharePercent and gets 0.0.
                formula.DailyQuestLevelSharePercent =
                    num("dailyQuestLevelSharePercent", 0.0, 100.0);

                // Nested inside the quest branch, so a daily table is never read when
                // questLevelSharePercentByLevel is absent.
                JsonValue dailies = node.Member("dailyQuestLevelSharePercentByLevel");
                if (dailies != null)
                {
                    if (dailies.Kind != JsonKind.Array)
                        throw new ConfigException(fileName,
                            "\"dailyQuestLevelSharePercentByLevel\" phải là mảng", dailies.Line);
                    foreach (JsonValue entry in dailies.Items())
                    {
                        ConfigReader.RequireObjectElement(fileName, entry,
                            "dailyQuestLevelSharePercentByLevel");
                        int fromLevel = (int)ConfigReader.ReadInt(fileName, entry,
                            "fromLevel", "formula", "formula", 1, 1000);
                        double percent = ConfigReader.ReadNumber(fileName, entry,
                            "percent", "formula", "formula", 0.0, 100.0);
                        if (formula._dailyQuestShares.Count > 0 &&
                            fromLevel <= formula._dailyQuestShares[
                                formula._dailyQuestShares.Count - 1].Key)
                            throw new ConfigException(fileName,
                                "dailyQuestLevelSharePercentByLevel phải tăng dần theo fromLevel",
                                entry.Line);
                        formula._dailyQuestShares.Add(
                            new KeyValuePair<int, double>(fromLevel, percent));
                    }
                }
            }

            // Một khoảng tỉ lệ nghịch đảo là vô nghĩa: clamp sẽ giấu lỗi cho tới
            // ROUND thay vì nói thẳng "stats.json sai".
            if (formula.HitMinPercent > formula.HitMaxPercent)
                throw new ConfigException(fileName,
                    "\"hitMinPercent\" lớn hơn \"hitMaxPercent\" — không có tỉ lệ nào thoả cả hai",
                    ConfigReader.LineOf(node, "hitMinPercent"));
            // Reached only when every read and check above passed.
            return formula;
        }
    }

    /// <summary>
    /// Per-key attribute and attack weights read from one element of a table; the private
    /// constructor leaves Read as the only way to create one.
    /// </summary>
    public sealed class StatProfile
    {
        /// <summary>
        /// Supplied by the caller rather than read from the element, and also returned by ToString.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// All six attribute weights share the bounds 0..1000.
        /// </summary>
        public double StrengthPara { get; private set; }
        public double AgilityPara { get; private set; }
        public double StaminaPara { get; private set; }
        public double IntellectPara { get; private set; }
        public double SpiritPara { get; private set; }
        public double LuckyPara { get; private set; }

        /// <summary>
        /// The three attack weights are bounded 0..1000, and DefensePerSpirit is an integer in
        /// 0..1000.
        /// </summary>
        public double AttackParaA { get; private set; }
        public double AttackParaB { get; private set; }
        public double AttackParaWeapon { get; private set; }
        public int DefensePerSpirit { get; private set; }
        /// <summary>
        /// Optional: it stays 0.0 when the element lacks it and lies in 1..100 when present, so a 0
        /// here means not configured.
        /// </summary>
        public double CriticalMultiplier { get; private set; }

        /// <summary>
        /// Starts as WeaponType.None and is replaced only when placeholderWeaponType names a weapon
        /// known to the catalog.
        /// </summary>
        public WeaponType PlaceholderWeapon { get; private set; }

        private StatProfile()
        {
        }

        /// <summary>
        /// table and key go into every read for error context; ids is used only to resolve the
        /// placeholder weapon name.
        /// </summary>
        internal static StatProfile Read(string fileName, JsonValue element,
            string table, string key, IdCatalog ids)
        {
            var profile = new StatProfile
            {
                Key = key,
                StrengthPara = ConfigReader.ReadNumber(fileName, element, "strengthPara",
                    table, key, 0.0, 1000.0),
                AgilityPara = ConfigReader.ReadNumber(fileName, element, "agilityPara",
                    table, key, 0.0, 1000.0),
                StaminaPara = ConfigReader.ReadNumber(fileName, element, "staminaPara",
                    table, key, 0.0, 1000.0),
                IntellectPara = ConfigReader.ReadNumber(fileName, element, "intellectPara",
                    table, key, 0.0, 1000.0),
                SpiritPara = ConfigReader.ReadNumber(fileName, element, "spiritPara",
                    table, key, 0.0, 1000.0),
                LuckyPara = ConfigReader.ReadNumber(fileName, element, "luckyPara",
                    table, key, 0.0, 1000.0),
                AttackParaA = ConfigReader.ReadNumber(fileName, element, "attackParaA",
                    table, key, 0.0, 1000.0),
                AttackParaB = ConfigReader.ReadNumber(fileName, element, "attackParaB",
                    table, key, 0.0, 1000.0),
                AttackParaWeapon = ConfigReader.ReadNumber(fileName, element, "attackParaWeapon",
                    table, key, 0.0, 1000.0),
                DefensePerSpirit = (int)ConfigReader.ReadInt(fileName, element, "defensePerSpirit",
                    table, key, 0, 1000),
                PlaceholderWeapon = WeaponType.None,
            };
            // Checking the member first keeps an absent field from being treated as an error,
            // while a present one must lie in 1..100.
            if (element.Member("criticalMultiplier") != null)
                profile.CriticalMultiplier = ConfigReader.ReadNumber(fileName, element,
                    "criticalMultiplier", table, key, 1, 100);

            // The member node is kept so an unknown weapon name can be reported at its own line.
            JsonValue placeholder = element.Member("placeholderWeaponType");
            if (placeholder != null)
            {
                string name = ConfigReader.ReadString(fileName, element,
                    "placeholderWeaponType", table, key);
                IdEntry<WeaponType> entry;
                // Looks the name up as a key in the weapon catalog; an unknown name throws with
                // the profile key and the name in the message.
                if (!ids.Weapons.TryByKey(name, out entry))
                    throw new ConfigException(fileName,
                        "\"" + key + "\" dùng loại vũ khí \"" + name +
                        "\" không có trong config/roles.json", placeholder.Line);
                // Stores the resolved id, not the string, so later code works with the enum value.
                profile.PlaceholderWeapon = entry.Id;
            }
            return profile;
        }

        /// <summary>
        /// Returns Key, so string interpolation and logs show the profile's key.
        /// </summary>
        public override string ToString() => Key;
    }
}
