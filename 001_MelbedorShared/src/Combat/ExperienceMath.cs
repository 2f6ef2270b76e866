/*
 * Computes experience curves and grants from a StatFormula: what each level requires, bar
 * percentages, what a monster kill is worth after level-gap and party adjustments, and the result
 * of adding experience with level-ups. Grant calls RequiredForLevel again after each level gained,
 * and ExperienceProgress carries the level, leftover experience, next requirement and levels
 * gained back to the caller. Every ExperienceMath method rejects a null formula with
 * ArgumentNullException, directly or through RequiredForLevel.
 */
using System;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Result of Grant; Required belongs to the returned Level, not to the starting one.
    /// </summary>
    public readonly struct ExperienceProgress
    {
        public int Level { get; }
        public long Experience { get; }
        public long Required { get; }
        public int LevelsGained { get; }

        public ExperienceProgress(int level, long experience, long required, int levelsGained)
        {
            Level = level;
            Experience = experience;
            Required = required;
            LevelsGained = levelsGained;
        }

        public bool LeveledUp { get { return LevelsGained > 0; } }
    }

    public static class ExperienceMath
    {
        public static long RequiredForLevel(int level, StatFormula formula)
        {
            if (formula == null)
                throw new ArgumentNullException("formula");

            if (level < 1)
                level = 1;

            // Recurrence: need(1) = ExperienceAtLevelOne and need(i) = need(i-1) × growth + term ×
            // (i-1), truncated at each step. Example: base 100, growth 1.1 and term 10 give 100,
            // 120 and 152 for levels 1 to 3. Levels below 1 are treated as 1.
            long required = (long)formula.ExperienceAtLevelOne;
            for (int i = 2; i <= level; i++)
                required = (long)(required * formula.ExperienceGrowthFactor + formula.ExperienceLevelTerm * (i - 1));

            // The per-level multiplier applies to the finished value; exactly 1.0 skips the double
            // multiply so the result stays exact.
            double multiplier = formula.ExperienceRequiredMultiplier(level);
            return multiplier == 1d ? required : (long)(required * multiplier);
        }

        public static int PercentOfBar(int level, long experience, StatFormula formula)
        {
            long required = RequiredForLevel(level, formula);
            // No experience, or a requirement that is not positive, shows as 0%.
            if (required <= 0 || experience <= 0)
                return 0;

            // Capped at 99 so a full bar never shows 100: 150 of 152 is 98, and 152 of 152 is 99.
            long percent = experience * 100 / required;
            return percent > 99 ? 99 : (int)percent;
        }

        public static long PercentOfLevel(int level, int percent, StatFormula formula)
        {
            // Multiplies before dividing, so 10% of 152 is 1520 / 100 = 15.
            return RequiredForLevel(level, formula) * percent / 100;
        }

        public static int MonsterBaseExperience(int monsterLevel, double tierFactor, StatFormula formula)
        {
            if (formula == null)
                throw new ArgumentNullException("formula");

            if (monsterLevel < 1)
                monsterLevel = 1;

            // Grows linearly from MonsterExperienceBase with each level above 1, is scaled by
            // tierFactor and is truncated; levels below 1 count as 1.
            return (int)((formula.MonsterExperienceBase + formula.MonsterExperiencePerLevel * (monsterLevel - 1)) * tierFactor);
        }

        public static int ExperienceFromMonster(int playerLevel, int monsterLevel, int monsterBaseExperience, StatFormula formula)
        {
            // Solo overload: a party size of 1 skips both party branches.
            return ExperienceFromMonster(playerLevel, monsterLevel, monsterBaseExperience, 1, formula);
        }

        public static int ExperienceFromMonster(int playerLevel, int monsterLevel, int monsterBaseExperience, int partySize, StatFormula formula)
        {
            if (formula == null)
                throw new ArgumentNullException("formula");

            // A monster worth nothing still pays ExperienceMinimum, which is also the floor on
            // every other path.
            if (monsterBaseExperience <= 0)
                return formula.ExperienceMinimum;

            if (partySize < 1)
                partySize = 1;

            double levelPercent;
            // Example: player 10, monster 13 and an above-penalty of 5 give 3 levels over and 85%,
            // unless 3 exceeds the above cap, when only the minimum is paid.
            if (monsterLevel > playerLevel)
            {
                int above = monsterLevel - playerLevel;
                if (above > formula.ExperienceMonsterAboveLevelCap)
                    return formula.ExperienceMinimum;   //đánh quái cấp trên quá xa chỉ nhận exp tối thiểu
                levelPercent = 100d - above * formula.ExperienceMonsterAbovePenaltyPercent;   //quái cấp cao hơn — trừ theo phần trăm phạt
            }
            else
            {
                // Equal levels land here with below = 0 and a full 100%.
                int below = playerLevel - monsterLevel;
                if (below > formula.ExperienceMonsterBelowLevelCap)
                    return formula.ExperienceMinimum;   //đánh quái cấp dưới quá xa chỉ nhận exp tối thiểu
                levelPercent = 100d - below * formula.ExperienceMonsterBelowPenaltyPercent;   //diệt quái thấp hơn — giảm exp
            }

            double gained = monsterBaseExperience * levelPercent / 100d;

            //chia cho nhóm: theo phần trăm chia sẻ nếu có, không thì cộng thưởng mỗi thành viên rồi chia.
            double partyShare = partySize > 1 ? formula.ExperiencePartySharePercent(partySize) : -1d;
            // A share percent of 0 or more from the formula wins; a negative one falls through to
            // the bonus-and-divide rule.
            if (partyShare >= 0d)
                gained = gained * partyShare / 100d;
            else if (partySize > 1)
            {
                // The bonus uses the unadjusted base, not the level-adjusted gain. Example: base
                // 200 at 100%, 2 members, surcharge 0.25 and bonus 10 give 200×2×10/100 + 200/2.5
                // = 40 + 80 = 120.
                double divisor = partySize * (1d + formula.ExperiencePartyDivisorSurcharge);
                gained = monsterBaseExperience * partySize * formula.ExperiencePartyBonusPercentPerMember / 100d + gained / divisor;
            }

            // Truncated toward zero, then raised to ExperienceMinimum if it falls below it.
            int value = (int)gained;
            return value >= formula.ExperienceMinimum ? value : formula.ExperienceMinimum;
        }

        public static ExperienceProgress Grant(int level, long experience, long gained, StatFormula formula)
        {
            if (formula == null)
                throw new ArgumentNullException("formula");

            // Inputs are clamped before any requirement is computed: level into 1..LevelCap and
            // negative experience to 0.
            if (level < 1)
                level = 1;
            if (level > formula.LevelCap)
                level = formula.LevelCap;
            if (experience < 0)
                experience = 0;

            long required = RequiredForLevel(level, formula);
            // A zero or negative gain changes nothing and reports the clamped state.
            if (gained <= 0)
                return new ExperienceProgress(level, experience, required, 0);

            experience += gained;

            int levelsGained = 0;
            // Each pass pays one level's requirement out of the pool and computes the next, so one
            // large gain can cross several levels.
            while (experience >= required)
            {
                if (level >= formula.LevelCap)
                {
                    // At LevelCap the pool stops one short of the requirement, so the bar sits
                    // full and the rest of the gain is dropped.
                    experience = required - 1;
                    break;
                }
                experience -= required;
                level += 1;
                levelsGained += 1;
                required = RequiredForLevel(level, formula);
            }

            return new ExperienceProgress(level, experience, required, levelsGained);
        }
    }
}
