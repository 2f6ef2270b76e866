/*
 * Defines value types for equipment bonuses, the six base attributes and final combat stats, plus
 * the static formulas that build and use them. CombatMath.BaseAttributes turns a level and a
 * profile into Attributes. Derive, or DeriveMonster for monsters, turns those attributes, the
 * weapon, the equipment and the StatFormula constants into a CombatStats. Modified on Attributes
 * and on CombatStats then rescales named stats through a StatLookup delegate. The per-hit methods
 * (hit, dodge, crit, mitigation, level bonus, damage) read that CombatStats together with both
 * levels and the same StatFormula. Every type here is immutable, so each change returns a new
 * value.
 */
using System;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Chỉ số cộng thêm từ trang bị: phòng thủ, kháng pháp, thuộc tính, HP/MP, chí mạng, công vũ khí, trúng và né.
    /// </summary>
    public readonly struct EquipmentStats
    {
        public int Defense { get; }
        public MagicResistances Resistances { get; }
        public Attributes Bonus { get; }
        public int Hp { get; }
        public int Mp { get; }
        public int PhysicalCritical { get; }
        public int MagicCritical { get; }
        public int WeaponAttackBonus { get; }
        public int WeaponMagicAttack { get; }
        public int HitLevel { get; }
        public int DuckLevel { get; }

        /// <summary>
        /// Shorthand for gear that only adds defense; it chains to the full constructor, so
        /// resistances, bonus attributes and every other number are zero.
        /// </summary>
        public EquipmentStats(int defense) : this(defense, MagicResistances.None)
        {
        }

        public EquipmentStats(int defense, MagicResistances resistances)
            : this(defense, resistances, Attributes.Zero, 0, 0, 0, 0, 0, 0, 0, 0)
        {
        }

        public EquipmentStats(int defense, MagicResistances resistances, Attributes bonus, int hp, int mp, int physicalCritical, int magicCritical, int weaponAttackBonus, int weaponMagicAttack, int hitLevel, int duckLevel)
        {
            Defense = defense;
            Resistances = resistances;
            Bonus = bonus;
            Hp = hp;
            Mp = mp;
            PhysicalCritical = physicalCritical;
            MagicCritical = magicCritical;
            WeaponAttackBonus = weaponAttackBonus;
            WeaponMagicAttack = weaponMagicAttack;
            HitLevel = hitLevel;
            DuckLevel = duckLevel;
        }

        /// <summary>
        /// The default value leaves every number at zero and Resistances at its default, which
        /// equals MagicResistances.None, so Derive given this value yields stats from attributes
        /// and weapon alone.
        /// </summary>
        public static EquipmentStats None => default;
    }

    /// <summary>Sáu thuộc tính gốc của thực thể.</summary>
    public readonly struct Attributes : IEquatable<Attributes>
    {
        /// <summary>
        /// All-zero value, the identity for operator +.
        /// </summary>
        public static readonly Attributes Zero = new Attributes(0, 0, 0, 0, 0, 0);

        public readonly int Strength;  // STR
        public readonly int Agility;   // AGI
        public readonly int Stamina;   // STA
        public readonly int Intellect; // INT
        public readonly int Spirit;    // SPI
        public readonly int Lucky;     // LUK

        public Attributes(int strength, int agility, int stamina, int intellect, int spirit, int lucky)
        {
            Strength = strength;
            Agility = agility;
            Stamina = stamina;
            Intellect = intellect;
            Spirit = spirit;
            Lucky = lucky;
        }

        public static Attributes operator +(Attributes a, Attributes b) => new Attributes(
            a.Strength + b.Strength,
            a.Agility + b.Agility,
            a.Stamina + b.Stamina,
            a.Intellect + b.Intellect,
            a.Spirit + b.Spirit,
            a.Lucky + b.Lucky);

        /// <summary>
        /// A null lookup returns this value unchanged. Otherwise each attribute is scaled by the
        /// StatScale returned for its key. Intellect is looked up as "Intelligence" and Lucky as
        /// "Luck", so a lookup must answer to those names. A default StatScale has Multiply 0 and
        /// would zero the stat, so a lookup must return Multiply 1 and Add 0 for stats it leaves
        /// alone.
        /// </summary>
        public Attributes Modified(CombatStats.StatLookup? lookup)
        {
            return lookup is null
                ? this
                : new Attributes(
                    lookup("Strength").Apply(Strength),
                    lookup("Agility").Apply(Agility),
                    lookup("Stamina").Apply(Stamina),
                    lookup("Intelligence").Apply(Intellect),
                    lookup("Spirit").Apply(Spirit),
                    lookup("Luck").Apply(Lucky));
        }

        public bool Equals(Attributes other) => Strength == other.Strength && Agility == other.Agility && Stamina == other.Stamina && Intellect == other.Intellect && Spirit == other.Spirit && Lucky == other.Lucky;
        public override bool Equals(object? obj) => obj is Attributes a && Equals(a);
        public override int GetHashCode()
        {
            // Wraps on overflow instead of throwing. Each step multiplies by 397 before the XOR,
            // because * binds tighter than ^, so field order changes the hash.
            unchecked
            {
                int hash = Strength;
                hash = hash * 397 ^ Agility;
                hash = hash * 397 ^ Stamina;
                hash = hash * 397 ^ Intellect;
                hash = hash * 397 ^ Spirit;
                hash = hash * 397 ^ Lucky;
                return hash;
            }
        }

        public override string ToString() => "STR " + Strength + " AGI " + Agility + " STA " + Stamina + " INT " + Intellect + " SPI " + Spirit + " LUK " + Lucky;
    }

    /// <summary>
    /// Chỉ số chiến đấu mà mọi người chơi và quái vật dùng chung; giá trị suy ra từ cấp, thuộc tính và trang bị.
    /// </summary>
    public readonly struct CombatStats
    {
        public readonly int MaxHp;
        public readonly int MaxMp;
        public readonly int MinPhysicalAttack;
        public readonly int MaxPhysicalAttack;
        public readonly int MagicAttack;
        public readonly int Defense;
        public readonly MagicResistances Resistances;

        /// <summary>
        /// MagicElement.All is not one of the five elements, so Of falls through to the lowest of
        /// them. For resistances (10, 20, 5, 30, 15) this gives 5.
        /// </summary>
        public int MagicResist => Resistances.Of(MagicElement.All);
        public readonly int HitLevel;
        public readonly int CriticalLevel;
        public readonly int DuckLevel;
        public readonly int MagicCriticalLevel;
        public readonly int Agility;
        public readonly int Lucky;
        /// <summary>
        /// Derive fills this from the weapon's ImmobilityTime, or from the formula's unarmed time
        /// when there is no weapon. BasicMagicAttack reads it as a cast time.
        /// </summary>
        public readonly double AttackInterval;
        public readonly double AttackRange;
        /// <summary>
        /// A zero multiplier makes CriticalDamage fall back to f.CriticalMultiplier. CriticalBonus
        /// is added on top of whichever multiplier is used.
        /// </summary>
        public readonly double CriticalMultiplier;
        public readonly double CriticalBonus;

        /// <summary>
        /// The three trailing parameters default to 0, so callers that omit them get no magic crit
        /// level and the formula's default crit multiplier.
        /// </summary>
        public CombatStats(
            int maxHp,
            int maxMp,
            int minPhysicalAttack,
            int maxPhysicalAttack,
            int magicAttack,
            int defense,
            MagicResistances resistances,
            int hitLevel,
            int criticalLevel,
            int duckLevel,
            int agility,
            int lucky,
            double attackInterval,
            double attackRange,
            int magicCriticalLevel = 0,
            double criticalMultiplier = 0,
            double criticalBonus = 0)
        {
            MagicCriticalLevel = magicCriticalLevel;
            CriticalMultiplier = criticalMultiplier;
            CriticalBonus = criticalBonus;
            MaxHp = maxHp;
            MaxMp = maxMp;
            MinPhysicalAttack = minPhysicalAttack;
            MaxPhysicalAttack = maxPhysicalAttack;
            MagicAttack = magicAttack;
            Defense = defense;
            Resistances = resistances;
            HitLevel = hitLevel;
            CriticalLevel = criticalLevel;
            DuckLevel = duckLevel;
            Agility = agility;
            Lucky = lucky;
            AttackInterval = attackInterval;
            AttackRange = attackRange;
        }

        /// <summary>
        /// Returns a new CombatStats with each stat passed through the StatScale that the lookup
        /// returns for its key. The physical attack range uses the same "PhysicalAttack" scale at
        /// both ends. AttackRange and CriticalMultiplier are copied unscaled. Pass scaleAttributes
        /// false to keep Agility and Lucky as they are, for example when those values were already
        /// scaled once through Attributes.Modified.
        /// </summary>
        public CombatStats Modified(StatLookup? lookup, bool scaleAttributes = true)
        {
            if (lookup is null)
            {
                return this;
            }
            return new CombatStats(
                lookup("MaxHp").Apply(MaxHp),
                lookup("MaxMp").Apply(MaxMp),
                lookup("PhysicalAttack").Apply(MinPhysicalAttack),
                lookup("PhysicalAttack").Apply(MaxPhysicalAttack),
                lookup("MagicAttack").Apply(MagicAttack),
                lookup("Defence").Apply(Defense),
                Resistances.Scaled(lookup),
                lookup("Hit").Apply(HitLevel),
                lookup("PhysicalCrit").Apply(CriticalLevel),
                lookup("Dodge").Apply(DuckLevel),
                scaleAttributes ? lookup("Agility").Apply(Agility) : Agility,
                scaleAttributes ? lookup("Luck").Apply(Lucky) : Lucky,
                lookup("AttackInterval").Apply(AttackInterval),
                AttackRange,
                lookup("MagicCrit").Apply(MagicCriticalLevel),
                CriticalMultiplier,
                lookup("CriticalDamage").Apply(CriticalBonus));
        }

        public override string ToString() => "HP " + MaxHp + " MP " + MaxMp + " ATK " + MinPhysicalAttack + "-" + MaxPhysicalAttack + " MATK " + MagicAttack + " DEF " + Defense;

        /// <summary>
        /// Applies value × Multiply + Add. The default instance has Multiply 0, so the identity
        /// scale is Multiply 1, Add 0.
        /// </summary>
        public struct StatScale
        {
            public double Multiply;
            public double Add;
            /// <summary>
            /// Math.Round defaults to banker's rounding: 2.5 becomes 2 and 3.5 becomes 4.
            /// </summary>
            public int Apply(int value) => (int)Math.Round((value * Multiply) + Add);
            public double Apply(double value) => (value * Multiply) + Add;
        }

        /// <summary>
        /// Maps a stat name such as "MaxHp", "Defence" or "HolyResist" to the scale for that stat.
        /// It is called once per stat on every Modified call.
        /// </summary>
        public delegate StatScale StatLookup(string stat);
    }

    /// <summary>
    /// Công thức chiến đấu: dẫn xuất chỉ số, tỷ lệ trúng/né/chí mạng, giảm sát thương và sát thương.
    /// </summary>
    public static class CombatMath
    {
        public const int HealPoolPerMagicAttack = 15;

        /// <summary>Lượng hồi cơ bản: MATK × 15, không vượt quá HP tối đa của mục tiêu.</summary>
        public static int HealBase(int targetMaxHp, int casterMagicAttack)
        {
            // The product is taken in long so a large MATK cannot overflow before the cap. MATK
            // 100 gives a pool of 1500, and a target with 1200 max HP receives 1200.
            long pool = casterMagicAttack * (long)HealPoolPerMagicAttack;
            return pool >= targetMaxHp ? targetMaxHp : (int)pool;
        }

        /// <summary>Thuộc tính gốc theo cấp: para × (cấp + offset)² / (cấp + divisor), bỏ phần thập phân.</summary>
        public static int BaseAttribute(int level, double para, StatFormula f)
        {
            // With para 2 at level 10, an offset of 5 and a divisor of 10, l = 15 and 2 × 225 / 20
            // = 22.5, which truncates to 22. Levels are first clamped to 1..LevelCap.
            level = ClampLevel(level, f);
            double l = level + f.AttributeCurveOffset;
            return Truncate(para * l * l / (level + f.AttributeCurveDivisor));
        }

        public static Attributes BaseAttributes(int level, StatProfile profile, StatFormula f)
        {
            // Only profile is checked. A null formula fails inside BaseAttribute when ClampLevel
            // reads LevelCap.
            if (profile is null)
                throw new ArgumentNullException(nameof(profile));
            return new Attributes(
                BaseAttribute(level, profile.StrengthPara, f),
                BaseAttribute(level, profile.AgilityPara, f),
                BaseAttribute(level, profile.StaminaPara, f),
                BaseAttribute(level, profile.IntellectPara, f),
                BaseAttribute(level, profile.SpiritPara, f),
                BaseAttribute(level, profile.LuckyPara, f));
        }

        public static int MaxHp(int stamina, int level, StatFormula f, double tier = 1.0)
        {
            if (stamina < 0) stamina = 0;
            level = ClampLevel(level, f);
            // HP per stamina grows linearly with level, and tier scales the whole product. With
            // stamina 50, a base of 10, 0.5 per level and level 20, this gives 50 × 20 = 1000.
            int hp = Truncate(stamina * (f.HpPerStaminaBase + f.HpPerStaminaPerLevel * level) * tier);
            // The floor of 1 keeps max HP positive even with zero stamina.
            return hp >= 1 ? hp : 1;
        }
        public static int MaxMp(int intellect, int level, StatFormula f, double tier = 1.0)
        {
            if (intellect < 0) intellect = 0;
            level = ClampLevel(level, f);
            // Adding 0.5 before truncation rounds non-negative results half up, unlike MaxHp,
            // which truncates.
            int mp = Truncate((intellect * tier * (f.MpPerIntellectBase + f.MpPerIntellectPerLevel * level)) + 0.5);
            return mp >= 0 ? mp : 0;
        }

        public static CombatStats Derive(Attributes a, int level, StatProfile profile, WeaponDefinition? weapon, EquipmentStats equipment, StatFormula f)
        {
            if (profile is null)
                throw new ArgumentNullException(nameof(profile));
            if (f is null)
                throw new ArgumentNullException(nameof(f));
            // The level is clamped once here. MaxHp and MaxMp clamp it again, which has no further
            // effect.
            level = ClampLevel(level, f);

            int maxHp = MaxHp(a.Stamina, level, f) + equipment.Hp;
            int maxMp = MaxMp(a.Intellect, level, f) + equipment.Mp;

            // tay không dùng thời gian đánh và tầm mặc định của công thức.
            double sh = weapon is null ? f.UnarmedImmobilityTime : weapon.ImmobilityTime;
            double range = weapon is null ? f.UnarmedAttackRange : weapon.AttackRange;
            // Weapon attack bonus from equipment only counts when a weapon is held; bare hands
            // give raw 0 at both ends.
            int raw = weapon is null ? 0 : weapon.MinAttack + equipment.WeaponAttackBonus;
            int rawMax = weapon is null ? 0 : weapon.MaxAttack + equipment.WeaponAttackBonus;

            // A = (STR × ParaA + AGI × ParaB) / hệ số; ATK = (A + raw / SH) × SH.
            double a1 = (a.Strength * profile.AttackParaA + a.Agility * profile.AttackParaB) / f.AttackAttributeDivisor;
            // Algebraically this equals a1 × sh + raw, so attributes scale with the attack
            // interval and weapon damage is added unscaled. With a1 = 10, sh = 1.5 and raw = 30:
            // (10 + 20) × 1.5 = 45.
            int min = Truncate((a1 + raw / sh) * sh);
            int max = Truncate((a1 + rawMax / sh) * sh);
            if (min < 0) min = 0;
            // Negative attack is floored at 0, and max is raised to min when a weapon lists them
            // in the wrong order.
            if (max < min) max = min;

            // MATK = INT / hệ số + công phép vũ khí.
            int magicAttack = Truncate(a.Intellect / f.MagicAttackPerIntellectDivisor) + equipment.WeaponMagicAttack;

            // DEF = SPI × hệ số của hệ + phòng thủ trang bị.
            int defence = (a.Spirit * profile.DefensePerSpirit) + equipment.Defense;

            // HitLv = LUK + trang bị.
            int hit = a.Lucky + equipment.HitLevel;

            // CriticalLv = (AGI + LUK) / hệ số + trang bị.
            int critical = Truncate((a.Agility + a.Lucky) / f.CriticalLevelDivisor) + equipment.PhysicalCritical;

            // DuckLv = (AGI + LUK) / hệ số + trang bị.
            int duck = Truncate((a.Agility + a.Lucky) / f.DuckLevelDivisor) + equipment.DuckLevel;

            // MagicCriticalLv = (INT + LUK) / hệ số + trang bị.
            int magicCritical = Truncate((a.Intellect + a.Lucky) / f.MagicCriticalLevelDivisor) + equipment.MagicCritical;
            // Resistances come only from equipment. No attribute contributes to them.
            MagicResistances resistances = equipment.Resistances;
            // CriticalBonus is not passed, so it stays 0 until Modified applies a "CriticalDamage"
            // scale.
            return new CombatStats(
                maxHp,
                maxMp,
                min,
                max,
                magicAttack,
                defence,
                resistances,
                hit,
                critical,
                duck,
                a.Agility,
                a.Lucky,
                sh,
                range,
                magicCritical,
                profile.CriticalMultiplier);
        }

        /// <summary>
        /// Builds a monster's stats from fixed attack, defense and resistance values instead of a
        /// weapon and equipment. Attribute-based hit, crit and dodge use the same divisors as
        /// Derive. The level is not clamped here, but MaxHp and MaxMp clamp it themselves.
        /// </summary>
        public static CombatStats DeriveMonster(
            Attributes a,
            int level,
            int minAttack,
            int maxAttack,
            int defense,
            int magicResist,
            double attackInterval,
            double attackRange,
            double hpTier,
            double mpTier,
            StatFormula f)
        {
            if (f is null)
                throw new ArgumentNullException(nameof(f));
            // Swapped bounds are repaired by raising max to min, as in Derive.
            if (maxAttack < minAttack)
                maxAttack = minAttack;
            // One magicResist value is applied to all five elements. CriticalMultiplier is left at
            // 0, so CriticalDamage falls back to the formula's multiplier for monsters.
            return new CombatStats(
                MaxHp(a.Stamina, level, f, hpTier), MaxMp(a.Intellect, level, f, mpTier),
                minAttack, maxAttack, magicAttack: Truncate(a.Intellect / f.MagicAttackPerIntellectDivisor),
                defense, MagicResistances.Uniform(magicResist), hitLevel: a.Lucky,
                criticalLevel: Truncate((a.Agility + a.Lucky) / f.CriticalLevelDivisor),
                duckLevel: Truncate((a.Agility + a.Lucky) / f.DuckLevelDivisor),
                a.Agility, a.Lucky, attackInterval, attackRange,
                magicCriticalLevel: Truncate((a.Intellect + a.Lucky) / f.MagicCriticalLevelDivisor));
        }

        /// <summary>Tỷ lệ trúng vật lý (%), giảm khi mục tiêu cao cấp hơn.</summary>
        public static double HitPercent(CombatStats attacker, int attackerLevel, int targetLevel, StatFormula f)
        {
            // The level penalty applies only when the target is higher; a lower target gives no
            // bonus.
            int diff = targetLevel - attackerLevel;
            if (diff < 0) diff = 0;
            double attackerLv = attackerLevel + f.HitLevelOffset;
            return Clamp(
                f.HitBasePercent +
                (f.HitLuckyPercent * attacker.Lucky / (attacker.Lucky + f.HitLuckyConstant)) -
                (f.HitLevelPenaltyPercent * diff) +
                (attacker.HitLevel * f.HitLevelFactor / (attackerLv * attackerLv)),
                f.HitMinPercent, f.HitMaxPercent);
        }

        /// <summary>Tỷ lệ né (%) của mục tiêu, giảm khi người đánh cao cấp hơn.</summary>
        public static double DuckPercent(CombatStats target, int targetLevel, int attackerLevel, StatFormula f)
        {
            // Only an attacker who is above the target reduces dodge.
            int diff = attackerLevel - targetLevel;
            if (diff < 0) diff = 0;
            double targetLv = targetLevel + f.DuckLevelOffset;
            // A NaN result is clamped to the lower bound, 0, by Clamp.
            return Clamp(
                ((target.DuckLevel * f.DuckLevelWeight) + target.Agility + target.Lucky) *
                (2 * targetLevel + f.DuckLevelBonus) / (targetLv * targetLv)
                - (f.DuckLevelPenaltyPercent * diff),
                0, f.DuckMaxPercent);
        }

        /// <summary>Tỷ lệ chí mạng vật lý (%), giảm khi mục tiêu cao cấp hơn.</summary>
        public static double CriticalPercent(CombatStats attacker, int attackerLevel, int targetLevel, StatFormula f)
        {
            // The crit rate scales with (2 × level + bonus) / (level + offset)², then loses
            // CriticalLevelPenaltyPercent for each level the target is above the attacker.
            int diff = targetLevel - attackerLevel;
            if (diff < 0) diff = 0;
            double attackerLv = attackerLevel + f.CriticalLevelOffset;
            return Clamp(
                (attacker.CriticalLevel * f.CriticalLevelWeight * (2 * attackerLevel + f.CriticalLevelBonus) /
                    (attackerLv * attackerLv))
                - (f.CriticalLevelPenaltyPercent * diff),
                0, f.CriticalMaxPercent);
        }

        /// <summary>Tỷ lệ trúng phép (%), giảm theo kháng phép và cấp của mục tiêu.</summary>
        public static double MagicHitPercent(CombatStats attacker, int attackerLevel, int targetLevel, int targetResist, StatFormula f)
        {
            int diff = targetLevel - attackerLevel;
            if (diff < 0) diff = 0;
            // The target level is raised to 1 after diff is computed, so the diff still uses the
            // raw level, while the resist divisor below never sees zero.
            if (targetLevel < 1) targetLevel = 1;
            double attackerLv = attackerLevel + f.HitLevelOffset;
            return Clamp(
                f.MagicHitBasePercent +
                (f.MagicHitResistPercent - (100.0 * targetResist / (f.MagicHitResistDivisor * targetLevel))) +
                (f.HitLuckyPercent * attacker.Lucky / (attacker.Lucky + f.HitLuckyConstant)) -
                (f.HitLevelPenaltyPercent * diff) +
                (attacker.HitLevel * f.HitLevelFactor / (attackerLv * attackerLv)),
                f.HitMinPercent, f.HitMaxPercent);
        }

        /// <summary>Tỷ lệ chí mạng phép (%); bằng 0 khi mẫu số không dương.</summary>
        public static double MagicCriticalPercent(CombatStats attacker, int attackerLevel, int targetLevel, StatFormula f)
        {
            int diff = targetLevel - attackerLevel;
            if (diff < 0) diff = 0;
            double level = attackerLevel + f.MagicCriticalLevelOffset;
            // Unlike the physical crit rate, the level gap enlarges the denominator instead of
            // subtracting a fixed percentage.
            double denominator = level * level + (f.MagicCriticalLevelDiffPenalty * diff);
            // A zero or negative denominator returns 0 instead of dividing.
            if (denominator <= 0) return 0;
            return Clamp(
                attacker.MagicCriticalLevel * f.MagicCriticalLevelWeight * (2 * attackerLevel + f.MagicCriticalLevelBonus) /
                    denominator,
                0, f.MagicCriticalMaxPercent);
        }

        /// <summary>Công phép của kỹ năng: sát thương kỹ năng theo cấp cộng MATK theo thời gian niệm.</summary>
        public static double MagicSkillAttack(
            double magicAttack,
            double skillMagicDamage,
            double castSeconds,
            int attackerLevel,
            int skillLevel,
            StatFormula f)
        {
            if (attackerLevel < 1) attackerLevel = 1;
            if (skillLevel < 1) skillLevel = 1;
            // The weight (A + 2S) / (A + S) runs from 1 to 2. At attacker level 10 and skill level
            // 5 it is 20 / 15 ≈ 1.33 × the skill damage.
            double skillDamage = skillMagicDamage * (attackerLevel + (skillLevel * 2.0)) / (attackerLevel + skillLevel);
            // A zero cast time still counts as one second of MATK.
            double castAttack = magicAttack * (castSeconds + 1.0) / f.MagicSkillCastDivisor;
            return skillDamage + castAttack;
        }

        /// <summary>Tỷ lệ giảm sát thương: DEF / (DEF + hệ số × cấp + hằng số), giới hạn 99.99%.</summary>
        public static double Mitigation(double defense, int targetLevel, StatFormula f)
        {
            // Zero or negative defense, or a non-positive denominator, gives no mitigation.
            if (defense <= 0) return 0;
            if (targetLevel < 1) targetLevel = 1;
            double denominator = defense + (f.DefenseLevelFactor * targetLevel) + f.DefenseConstant;
            if (denominator <= 0) return 0;
            double value = defense / denominator;
            if (value < 0) return 0;
            // With defense 100 and level factor plus constant also totalling 100, the result is
            // 0.5. The 0.9999 cap always lets some damage through before the minimum-damage floor.
            return value > 0.9999 ? 0.9999 : value;
        }

        /// <summary>Hệ số theo chênh lệch cấp, giới hạn bởi LevelDifferenceCap.</summary>
        public static double LevelBonus(int attackerLevel, int targetLevel, double bonusPercent, StatFormula f)
        {
            // The gap is clamped to ±LevelDifferenceCap before the sine sum.
            int diff = attackerLevel - targetLevel;
            if (diff > f.LevelDifferenceCap) diff = f.LevelDifferenceCap;
            if (diff < -f.LevelDifferenceCap) diff = -f.LevelDifferenceCap;
            double arc = 0;
            if (diff >= 0)
            {
                // Adds sin(kπ/10) for k = 1..diff. A gap of 2 gives 0.309 + 0.588 ≈ 0.897, and
                // with bonusPercent 10 the factor is 1 + 10 × 0.897 / 100 ≈ 1.090. The terms peak
                // at k = 5.
                for (int i = 0; i < diff; i++) arc += Math.Sin((i + 1) * Math.PI / 10.0);
            }
            else
            {
                // Mirrors the positive branch with negative sines. A gap of −1 adds sin(−π/10) ≈
                // −0.309, giving a factor below 1.
                for (int i = 0; i > diff; i--) arc += Math.Sin((i - 1) * Math.PI / 10.0);
            }
            return 1.0 + (bonusPercent * arc / 100.0);
        }

        /// <summary>
        /// The damage is attack × (1 − defense mitigation) × level bonus, truncated and raised to
        /// f.MinimumDamage.
        /// </summary>
        public static int PhysicalDamage(int attackerLevel, double attack, int targetLevel, double defense, StatFormula f)
        {
            if (attack < 0) attack = 0;
            return AtLeastMinimum(
                attack *
                (1.0 - Mitigation(defense, targetLevel, f)) *
                LevelBonus(attackerLevel, targetLevel, f.PhysicalLevelBonusPercent, f), f);
        }

        /// <summary>Đánh thường dùng phép khi MATK lớn hơn công vật lý tối đa.</summary>
        public static bool BasicAttackIsMagic(CombatStats attacker)
            => attacker.MagicAttack > attacker.MaxPhysicalAttack;

        /// <summary>
        /// AttackInterval, floored at 1, stands in for the cast time used in MagicSkillAttack, but
        /// without MagicSkillAttack's +1.
        /// </summary>
        public static double BasicMagicAttack(CombatStats attacker, StatFormula f)
            => attacker.MagicAttack * Math.Max(1.0, attacker.AttackInterval) / f.MagicSkillCastDivisor;

        public static int MagicDamage(int attackerLevel, double magicAttack, int targetLevel, double magicResist, StatFormula f)
        {
            if (magicAttack < 0) magicAttack = 0;
            return AtLeastMinimum(
                magicAttack *
                (1.0 - Mitigation(f.MagicResistFactor * magicResist, targetLevel, f)) *
                LevelBonus(attackerLevel, targetLevel, f.MagicLevelBonusPercent, f), f);
        }

        /// <summary>Sát thương chí mạng, cộng thêm theo LUK; không nhỏ hơn sát thương gốc.</summary>
        public static int CriticalDamage(int damage, int lucky, StatFormula f, double multiplier = 0, double bonus = 0)
        {
            if (lucky < 0) lucky = 0;
            // With damage 100, multiplier 0, a formula multiplier of 1.5 and bonus 0.2, the base
            // is 170, plus 100 × CriticalLuckyBonus × luck / CriticalLuckyDivisor. Negative luck
            // is treated as 0.
            int result = Truncate(damage * ((multiplier > 0 ? multiplier : f.CriticalMultiplier) + bonus) +
                (damage * f.CriticalLuckyBonus * lucky / f.CriticalLuckyDivisor));
            // A crit never deals less than the uncritical damage, even with a multiplier below 1.
            return result >= damage ? result : damage;
        }

        public static int RegenPerInterval(int maxValue, StatFormula f, bool inCombat, bool isHp)
        {
            if (maxValue <= 0) return 0;
            // At 2 % of 1000 max, the raw regen is 20. In combat, the HP or MP factor then scales
            // it.
            double raw = maxValue * f.RegenPercentOfMax / 100.0;
            if (inCombat) raw *= isHp ? f.RegenInCombatHpFactor : f.RegenInCombatMpFactor;
            int value = Truncate(raw);
            // The minimum is applied first and the max value last, so regen never exceeds the pool
            // size.
            if (value < f.RegenMinimum) value = f.RegenMinimum;
            return value > maxValue ? maxValue : value;
        }

        /// <summary>Thành công khi phần nguyên của roll × 100 không vượt quá percent.</summary>
        public static bool Succeeds(double roll, double percent)
            => percent >= 0 && Math.Floor(roll * 100) <= percent;

        /// <summary>
        /// The roll is clamped to 0..1. A zero or negative span returns the minimum.
        /// </summary>
        public static int AttackRoll(CombatStats stats, double roll)
        {
            if (roll < 0) roll = 0;
            if (roll > 1) roll = 1;
            int span = stats.MaxPhysicalAttack - stats.MinPhysicalAttack;
            if (span <= 0) return stats.MinPhysicalAttack;
            // span + 1 lets the top value be reached. Math.Min handles roll = 1, which would
            // overshoot by one. With min 10, max 14 and roll 0.5: 10 + trunc(2.5) = 12.
            return Math.Min(stats.MaxPhysicalAttack, stats.MinPhysicalAttack + Truncate(((span + 1) * roll)));
        }

        /// <summary>
        /// Levels below 1 become 1, and levels above f.LevelCap become the cap.
        /// </summary>
        private static int ClampLevel(int level, StatFormula f)
        {
            if (level < 1) return 1;
            return level > f.LevelCap ? f.LevelCap : level;
        }

        /// <summary>
        /// Truncates first, then raises anything below f.MinimumDamage, including 0, to that
        /// minimum.
        /// </summary>
        private static int AtLeastMinimum(double damage, StatFormula f)
        {
            int value = Truncate(damage);
            return value >= f.MinimumDamage ? value : f.MinimumDamage;
        }

        /// <summary>
        /// Truncates toward zero, so −2.7 becomes −2. NaN becomes 0, and out-of-range values
        /// saturate at the int bounds instead of wrapping.
        /// </summary>
        private static int Truncate(double value)
        {
            if (double.IsNaN(value)) return 0;
            if (value >= int.MaxValue) return int.MaxValue;
            if (value <= int.MinValue) return int.MinValue;
            return (int)value;
        }

        /// <summary>
        /// NaN returns the lower bound. The max check comes after the min check, so min wins if min
        /// &gt; max.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (double.IsNaN(value)) return min;
            if (value < min) return min;
            return value > max ? max : value;
        }
    }
}
