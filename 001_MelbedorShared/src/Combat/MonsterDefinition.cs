/*
 * Describes monster kinds and the shared tiers whose multipliers scale them, and turns both into
 * combat and experience numbers. A MonsterDefinition keeps its base stats and one EntityTier.
 * ToCombatStats multiplies the attack bounds by the tier's attack factor, and the tier's HP factor
 * by HpScale, before calling CombatMath.DeriveMonster. BaseExperience applies ExperienceScale to
 * what ExperienceMath returns for the level and tier. All three classes have internal
 * constructors; members with internal setters keep their defaults (false, 0, 100 or 1.0) until
 * assembly code sets them. MonsterDrop rows form each monster's own drop table.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Một tầng quái. Hệ số của tầng nằm ở đây, dùng chung, nên không phải gắn vào từng con.
    /// </summary>
    public sealed class EntityTier
    {
        public string Key { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>Nhân máu.</summary>
        public double HpFactor { get; private set; }

        /// <summary>Nhân pháp lực.</summary>
        public double MpFactor { get; private set; }

        /// <summary>Nhân sát thương.</summary>
        public double AttackFactor { get; private set; }

        /// <summary>Nhân kinh nghiệm.</summary>
        public double ExperienceFactor { get; private set; }

        /// <summary>
        /// All six values are stored as given, with no range or null check.
        /// </summary>
        internal EntityTier(string key, string displayName, double hpFactor, double mpFactor, double attackFactor, double experienceFactor)
        {
            Key = key;
            DisplayName = displayName;
            HpFactor = hpFactor;
            MpFactor = mpFactor;
            AttackFactor = attackFactor;
            ExperienceFactor = experienceFactor;
        }

        /// <summary>
        /// Returns Key, so a tier prints as its config key.
        /// </summary>
        public override string ToString()
        {
            return Key;
        }
    }

    /// <summary>
    /// Một loại quái.
    /// </summary>
    public sealed class MonsterDefinition
    {
        public string Key { get; private set; }
        public ushort Id { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>Cấp.</summary>
        public int Level { get; private set; }

        /// <summary>Tầng.</summary>
        public EntityTier Tier { get; private set; }

        /// <summary>Cách hành xử.</summary>
        public MonsterBehavior Behavior { get; private set; }

        /// <summary>Có phải boss không.</summary>
        public bool IsBoss { get; private set; }

        public int Money { get; private set; }

        public bool FieldSpawn { get; internal set; }

        /// <summary>Ảnh và hoạt ảnh.</summary>
        public ushort SpriteId { get; internal set; }

        public ushort AnimId { get; internal set; }

        public bool KillerLoots { get; internal set; }

        public bool UnboxDrops { get; internal set; }

        public bool GuaranteeLegendary { get; internal set; }

        public int SkillId { get; internal set; }

        private List<MonsterDrop> _dropTable = new List<MonsterDrop>();

        /// <summary>Bảng rớt riêng của quái.</summary>
        public IReadOnlyList<MonsterDrop> DropTable
        {
            // Exposed as IReadOnlyList, so callers cannot add rows through this property without a
            // cast.
            get { return _dropTable; }
        }

        public bool HasDropTable
        {
            // False both for an empty table and for one that was passed as null.
            get { return _dropTable.Count > 0; }
        }

        public int DropRollsMax { get; private set; }

        public int DropRollsMin { get; private set; }

        public Attributes Attributes { get; private set; }
        public int Defense { get; private set; }
        public int MagicResist { get; private set; }
        public int MinAttack { get; private set; }
        public int MaxAttack { get; private set; }

        public double AttackRange { get; private set; }

        /// <summary>
        /// Giây giữa hai cú đánh.
        /// </summary>
        public double AttackInterval { get; private set; }

        /// <summary>Chết rồi chờ bao lâu thì sống lại.</summary>
        public double RespawnSeconds { get; private set; }

        internal MonsterDefinition(
            string key,
            ushort id,
            string displayName,
            int level,
            EntityTier tier,
            MonsterBehavior behavior,
            bool isBoss,
            int money,
            Attributes attributes,
            int defense,
            int magicResist,
            int minAttack,
            int maxAttack,
            double attackRange,
            double attackInterval,
            double respawnSeconds,
            List<MonsterDrop> dropTable,
            int dropRollsMin,
            int dropRollsMax)
        {
            Key = key;
            Id = id;
            DisplayName = displayName;
            Level = level;
            Tier = tier;
            Behavior = behavior;
            IsBoss = isBoss;
            Money = money;
            Attributes = attributes;
            Defense = defense;
            MagicResist = magicResist;
            MinAttack = minAttack;
            MaxAttack = maxAttack;
            AttackRange = attackRange;
            AttackInterval = attackInterval;
            RespawnSeconds = respawnSeconds;
            // A null table becomes an empty list, so DropTable never returns null. A non-null list
            // is kept by reference, not copied, so later changes to it show through DropTable.
            _dropTable = dropTable ?? new List<MonsterDrop>();
            DropRollsMin = dropRollsMin;
            DropRollsMax = dropRollsMax;
        }

        /// <summary>
        /// These four keep their defaults, 100 and 1.0, until set through the internal setters; at
        /// 1.0, HpScale and ExperienceScale leave the stats unchanged.
        /// </summary>
        public int ScalePercent { get; internal set; } = 100;

        /// <summary>Nhân thêm vào máu.</summary>
        public double HpScale { get; internal set; } = 1.0;

        /// <summary>Nhân thêm vào kinh nghiệm.</summary>
        public double ExperienceScale { get; internal set; } = 1.0;

        /// <summary>Hệ số sát thương.</summary>
        public double DamageScale { get; internal set; } = 1.0;

        /// <summary>
        /// Chỉ số chiến đấu của quái, tính bằng <see cref="StatFormula"/>.
        /// </summary>
        public CombatStats ToCombatStats(StatFormula formula)
        {
            // Checked first so a null formula fails here, before any of the tier arithmetic runs.
            if (formula == null)
            {
                throw new ArgumentNullException("formula");
            }

            // Attack bounds are scaled, then truncated toward zero: MinAttack 15 with AttackFactor
            // 1.5 gives 22.5, passed as 22. HpScale multiplies only the HP factor; the MP factor
            // is the tier's alone, and Defense and MagicResist pass through unscaled.
            return CombatMath.DeriveMonster(
                Attributes,
                Level,
                (int)(MinAttack * Tier.AttackFactor),
                (int)(MaxAttack * Tier.AttackFactor),
                Defense,
                MagicResist,
                AttackInterval,
                AttackRange,
                Tier.HpFactor * HpScale,
                Tier.MpFactor,
                formula);
        }

        /// <summary>Kinh nghiệm khi bị giết.</summary>
        public int BaseExperience(StatFormula formula)
        {
            // The tier's ExperienceFactor goes into this call; ExperienceScale is applied to its
            // result on the next line.
            int raw = ExperienceMath.MonsterBaseExperience(Level, Tier.ExperienceFactor, formula);
            // At exactly 1.0 raw is returned untouched, even when it is 0. Otherwise it is rounded
            // with Math.Round's default to-even rule and floored at 1. Raw 45 at scale 1.5 gives
            // 67.5, which rounds to 68; raw 45 at 0.01 gives 0.45, which rounds to 0 and is raised
            // to 1.
            return ExperienceScale == 1.0 ? raw : Math.Max(1, (int)Math.Round(raw * ExperienceScale));
        }

        public override string ToString()
        {
            return Key;
        }
    }

    /// <summary>
    /// Một dòng rớt trong bảng riêng của quái.
    /// </summary>
    public sealed class MonsterDrop
    {
        public string ItemKey { get; private set; }

        /// <summary>Tỷ lệ rớt của dòng này.</summary>
        public double Odds { get; private set; }

        /// <summary>Số món tối đa.</summary>
        public int Max { get; private set; }

        /// <summary>
        /// Odds and Max are stored with no check here.
        /// </summary>
        internal MonsterDrop(string itemKey, double odds, int max)
        {
            ItemKey = itemKey;
            Odds = odds;
            Max = max;
        }

        public override string ToString()
        {
            return ItemKey;
        }
    }
}
