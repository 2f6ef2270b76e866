using System.Collections.Generic;
using Melbedor.Shared.Dungeons;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Quests;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// Builds the dialog rows for an NPC — pure data, so it's testable without the scene.
    ///
    /// The client does not choose what an NPC is for: <see cref="NpcDefinition.Functions"/> decides.
    /// So the set of rows here is exactly the set of functions that NPC was given.
    ///
    /// Quests show what that NPC is owed (take, hand in, in progress) and why it will not give one
    /// (low level, wrong faction, a prerequisite missing).
    /// </summary>
    public static class NpcDialogRows
    {
        static readonly QuestLog Empty = new QuestLog();

        public static List<NpcDialogRow> Build(NpcDefinition npc, RoleId role, int level, int requiredLevel)
        {
            // With no quest or dungeon lists, Quest and Dungeon functions add no rows.
            return Build(npc, role, level, requiredLevel, null, null, null);
        }

        public static List<NpcDialogRow> Build(NpcDefinition npc, RoleId role, int level, int requiredLevel,
            IReadOnlyList<QuestDefinition> questsAtNpc, QuestLog log,
            IReadOnlyList<DungeonDefinition> dungeonsAtNpc = null)
        {
            var rows = new List<NpcDialogRow>();
            if (npc == null) return rows;

            var functions = npc.Functions();

            // Storage is drawn as a row of its own, first in the dialog. An NPC can be both a
            // shopkeeper and a banker, so this is a separate check rather than another arm of the
            // loop below.
            if (npc.Storage)
            {
                // The storage row reuses the Shop function; only the Storage flag tells it apart
                // from the buy/sell row.
                rows.Add(new NpcDialogRow
                {
                    Function = NpcFunction.Shop,
                    Label    = Loc.T("Kho đồ"),
                    Enabled  = true,
                    Reason   = "",
                    Storage  = true
                });
            }

            for (int i = 0; i < functions.Count; i++)
            {
                // Rows follow the order of the NPC's functions, after the storage row.
                switch (functions[i])
                {
                    case NpcFunction.ClassAdvance:
                        rows.Add(ClassAdvance(role, level, requiredLevel));
                        break;

                    case NpcFunction.Shop:
                        rows.Add(new NpcDialogRow { Function = NpcFunction.Shop, Label = Loc.T("Mua bán"), Enabled = true, Reason = "" });
                        if (npc.Exchange)
                            rows.Add(new NpcDialogRow { Function = NpcFunction.Shop, Label = Loc.T("Đổi đồ"), Enabled = true, Reason = "", Exchange = true });
                        break;

                    case NpcFunction.RepairAndSkill:
                        // Both live at the same NPC — one is mending, the other enchanting.
                        // They are separate rows and neither claims the other's name.
                        rows.Add(new NpcDialogRow { Function = NpcFunction.RepairAndSkill, Label = Loc.T("Sửa đồ"), Enabled = true, Reason = "", Repair = true });
                        rows.Add(new NpcDialogRow { Function = NpcFunction.RepairAndSkill, Label = Loc.T("Phụ Ma"), Enabled = true, Reason = "" });
                        break;

                    case NpcFunction.Quest:
                        if (questsAtNpc == null) break;
                        // What this NPC has to say, most important first: something to hand in is
                        // waiting on the player, something taken is progress, something on offer is
                        // a choice.
                        var ordered = new List<(int Rank, int Original, NpcDialogRow Row)>();
                        for (int q = 0; q < questsAtNpc.Count; q++)
                        {
                            // With no log, every status comes from the shared empty log.
                            var status = (log ?? Empty).StatusOf(questsAtNpc[q], level);
                            // Finished, used-up-for-today and outgrown quests get no row at this
                            // NPC at all.
                            if (status == QuestStatus.Done || status == QuestStatus.DoneToday || status == QuestStatus.Outgrown) continue;
                            // Ready ranks 0, InProgress 1, Available 2, and every other status
                            // left after the filter (Closed, Unavailable) ranks 3, so blocked
                            // quests still show, last.
                            int rank = status == QuestStatus.Ready ? 0 : status == QuestStatus.InProgress ? 1
                                     : status == QuestStatus.Available ? 2 : 3;
                            ordered.Add((rank, q, Quest(npc, questsAtNpc[q], level, log ?? Empty)));
                        }
                        // List.Sort is not stable, so the original index breaks ties and quests of
                        // the same rank keep the order the NPC lists them in.
                        ordered.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : a.Original.CompareTo(b.Original));
                        foreach (var row in ordered) rows.Add(row.Row);
                        break;

                    case NpcFunction.Riddle:
                        rows.Add(new NpcDialogRow { Function = NpcFunction.Riddle, Label = Loc.T("Trả lời câu hỏi"), Enabled = true, Reason = "" });
                        break;

                    case NpcFunction.Dungeon:
                        // One row per dungeon this NPC sends you into, plus a hard row where there is one.
                        if (dungeonsAtNpc == null) break;
                        for (int d = 0; d < dungeonsAtNpc.Count; d++)
                        {
                            rows.Add(Dungeon(dungeonsAtNpc[d], false, level));
                            // The hard row goes straight after its normal row, so each dungeon's
                            // pair stays together.
                            if (dungeonsAtNpc[d].HasHard) rows.Add(Dungeon(dungeonsAtNpc[d], true, level));
                        }
                        break;
                }
            }
            return rows;
        }

        static NpcDialogRow Dungeon(DungeonDefinition dungeon, bool hard, int level)
        {
            var row = new NpcDialogRow
            {
                Function = NpcFunction.Dungeon,
                QuestId  = dungeon.Id,
                Hard     = hard,
                Label    = Loc.T("Vào ") + dungeon.DisplayName + (hard ? Loc.T(" (Khó)") : Loc.T(" (Dễ)")),
                Enabled  = level >= dungeon.NeedLevel,
                Reason   = ""
            };
            if (!row.Enabled) row.Reason = Loc.T("Cần đạt cấp ") + dungeon.NeedLevel + ".";
            return row;
        }

        static NpcDialogRow ClassAdvance(RoleId role, int level, int requiredLevel)
        {
            var row = new NpcDialogRow { Function = NpcFunction.ClassAdvance, Label = Loc.T("Chuyển phái"), Enabled = false, Reason = "" };
            // Checked in order: an existing class always wins, then an unloaded table
            // (requiredLevel zero or below), then level. With requiredLevel 10, level 9 is refused
            // and level 10 is allowed.
            if (!role.IsNone)
                row.Reason = Loc.T("Bạn đã chuyển phái rồi.");
            else if (requiredLevel <= 0)
                row.Reason = Loc.T("Chưa nạp được bảng nghề.");
            else if (level < requiredLevel)
                row.Reason = Loc.T("Cần đạt cấp ") + requiredLevel + ".";
            else
                row.Enabled = true;
            return row;
        }

        static NpcDialogRow Quest(NpcDefinition npc, QuestDefinition quest, int level, QuestLog log)
        {
            bool isGiver     = quest.GiverKey == npc.Key;
            bool isSubmitter = quest.SubmitKey == npc.Key;
            var status = log.StatusOf(quest, level);

            var row = new NpcDialogRow
            {
                Function = NpcFunction.Quest,
                QuestId  = quest.Id,
                Label    = log.Marker(quest, level) + " " + quest.DisplayName,
                Enabled  = false,
                Reason   = ""
            };

            switch (status)
            {
                case QuestStatus.Done:
                    row.Reason = Loc.T("Đã xong.");
                    break;
                case QuestStatus.DoneToday:
                    row.Reason = Loc.T("Hôm nay đã làm đủ ") + quest.RepeatPerDay + Loc.T(" lượt.");
                    break;
                case QuestStatus.Closed:
                    row.Reason = Loc.T("Sự kiện chưa mở hoặc đã kết thúc.");
                    break;
                case QuestStatus.Unavailable:
                    // Only the first matching reason is shown: level, then faction, then a missing
                    // prerequisite.
                    if (level < quest.NeedLevel)
                        row.Reason = Loc.T("Cần đạt cấp ") + quest.NeedLevel + ".";
                    else if (log != null && log.WrongFaction(quest))
                        row.Reason = Loc.T("Nhiệm vụ của phe khác.");
                    else if (quest.Requires != null)
                        row.Reason = Loc.T("Phải xong \"") + quest.Requires.DisplayName + Loc.T("\" trước.");
                    else
                        row.Reason = Loc.T("Chưa nhận được.");
                    break;
                case QuestStatus.Available:
                    // An offered quest can only be taken at its giver; anywhere else the row is
                    // disabled and points to the giver.
                    if (isGiver) row.Enabled = true;
                    else row.Reason = Loc.T("Nhận ở ") + GiverName(quest) + ".";
                    break;
                case QuestStatus.InProgress:
                    // Accepted but not finished — still let them "talk" so they can see progress.
                    row.Enabled = true;
                    break;
                case QuestStatus.Ready:
                    if (isSubmitter) row.Enabled = true;
                    else { row.Enabled = true; row.Reason = ""; }
                    break;
            }
            return row;
        }

        static string GiverName(QuestDefinition quest)
        {
            NpcDefinition giver;
            // Falls back to the raw giver key when the catalog is not loaded or has no such NPC.
            return NpcCatalog.IsLoaded && NpcCatalog.Current.TryGet(quest.GiverKey, out giver) ? giver.DisplayName : quest.GiverKey;
        }
    }
}
