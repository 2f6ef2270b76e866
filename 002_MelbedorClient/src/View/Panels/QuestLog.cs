namespace Melbedor.Client.View.Panels
{
    using System;
    using System.Collections.Generic;
    using Melbedor.Shared.Protocol;
    using Melbedor.Shared.Quests;

    /// <summary>
    /// The player's quests as the server last reported them, and what the client shows for each.
    /// </summary>
    public sealed class QuestLog
    {
        /// <summary>
        /// Quest id to the server's progress for each quest taken.
        /// </summary>
        private readonly Dictionary<ushort, int> _active = new Dictionary<ushort, int>();
        private readonly HashSet<ushort> _completed = new HashSet<ushort>();
        private readonly Dictionary<ushort, int> _timesToday = new Dictionary<ushort, int>();
        private readonly List<ushort> _pendingCompleted = new List<ushort>();
        /// <summary>
        /// Next page expected; -1 when no multi-page answer is being collected.
        /// </summary>
        private int _pendingNext = -1;

        public int ActiveCount { get { return _active.Count; } }
        public int CompletedCount { get { return _completed.Count; } }
        public IReadOnlyDictionary<ushort, int> Active { get { return _active; } }

        /// <summary>Server day from the packet; only ever refreshed by one, so a wait screen's countdown tracks the real midnight.</summary>
        public int Today { get; private set; }

        /// <summary>
        /// How many of an item are in the bag, so a collect quest shows its count live. A function rather
        /// than a reference, since the log is constructed before the inventory exists.
        /// </summary>
        public Func<string, int> BagCount { get; set; }

        /// <summary>Your own faction's key, empty before you have one. Used for faction gating and quest experience.</summary>
        public Func<string> MyFaction { get; set; }

        /// <summary>A quest gated to another faction: it cannot be taken. False while unknown (empty).</summary>
        public bool WrongFaction(QuestDefinition quest)
        {
            // Unknown in any way (no quest, no faction on it, no provider) counts as allowed.
            if (quest == null || string.IsNullOrEmpty(quest.Faction) || MyFaction == null) return false;
            string mine = MyFaction();
            // Exact, case-sensitive match; an empty own faction is never wrong.
            return !string.IsNullOrEmpty(mine) && !string.Equals(mine, quest.Faction, StringComparison.Ordinal);
        }

        private QuestExperience _experience;
        private QuestCatalog _experienceQuests;
        private QuestExperienceTable _experienceTable;

        /// <summary>
        /// The experience this log will pay for <paramref name="quest"/>, computed from the same package the
        /// server pays from.
        /// </summary>
        public int ExperienceOf(QuestDefinition quest, int level, int today)
        {
            if (quest == null) return 0;
            // Falls back to the quest's flat reward until both tables have loaded.
            if (!QuestExperienceTable.IsLoaded || !QuestCatalog.IsLoaded) return quest.RewardExp;

            // Rebuilt whenever either catalog instance is replaced; the comparison is by
            // reference.
            if (_experience == null || _experienceQuests != QuestCatalog.Current || _experienceTable != QuestExperienceTable.Current)
            {
                _experienceQuests = QuestCatalog.Current;
                _experienceTable = QuestExperienceTable.Current;
                _experience = new QuestExperience(_experienceQuests, _experienceTable);
            }
            string faction = MyFaction != null ? MyFaction() : "";
            // Without a faction of your own, the quest's faction prices the reward.
            if (string.IsNullOrEmpty(faction)) faction = quest.Faction;
            return _experience.Reward(faction, level, quest, today);
        }

        /// <summary>
        /// Collects one page of the quest state and returns true once the whole answer has arrived.
        /// The server sends <see cref="QuestStatePacket.PageCount"/>; an answer without it counts as one page.
        /// A page out of order is ignored.
        /// </summary>
        public bool Apply(QuestStatePacket packet)
        {
            // A PageCount of 0 counts as one page.
            int pages = Math.Max(1, (int)packet.PageCount);
            // Page 0 always restarts collection and drops any partial answer.
            if (packet.Page == 0)
            {
                _pendingCompleted.Clear();
                _pendingNext = 0;
            }
            // With _pendingNext at -1 after a finished answer, every page but 0 is dropped until a
            // new one starts.
            if (packet.Page != _pendingNext) { return false; } // a page we did not ask for

            // Only completed ids build up across pages; active quests, repeats and the day come
            // from the final page alone.
            if (packet.Completed != null) _pendingCompleted.AddRange(packet.Completed);
            _pendingNext++;
            // With PageCount 3, pages 0, 1 and 2 arrive; after page 2 _pendingNext is 3 and the
            // answer is committed.
            if (_pendingNext < pages) { return false; }

            _pendingNext = -1;
            // The whole state is replaced, not merged, so a quest missing from the answer
            // disappears.
            _active.Clear();
            _completed.Clear();
            _timesToday.Clear();
            if (packet.Active != null)
            {
                for (int i = 0; i < packet.Active.Count; i++) _active[packet.Active[i].QuestId] = packet.Active[i].Progress;
            }
            for (int i = 0; i < _pendingCompleted.Count; i++) _completed.Add(_pendingCompleted[i]);
            _pendingCompleted.Clear();
            if (packet.Repeats != null)
            {
                for (int i = 0; i < packet.Repeats.Count; i++) _timesToday[packet.Repeats[i].QuestId] = packet.Repeats[i].TimesToday;
            }
            Today = packet.Today;
            return true;
        }

        public void Clear()
        {
            _active.Clear();
            _completed.Clear();
            _timesToday.Clear();
            _pendingCompleted.Clear();
            _pendingNext = -1;
            // 0 means the day is unknown, which StatusOf treats as skipping the day gate.
            Today = 0;
        }

        public bool IsActive(ushort questId) { return _active.ContainsKey(questId); }
        public bool IsCompleted(ushort questId) { return _completed.Contains(questId); }
        public int TimesToday(ushort questId) { int t; return _timesToday.TryGetValue(questId, out t) ? t : 0; }

        public int ProgressOf(ushort questId) { int p; return _active.TryGetValue(questId, out p) ? p : 0; }

        /// <summary>A collect quest counts the item live off the bag; every other kind reports the server's progress.</summary>
        public int ProgressOf(QuestDefinition quest)
        {
            if (quest == null) { return 0; }
            // Only while active, capped at the target: 7 in the bag against a target of 5 shows 5.
            if (quest.Kind == QuestKind.Collect && BagCount != null && IsActive(quest.Id)) { return Math.Min(BagCount(quest.TargetKey), quest.TargetCount); }
            return ProgressOf(quest.Id);
        }

        /// <summary>
        /// What the client will say about <paramref name="quest"/> right now, against character level
        /// <paramref name="level"/> and today's server day. An unknown day (0, nothing arrived yet) skips
        /// the wait gates rather than showing every daily Closed.
        /// </summary>
        public QuestStatus StatusOf(QuestDefinition quest, int level)
        {
            if (quest == null) return QuestStatus.Unavailable;
            // Order matters: completed beats active, and active beats every gate below it.
            if (_completed.Contains(quest.Id)) return QuestStatus.Done;
            if (_active.ContainsKey(quest.Id)) return ProgressOf(quest) >= quest.TargetCount ? QuestStatus.Ready : QuestStatus.InProgress;
            if (quest.OutgrownAt(level)) return QuestStatus.Outgrown; // before the day: an outgrown quest says so on any day
            if (Today != 0 && !quest.OpenOn(Today)) return QuestStatus.Closed;
            // Checked after the day gate, so a closed day reads Closed even when today's repeats
            // are used up.
            if (quest.Repeatable && TimesToday(quest.Id) >= quest.RepeatPerDay) return QuestStatus.DoneToday;
            if (level < quest.NeedLevel) return QuestStatus.Unavailable;
            // Another faction's quest is never one you could take.
            if (WrongFaction(quest)) return QuestStatus.Unavailable;
            // Only the single prerequisite is checked, and it must be completed.
            if (quest.Requires != null && !_completed.Contains(quest.Requires.Id)) return QuestStatus.Unavailable;
            return QuestStatus.Available;
        }

        /// <summary>
        /// What to paint above an NPC's head. <paramref name="npcKey"/> is that NPC's key. The strongest sign
        /// among the quests it hands out or receives wins.
        /// </summary>
        public NpcQuestMark NpcMark(string npcKey, IReadOnlyList<QuestDefinition> quests, int level)
        {
            if (string.IsNullOrEmpty(npcKey) || quests == null) return NpcQuestMark.None;
            NpcQuestMark best = NpcQuestMark.None;
            for (int i = 0; i < quests.Count; i++)
            {
                QuestDefinition q = quests[i];
                QuestStatus status = StatusOf(q, level);

                NpcQuestMark mark = NpcQuestMark.None;
                // Ready and in-progress signs go on the NPC that receives the quest; offers go on
                // the NPC that gives it.
                if (status == QuestStatus.Ready && q.SubmitKey == npcKey) mark = NpcQuestMark.Ready;
                else if (status == QuestStatus.Available && q.GiverKey == npcKey) mark = NpcQuestMark.Offer;
                else if (status == QuestStatus.InProgress && q.SubmitKey == npcKey) mark = NpcQuestMark.InProgress;
                else if (status == QuestStatus.Unavailable && q.GiverKey == npcKey && LockedOnlyByLevel(q, level)) mark = NpcQuestMark.OfferLocked;

                // Ranks the signs by NpcQuestMark's numeric order, so the higher value wins.
                if (mark > best) best = mark;
            }
            return best;
        }

        /// <summary>
        /// True when a quest's ONLY blocker is that the player is too low: the series ahead of it is
        /// done. That is the one case worth a grey dot, because it is the one case where the thing to do
        /// is "fight more" rather than "you cannot".
        /// </summary>
        private bool LockedOnlyByLevel(QuestDefinition quest, int level)
        {
            // True when the level is below NeedLevel and there is either no prerequisite or it is
            // completed.
            return level < quest.NeedLevel && (quest.Requires == null || _completed.Contains(quest.Requires.Id));
        }

        /// <summary>The tiny glyph drawn with the name. Kept separate from the colour so the contract can be read off a clean list.</summary>
        public static string Sign(NpcQuestMark mark)
        {
            switch (mark)
            {
                // The locked and in-progress signs share glyphs with the bright ones; Bright tells
                // them apart.
                case NpcQuestMark.InProgress: case NpcQuestMark.Ready: return "?";
                case NpcQuestMark.OfferLocked: case NpcQuestMark.Offer: return "!";
                default: return "";
            }
        }

        /// <summary>True for what you can take or hand in now; false for the dimmed "not yet" signs.</summary>
        public static bool Bright(NpcQuestMark mark)
        {
            return mark == NpcQuestMark.Ready || mark == NpcQuestMark.Offer;
        }

        /// <summary>What the quest sheet shows in a quest's row, separate from the sign above an NPC.</summary>
        public string Marker(QuestDefinition quest, int level)
        {
            switch (StatusOf(quest, level))
            {
                case QuestStatus.Available:
                    return "!";
                case QuestStatus.Ready:
                    return "?";
                case QuestStatus.InProgress:
                    // A multi-count target shows its count, e.g. "(3/5)"; a single target shows an
                    // ellipsis.
                    return quest.TargetCount > 1
                        ? "(" + ProgressOf(quest) + "/" + quest.TargetCount + ")"
                        : "…";
                case QuestStatus.Done:
                case QuestStatus.DoneToday:
                    // Done and DoneToday share the check mark.
                    return "✔";
                default:
                    return "·";
            }
        }
    }
}
