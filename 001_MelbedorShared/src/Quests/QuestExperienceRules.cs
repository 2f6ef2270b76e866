using System;
using Melbedor.Shared.Combat;

namespace Melbedor.Shared.Quests
{
    /// <summary>Luật kinh nghiệm của nhiệm vụ.</summary>
    public abstract class QuestExperienceRules
    {
        /// <summary>true = nhiệm vụ thưởng theo phần trăm của EXP cần lên cấp.</summary>
        public abstract bool ByLevelShare { get; }

        /// <summary>
        /// Forwarded from StatFormula.QuestLevelShareFromLevel by the formula-based rules.
        /// </summary>
        public abstract int ShareFromLevel { get; }

        /// <summary>Phần trăm cho nhiệm vụ ngày theo cấp.</summary>
        public abstract double DailyPercent(int level);

        /// <summary>Hệ số EXP cho phần thưởng nhiệm vụ dưới cấp.</summary>
        public abstract double LowLevelScale { get; }

        /// <summary>EXP cần lên cấp <paramref name="level"/>.</summary>
        public abstract long Required(int level);

        /// <summary>Hệ số EXP theo cấp.</summary>
        public abstract double Multiplier(int level);

        /// <summary>% của EXP cần lên cấp <paramref name="level"/> mà một nhiệm vụ cho.</summary>
        public abstract double SharePercent(int level);
    }

    /// <summary>Luật kinh nghiệm lấy từ công thức chỉ số.</summary>
    public sealed class FormulaQuestExperienceRules : QuestExperienceRules
    {
        private readonly StatFormula _formula;

        /// <summary>
        /// Every member forwards to the StatFormula. Required goes through
        /// ExperienceMath.RequiredForLevel.
        /// </summary>
        public FormulaQuestExperienceRules(StatFormula formula)
        {
            // A null formula is rejected here, so the forwarding members never see null.
            if (formula == null) throw new ArgumentNullException(nameof(formula));
            _formula = formula;
        }

        public override bool ByLevelShare => _formula.QuestRewardsByLevelShare;
        public override int ShareFromLevel => _formula.QuestLevelShareFromLevel;
        public override double DailyPercent(int level) => _formula.DailyQuestSharePercent(level);
        public override double LowLevelScale => _formula.QuestLowLevelExperienceScale;
        public override long Required(int level) => ExperienceMath.RequiredForLevel(level, _formula);
        public override double Multiplier(int level) => _formula.ExperienceMultiplier(level);
        public override double SharePercent(int level) => _formula.QuestLevelSharePercent(level);
    }
}
