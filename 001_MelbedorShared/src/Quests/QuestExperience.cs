using System;
using System.Collections.Generic;

namespace Melbedor.Shared.Quests
{
    /// <summary>Tính thưởng kinh nghiệm nhiệm vụ: <b>đúng một công thức cho GameServer (thưởng) và client (hiển thị)</b>,
    /// nên con số hiện ra và con số trả ra không thể lệch nhau.
    ///
    /// Khi bảng bật việc chia, phần thưởng của một cấp là một phần trăm kinh nghiệm của cấp đó; các nhiệm vụ
    /// chia phần đó theo điểm (<c>RewardExp</c>).<para>
    ///
    /// Không chia thì quay về cách cũ: <c>RewardExp * multiplier[level]</c>.</para><para>
    ///
    /// Dưới <c>shareFromLevel</c> chỉ được cách cũ nhân thêm <c>lowLevelScale</c>.</para><para>
    ///
    /// Phần thưởng một nhiệm vụ:
    ///  1) nhiệm vụ một lần: <c>sharePercent(cấp yêu cầu) * EXP(cấp yêu cầu) * RewardExp / Σ RewardExp cùng cấp yêu cầu &amp; phe</c>,<br />
    ///  2) nhiệm vụ lặp lại: <c>dailyPercent(level) * EXP(level) * RewardExp / Σ RewardExp*RepeatPerDay cùng phe, mở hôm nay</c>.</para><para>
    ///
    /// Nhiệm vụ sự kiện được miễn, luôn tính theo cách cũ.</para></summary>
    public sealed class QuestExperience
    {
        private readonly QuestCatalog _quests;
        private readonly QuestExperienceRules _rules;
        /// <summary>
        /// One-time sums are kept per faction and required level for the life of this object, so a
        /// changed catalog needs a new instance. Access is guarded by locking the dictionary
        /// itself.
        /// </summary>
        private readonly Dictionary<string, long> _oneTimeWeights = new Dictionary<string, long>(StringComparer.Ordinal);

        public QuestExperience(QuestCatalog quests, QuestExperienceRules rules)
        {
            if (quests == null) { throw new ArgumentNullException("quests"); }
            if (rules == null) { throw new ArgumentNullException("rules"); }
            _quests = quests;
            _rules = rules;
        }

        public QuestExperienceRules Rules { get { return _rules; } }

        /// <summary>Nhiệm vụ không gắn phe thì mở cho mọi phe.</summary>
        private static bool OpenTo(QuestDefinition quest, string faction)
        {
            // The comparison is ordinal, so faction names must match exactly, including case.
            return quest.Faction.Length == 0 || string.Equals(quest.Faction, faction, StringComparison.Ordinal);
        }

        private static int Clamp(double value)
        {
            // Rewards saturate at int.MaxValue instead of overflowing the cast.
            return (int)Math.Min(int.MaxValue, value);
        }

        /// <summary>Phần thưởng nhiệm vụ có chia, <c>-1</c> nếu bảng đang tắt việc chia hoặc là nhiệm vụ sự kiện.</summary>
        public int LevelShare(string faction, int level, QuestDefinition quest, int today)
        {
            // -1 tells Reward to fall back to Legacy, while 0 is a real result.
            if (!_rules.ByLevelShare || quest.Category == QuestCategory.Event)
            {
                return -1;
            }
            // Quests with no points get 0, and they are also left out of every sum below.
            if (quest.RewardExp <= 0)
            {
                return 0;
            }
            // A repeatable quest is judged by the character's level, a one-time quest by its
            // required level.
            int band = quest.Repeatable ? level : quest.NeedLevel;
            if (band < _rules.ShareFromLevel)
            {
                // Below the share level, the legacy amount is scaled by lowLevelScale, with a
                // floor of 1.
                return Clamp(Math.Max(1.0, Math.Round(quest.RewardExp * _rules.Multiplier(level) * _rules.LowLevelScale)));
            }
            double percent;
            int references;
            long weight;
            if (quest.Repeatable)
            {
                // Lặp lại thì tổng là điểm của mọi nhiệm vụ lặp lại làm được trong ngày.
                percent = _rules.DailyPercent(level);
                references = level;
                weight = 0;
                // This sum is recomputed on every call because it depends on level and today.
                foreach (var other in _quests.All())
                {
                    if (other.Repeatable && other.Category != QuestCategory.Event && other.RewardExp > 0
                        && OpenTo(other, faction) && other.NeedLevel <= level
                        // Nhiệm vụ đã vượt cấp không còn tính vào phần chia.
                        && !other.OutgrownAt(level)
                        && other.OpenOn(today))
                    {
                        weight += (long)other.RewardExp * other.RepeatPerDay;
                    }
                }
            }
            else
            {
                // Một lần thì phần trăm và tổng lấy theo cấp yêu cầu của nhiệm vụ; tổng đó cố định nên nhớ lại.
                percent = _rules.SharePercent(quest.NeedLevel);
                references = quest.NeedLevel;
                // For example, faction "red" at required level 12 gives the key "red/12".
                string key = faction + "/" + quest.NeedLevel;
                lock (_oneTimeWeights)
                {
                    if (!_oneTimeWeights.TryGetValue(key, out weight))
                    {
                        foreach (var other in _quests.All())
                        {
                            if (!other.Repeatable && other.Category != QuestCategory.Event && other.RewardExp > 0
                                && other.NeedLevel == quest.NeedLevel && OpenTo(other, faction))
                            {
                                weight += other.RewardExp;
                            }
                        }
                        _oneTimeWeights[key] = weight;
                    }
                }
            }
            // This guards the division below: no percent, or no matching quests, yields 0.
            if (percent <= 0 || weight <= 0)
            {
                return 0;
            }
            // Example: percent 10, Required 1000, RewardExp 30 and weight 100 give 10 / 100 * 1000
            // * 30 / 100 = 30.
            double share = percent / 100.0 * _rules.Required(references) * quest.RewardExp / weight;
            // A positive share that rounds to 0 is raised to 1.
            return Clamp(Math.Max(1.0, Math.Round(share)));
        }

        /// <summary>Phần thưởng nếu không chia: đúng cách tính cũ.</summary>
        public int Legacy(int level, QuestDefinition quest)
        {
            // There is no floor here, so a small product can round to 0.
            return Clamp(Math.Round(quest.RewardExp * _rules.Multiplier(level)));
        }

        /// <summary>Phần mà lần trả sẽ cho: phần chia, hoặc cách cũ khi bảng tắt việc chia.</summary>
        public int Reward(string faction, int level, QuestDefinition quest, int today)
        {
            // A null faction counts as no faction, so it matches only quests open to every
            // faction.
            int share = LevelShare(faction ?? "", level, quest, today);
            return share < 0 ? Legacy(level, quest) : share;
        }
    }
}
