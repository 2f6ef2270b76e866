using System.Collections.Generic;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;

namespace Melbedor.Shared.Skills
{
    /// <summary>
    /// One row of "levels": the cost to learn this rank, what it does and how long it takes.
    /// </summary>
    public sealed class SkillLevel
    {
        /// <summary>
        /// Cost paid to reach a rank is read through SkillDefinition.CostToLearnNext, which takes
        /// it from the row one rank below when that row exists. So a row's value is usually the
        /// price of the next rank, not of its own.
        /// </summary>
        public int NeedSkillPoint { get; private set; }

        public int NeedMoney { get; private set; }
        public double CooldownSeconds { get; private set; }

        public bool Unlearned { get; private set; }

        /// <summary>Cast animation - client-only presentation data.</summary>
        public int CastSpriteId { get; internal set; }

        public int CastAnimId { get; internal set; }
        public int CastHeight { get; internal set; }
        public int CastLayer { get; internal set; }

        public bool CastDirectional { get; internal set; }
        public int HitSpriteId { get; internal set; }
        public int HitAnimId { get; internal set; }
        public int HitHeight { get; internal set; }

        public double ManaCost { get; private set; }
        public double HpCost { get; private set; }

        public double Distance { get; private set; }

        public double CastSeconds { get; private set; }

        public double Threat { get; private set; }

        public SkillTarget Target { get; private set; }
        public SkillReach Reach { get; private set; }

        public bool AreaOfEffect { get; private set; }

        public double AreaRadius { get; private set; }
        public int MaxTargets { get; private set; }

        public double WeaponDamageMultiplier { get; private set; }

        public double PhysicalDamage { get; private set; }

        public double MagicDamage { get; private set; }

        public double HealHp { get; private set; }
        public double HealMp { get; private set; }

        public int PassiveEffectId { get; private set; }

        public int TriggerEffectId { get; private set; }

        /// <summary>
        /// Skill effects this rank applies, in order. One row of "effects" per entry.
        /// </summary>
        public IReadOnlyList<SkillEffectRef> Effects { get; private set; }

        public string Description { get; internal set; } = "";

        /// <summary>Extra multiplier on the spell's derived power (1.0 = none).</summary>
        public double MagicAttackScale { get; internal set; } = 1.0;

        /// <summary>True when the rank deals magic damage.</summary>
        public bool IsMagic { get; internal set; }

        /// <summary>
        /// Which magic element the rank hits. <c>All</c> on the ranks that name none.
        /// </summary>
        public MagicElement Element { get; private set; }

        /// <summary>Whether the attacker must roll to hit before the spell lands.</summary>
        public bool NeedHit { get; private set; }

        /// <summary>Area centred on the caster rather than on the target.</summary>
        public bool AreaAroundCaster { get; internal set; }

        /// <summary>Ailments a spell clears; empty = none.</summary>
        public string Cleanses { get; internal set; }

        /// <summary>Up to this many ailments a spell clears per cast.</summary>
        public int CleanseCount { get; internal set; }

        /// <summary>Chance out of 100 that the cast clears ailments.</summary>
        public int CleanseChance { get; internal set; }

        /// <summary>Ailments stronger than this are left alone; 0 = any level.</summary>
        public int CleanseMaxLevel { get; internal set; }

        /// <summary>
        /// Element and NeedHit have private setters, so the loader sets them through here after the
        /// constructor has run.
        /// </summary>
        internal void SetMagic(
            MagicElement element,
            bool needHit)
        {
            Element = element;
            NeedHit = needHit;
        }

        /// <summary>
        /// One empty map shared by every rank that names no role-specific passive. ReadRolePassives
        /// assigns a fresh map instead of adding to this one, so it stays empty.
        /// </summary>
        private static readonly Dictionary<RoleId, int> NoRolePassives = new Dictionary<RoleId, int>();

        /// <summary>Passive effect id per role; empty = the skill's default for every role.</summary>
        public IReadOnlyDictionary<RoleId, int> RolePassiveEffectIds { get; internal set; }
            = NoRolePassives;

        /// <summary>
        /// Passive effect id for a role, falling back to the skill's default.
        /// </summary>
        public int PassiveEffectFor(RoleId role)
        { return RolePassiveEffectIds.TryGetValue(role, out var id) ? id : PassiveEffectId; }

        /// <summary>
        /// The effects list is stored by reference, not copied; the caller must not change it
        /// afterwards.
        /// </summary>
        internal SkillLevel(
            int level,
            bool unlearned,
            int needSkillPoint,
            int needMoney,
            double cooldownSeconds,
            double manaCost,
            double hpCost,
            double distance,
            double castSeconds,
            double threat,
            SkillTarget target,
            SkillReach reach,
            bool areaOfEffect,
            double areaRadius,
            int maxTargets,
            double weaponDamageMultiplier,
            double physicalDamage,
            double magicDamage,
            double healHp,
            double healMp,
            int passiveEffectId,
            int triggerEffectId,
            List<SkillEffectRef> effects)
        {
            Level = level;
            Unlearned = unlearned;
            NeedSkillPoint = needSkillPoint;
            NeedMoney = needMoney;
            CooldownSeconds = cooldownSeconds;
            ManaCost = manaCost;
            HpCost = hpCost;
            Distance = distance;
            CastSeconds = castSeconds;
            Threat = threat;
            Target = target;
            Reach = reach;
            AreaOfEffect = areaOfEffect;
            AreaRadius = areaRadius;
            MaxTargets = maxTargets;
            WeaponDamageMultiplier = weaponDamageMultiplier;
            PhysicalDamage = physicalDamage;
            MagicDamage = magicDamage;
            HealHp = healHp;
            HealMp = healMp;
            PassiveEffectId = passiveEffectId;
            TriggerEffectId = triggerEffectId;
            Effects = effects;
        }

        /// <summary>Revive percent; > 0 when reviving, 0 otherwise.</summary>
        public double RevivePercent { get; internal set; }

        public double HealHpPercent { get; internal set; }

        /// <summary>
        /// The rank number this row describes. SkillDefinition.At matches on this value, not on the
        /// row's position in Levels.
        /// </summary>
        public int Level { get; private set; }
    }

    /// <summary>
    /// One skill from the catalogue, with its ranks. The stable
    /// <see cref="Id" /> is what identifies it rather than the name.
    /// </summary>
    public sealed class SkillDefinition
    {
        public string Key { get; private set; }

        public int Id { get; private set; }

        public string DisplayName { get; private set; }

        /// <summary>
        /// Set for a skill that is cast. Unset, the skill is passive.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// Monster skill: drawn from <c>monster-skills.json</c>.
        /// </summary>
        public bool IsMonsterSkill { get; internal set; }

        /// <summary>
        /// Scripture skill: drawn from <c>scripture-skills.json</c>.
        /// </summary>
        public bool IsScripture { get; internal set; }

        public int Rank { get; private set; }
        public int MaxLevel { get; private set; }
        public int CooldownGroup { get; private set; }

        /// <summary>The icon shown on this skill's tree row and in the help dialog.</summary>
        public int IconId { get; private set; }

        /// <summary>
        /// Skill id that must be learned first, 0 = none.
        /// </summary>
        public int RequiresSkillId { get; private set; }

        /// <summary>Minimum level of the required skill; 0 = just learned.</summary>
        public int RequiresSkillLevel { get; private set; }

        /// <summary>Roles that learn it.</summary>
        public IReadOnlyList<RoleId> Roles { get; private set; }

        /// <summary>Rank-by-rank costs and effects.</summary>
        public IReadOnlyList<SkillLevel> Levels { get; private set; }

        /// <summary>
        /// Linear scan over Roles compared with Equals. A skill with no roles, such as a monster
        /// skill, is learnable by no role.
        /// </summary>
        public bool LearnableBy(RoleId role)
        {
            for (int i = 0; i < Roles.Count; i++)
            { if (Roles[i].Equals(role)) { return true; } }
            return false;
        }

        /// <summary>Base classes whose every role learns the skill (the shared tree).</summary>
        public IReadOnlyList<BaseClassId> BaseClasses { get; private set; }

        /// <summary>
        /// When the role is set, the base class is ignored. BaseClasses only lists a base class
        /// whose every role is already in Roles, so a character with a role loses no shared-tree
        /// skill.
        /// </summary>
        public bool LearnableBy(RoleId role, BaseClassId baseClass)
        {
            if (!role.IsNone)
            {
                return LearnableBy(role);
            }
            for (int i = 0; i < BaseClasses.Count; i++)
            { if (BaseClasses[i].Equals(baseClass)) { return true; } }
            return false;
        }

        /// <summary>
        /// Returns the first row whose Level matches, or null when there is none. Rank numbers need
        /// not be contiguous or start at 1.
        /// </summary>
        public SkillLevel At(int level)
        {
            for (int i = 0; i < Levels.Count; i++)
            { if (Levels[i].Level == level) { return Levels[i]; } }
            return null;
        }

        /// <summary>The cost row for the rank a character at <paramref name="currentLevel" /> learns next, or null when maxed.</summary>
        public SkillLevel CostToLearnNext(int currentLevel)
        {
            // Null when no row exists for the next rank, whether the skill is maxed or that rank
            // is missing. Otherwise the cost comes from the current rank's row, falling back to
            // the next rank's own row. Example: rows 1..3, currentLevel 0 gives row 1 (there is no
            // row 0); currentLevel 2 gives row 2.
            return At(currentLevel + 1) == null ? null : (At(currentLevel) ?? At(currentLevel + 1));
        }

        /// <summary>
        /// Lists are stored as given. BaseClasses must already be derived from roles, as
        /// SkillCatalog.Parse does.
        /// </summary>
        internal SkillDefinition(
            string key,
            int id,
            string displayName,
            bool active,
            int rank,
            int maxLevel,
            int cooldownGroup,
            int iconId,
            int requiresSkillId,
            int requiresSkillLevel,
            List<RoleId> roles,
            List<BaseClassId> baseClasses,
            List<SkillLevel> levels)
        {
            BaseClasses = baseClasses;
            Key = key;
            Id = id;
            DisplayName = displayName;
            Active = active;
            Rank = rank;
            MaxLevel = maxLevel;
            CooldownGroup = cooldownGroup;
            IconId = iconId;
            RequiresSkillId = requiresSkillId;
            RequiresSkillLevel = requiresSkillLevel;
            Roles = roles;
            Levels = levels;
        }

        public override string ToString() { return Key; }
    }
}
