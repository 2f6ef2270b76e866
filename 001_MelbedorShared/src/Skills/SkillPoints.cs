using System.Collections.Generic;

namespace Melbedor.Shared.Skills
{
    /// <summary>
    /// Skill points. One is earned per character level above 1, and a skill's
    /// rank cost (<see cref="SkillLevel.NeedSkillPoint" />) is paid out of them.
    /// <para>
    /// Pure functions over the loaded catalogue: spent points are a sum over
    /// the learned ranks, so the budget can never drift out of step with the skills.
    /// </para>
    /// </summary>
    public static class SkillPoints
    {
        /// <summary>One at every level above 1.</summary>
        public const int PerLevel = 1;

        /// <summary>Points a character at this level has earned, whatever they have spent.</summary>
        public static int Total(int level)
        {
            // One point per level above 1. Example: level 10 gives 9; level 1, 0 or a negative
            // level gives 0.
            int points = level - PerLevel;
            return points < 0 ? 0 : points;
        }

        /// <summary>
        /// Points currently spent, summed over every rank up to the one each
        /// learned skill holds.
        /// <para>
        /// <paramref name="learned" /> maps skill id to the rank held. A row whose
        /// skill is not in <paramref name="catalog" /> costs nothing.</para>
        /// </summary>
        public static int Spent(
            SkillCatalog catalog,
            IReadOnlyDictionary<int, int> learned)
        {
            // A null catalogue or null learned map counts as nothing spent.
            if (catalog == null || learned == null) { return 0; }
            int spent = 0;
            foreach (var row in learned)
            {
                SkillDefinition definition;
                if (!catalog.TryGet(row.Key, out definition)) { continue; }
                // Rank n is paid from CostToLearnNext(n - 1). A held rank of 0 or less costs
                // nothing, and ranks past the last row add nothing. Example: rows 1..3 costing 1,
                // 2, 3 and rank 3 held spends 1 + 1 + 2 = 4.
                for (int rank = 1; rank <= row.Value; rank++)
                {
                    var step = definition.CostToLearnNext(rank - 1);
                    if (step != null) { spent += step.NeedSkillPoint; }
                }
            }
            return spent;
        }

        /// <summary>Points left to spend.</summary>
        public static int Available(
            SkillCatalog catalog,
            int level,
            IReadOnlyDictionary<int, int> learned)
        { return Available(catalog, level, learned, 0); }

        /// <summary>
        /// <paramref name="bookPoints" /> - extra skill points not earned by level.
        /// </summary>
        public static int Available(
            SkillCatalog catalog,
            int level,
            IReadOnlyDictionary<int, int> learned,
            int bookPoints)
        {
            // Book points are added before subtracting. An overspent budget reads 0, never
            // negative.
            int available = Total(level) + bookPoints - Spent(catalog, learned);
            return available < 0 ? 0 : available;
        }
    }
}
