/*
 * Builds a read-only picture of the scripture meridians for the UI from the catalog, the player's
 * opened counts, level, faction, roles and bag counts. Rebuild sets the board-wide fields, works
 * out one class-switch block reason shared by every meridian, and then fills one view per catalog
 * meridian in a fixed order: class, next node, switch state, total bonus and skills. FillSwitch
 * reads the Role and InUse that FillClass has just set, and FillNext reads the book name and goods
 * counter stored at the top of Rebuild. Describe separately turns a server result code into a
 * message.
 */
using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Skills;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// Tàng Kinh Các, as the client reads it. There is one view per meridian of the catalog. Each view holds its
    /// opening progress, the next node with its bonus, cost and whatever blocks it, and the class its school
    /// unlocks for the player's faction. It also holds the meridian's skills by tier. The board is rebuilt from
    /// the catalog and the player's state on every call.
    /// </summary>
    public sealed class ScriptureBoard
    {
        /// <summary>
        /// A fresh view is made for each meridian on every Rebuild. Its strings start as "", so the
        /// later Length == 0 checks on OpenBlocked and SwitchBlocked mean "nothing blocks" unless a
        /// reason was written.
        /// </summary>
        public sealed class MeridianView
        {
            public int Index;
            public RoleId Role;                  // first role of this school for the player's faction
            public int Opened;                   // huyệt opened on this mạch
            public int NodeCount;
            public int CompletedTiers;
            public int TierCount;
            public int NextTier;                 // 1-based tier not yet finished, 0 when finished
            public int NextNode;                 // 1-based node inside that tier, 0 when finished
            public bool NextIsBreakthrough;
            public int NeedCores;
            public int NeedBooks;
            public int HaveBooks;
            public bool CanOpen;                 // the next node can be opened now
            public bool InUse;
            public bool CanSwitch;               // tier 1 done, not in use, nothing blocking the change
            public string Name = "";
            public string ClassName = "";
            public string NextBonus = "";
            public string NeedBookName = "";
            public string OpenBlocked = "";
            public string SwitchBlocked = "";
            public string TotalBonus = "";       // what the nodes opened so far give
            public readonly List<SkillRow> Skills = new List<SkillRow>();
        }

        /// <summary>
        /// One row per tier of a meridian's skill list. Tier is 1-based, and a row counts as
        /// unlocked once that many tiers are completed.
        /// </summary>
        public struct SkillRow
        {
            public int Id;
            public string Name;
            public int Tier;
            public bool Unlocked;
            public bool Active;
        }

        /// <summary>
        /// Counts carried goods by their string key and may hand back a display name for them. Without a counter
        /// the board keeps the book count it was given.
        /// </summary>
        public delegate int GoodsCounter(string key, out string displayName);

        /// <summary>
        /// Cleared at the start of each Rebuild, so views from an earlier call never linger.
        /// </summary>
        readonly List<MeridianView> _meridians = new List<MeridianView>();
        /// <summary>
        /// Kept from the last Rebuild so that the instance method FillNext can count the book goods
        /// without another parameter.
        /// </summary>
        GoodsCounter _countGoods;

        public IReadOnlyList<MeridianView> Meridians => _meridians;
        /// <summary>
        /// False when either the catalog or the opened counts are null. MinLevel, LevelTooLow, the
        /// class fields and the home fields are set only past that check, so they keep their values
        /// from the last call that had both.
        /// </summary>
        public bool Available { get; private set; }
        public int MinLevel { get; private set; }
        public bool LevelTooLow { get; private set; }
        public bool UsingScriptureClass { get; private set; }
        public string HomeClassName { get; private set; }
        public bool CanGoHome { get; private set; }
        public string GoHomeBlocked { get; private set; }
        public int Cores { get; private set; }
        public int Books { get; private set; }
        public string CoreName { get; private set; }
        public string BookName { get; private set; }

        /// <summary>
        /// Gives every string property a value before the first Rebuild, so the UI never reads null
        /// names.
        /// </summary>
        public ScriptureBoard()
        {
            HomeClassName = "";
            GoHomeBlocked = "";
            CoreName = Loc.T("Nội Đan");
            BookName = Loc.T("Thiên Quỷ Thiên Thư");
        }

        /// <param name="catalog">The meridian catalog; without it, or without the opened counts, the board is
        /// unavailable.</param>
        public void Rebuild(ScriptureCatalog catalog, IdCatalog ids, IReadOnlyList<ushort> opened, int level, FactionId faction, RoleId activeRole, RoleId homeRole, int cooldownSeconds, bool inCombat, int cores, int books, SkillCatalog names = null, string coreName = null, string bookName = null, GoodsCounter countGoods = null)
        {
            _countGoods = countGoods;
            _meridians.Clear();
            Available = catalog != null && opened != null;
            Cores = cores;
            Books = books;
            // A null name keeps the current one, so a name passed once carries into later calls
            // that pass none.
            if (coreName != null)
            {
                CoreName = coreName;
            }

            if (bookName != null)
            {
                BookName = bookName;
            }

            // The board returns with no meridians, but Cores, Books and the names are already
            // updated.
            if (!Available)
            {
                return;
            }

            MinLevel = catalog.MinLevel;
            LevelTooLow = level < catalog.MinLevel;
            // A scripture class is in use only when some role is active and it is not the home
            // role.
            UsingScriptureClass = !activeRole.IsNone && activeRole != homeRole;
            HomeClassName = ids != null && !homeRole.IsNone ? ids.Roles.DisplayName(homeRole) : Loc.T("class gốc");

            // Combat takes precedence over the cooldown. For example, cooldown 12 out of combat
            // gives "chờ 12 giây nữa", and an empty string means nothing blocks a change.
            var switchBlocked = inCombat ? Loc.T("đang giao tranh") : cooldownSeconds > 0 ? Loc.T("chờ ") + cooldownSeconds + Loc.T(" giây nữa") : "";
            CanGoHome = UsingScriptureClass && switchBlocked.Length == 0;
            // When the player is already on the home class, the reason says so instead of the
            // combat or cooldown text.
            GoHomeBlocked = !UsingScriptureClass ? Loc.T("đang là class gốc") : switchBlocked;

            for (var i = 0; i < catalog.Meridians.Count; i++)
            {
                var meridian = catalog.Meridians[i];
                // A meridian past the end of the opened list counts as 0 opened.
                var mine = i < opened.Count ? (int)opened[i] : 0;
                // The best count among the other meridians feeds the lead limit and the cost rules
                // for this one.
                var other = OtherOpened(opened, i);

                var view = new MeridianView
                {
                    Index = i,
                    Name = meridian.Name,
                    Opened = mine,
                    NodeCount = catalog.NodeCount,
                    TierCount = catalog.TierCount,
                    CompletedTiers = ScriptureRules.CompletedTiers(mine)
                };

                // The order matters: FillSwitch needs the Role and InUse from FillClass. FillNext
                // must run before CanOpen is read by anything.
                FillClass(view, ids, meridian, faction, activeRole);
                FillNext(view, catalog, meridian, level, mine, other, cores, books);
                FillSwitch(view, switchBlocked);

                // The total bonus also takes whether this meridian's class is in use, so the same
                // count can read differently.
                view.TotalBonus = BonusText(ScriptureRules.Bonus(catalog, meridian, mine, view.InUse));
                for (var tier = 0; tier < meridian.Skills.Count; tier++)
                {
                    var skillId = meridian.Skills[tier];
                    SkillDefinition definition = null;
                    if (names != null)
                    {
                        names.TryGet(skillId, out definition);
                    }

                    // Without a skill catalog, or for an unknown id, the row falls back to "chiêu
                    // <id>" and is treated as active.
                    view.Skills.Add(new SkillRow
                    {
                        Id = skillId,
                        Name = definition != null ? definition.DisplayName : Loc.T("chiêu ") + skillId,
                        Tier = tier + 1,
                        Unlocked = tier < view.CompletedTiers,
                        Active = definition == null || definition.Active
                    });
                }

                _meridians.Add(view);
            }
        }

        /// <summary>
        /// Returns the highest opened count among every meridian except the given index, or 0 when
        /// there is no other. For example, [12, 30, 5] at index 0 gives 30.
        /// </summary>
        static int OtherOpened(IReadOnlyList<ushort> opened, int index)
        {
            var other = 0;
            for (var i = 0; i < opened.Count; i++)
            {
                if (i != index && opened[i] > other)
                {
                    other = opened[i];
                }
            }

            return other;
        }

        /// <summary>
        /// If there is no catalog, or the base class key is unknown, Role stays none and ClassName
        /// stays "". FillSwitch then reports that the faction has no class.
        /// </summary>
        static void FillClass(MeridianView view, IdCatalog ids, MeridianDefinition meridian, FactionId faction, RoleId activeRole)
        {
            if (ids == null)
            {
                return;
            }

            if (!ids.BaseClasses.TryByKey(meridian.BaseClass, out var baseClass))
            {
                return;
            }

            var roster = ids.RolesOf(faction, baseClass.Id);
            if (roster.Count > 0)
            {
                view.Role = roster[0].Role;
                view.ClassName = roster[0].DisplayName;
            }
            else
            {
                // A catalog without roles yet still draws the school itself, never a blank.
                view.ClassName = baseClass.DisplayName;
            }

            // Role must be set before it is compared, so a none role never counts as in use when
            // activeRole is also none.
            view.InUse = !view.Role.IsNone && view.Role == activeRole;
        }

        /// <summary>
        /// Tiers are taken as ten nodes each. For example, mine = 19 gives tier 2, node 10, which
        /// is a breakthrough, and mine = 20 gives tier 3, node 1. When every node is open, the Next
        /// and Need fields stay 0.
        /// </summary>
        void FillNext(MeridianView view, ScriptureCatalog catalog, MeridianDefinition meridian, int level, int mine, int other, int cores, int books)
        {
            if (mine < catalog.NodeCount)
            {
                view.NextTier = mine / 10 + 1;
                view.NextNode = mine % 10 + 1;
                view.NextIsBreakthrough = view.NextNode == 10;

                var bonus = ScriptureRules.NodeBonus(catalog, meridian, mine);
                view.NextBonus = StatName(bonus.Key) + " +" + bonus.Value;

                var cost = ScriptureRules.NextCost(catalog, mine, other);
                view.NeedCores = cost.Cores;
                view.NeedBooks = cost.Books;
            }

            // By default the board shows the book count and name it was given, which covers a
            // finished meridian and a missing counter.
            view.HaveBooks = books;
            view.NeedBookName = BookName;
            // When the cost names the book's goods key, count that key in the bag and show its name; without a
            // key or a counter the given count stands.
            var cost2 = mine < catalog.NodeCount ? ScriptureRules.NextCost(catalog, mine, other) : default(MeridianNodeCost);
            // A finished meridian uses the default cost, whose book key is null, so the counter is
            // never asked for it.
            if (cost2.BookGoods != null && _countGoods != null)
            {
                string bookName;
                view.HaveBooks = _countGoods(cost2.BookGoods, out bookName);
                if (bookName != null)
                {
                    view.NeedBookName = bookName;
                }
            }

            // The rule's own verdict comes first. Only when it allows opening are cores checked,
            // and then books, so a single shortfall is shown. For example, 3 cores against a need
            // of 5 gives "thiếu 2" plus the core name.
            switch (ScriptureRules.CanOpen(catalog, level, mine, other))
            {
                case MeridianOpenCheck.LevelTooLow:
                    view.OpenBlocked = Loc.T("cần cấp ") + catalog.MinLevel;
                    break;
                case MeridianOpenCheck.Finished:
                    view.OpenBlocked = Loc.T("đã mở hết");
                    break;
                case MeridianOpenCheck.LeadExceeded:
                    view.OpenBlocked = Loc.T("đã hơn mạch kia ") + catalog.MaxLead + Loc.T(" cấp — mở mạch kia trước");
                    break;
                default:
                    if (cores < view.NeedCores)
                    {
                        view.OpenBlocked = Loc.T("thiếu ") + (view.NeedCores - cores) + " " + CoreName;
                    }
                    else if (view.HaveBooks < view.NeedBooks)
                    {
                        view.OpenBlocked = Loc.T("thiếu ") + (view.NeedBooks - view.HaveBooks) + " " + view.NeedBookName;
                    }

                    break;
            }

            // Open is allowed exactly when no reason was written above.
            view.CanOpen = view.OpenBlocked.Length == 0;
        }

        /// <summary>
        /// The first match sets the reason: in use, then no role for the faction, then tier 1
        /// unfinished, then the shared combat or cooldown block.
        /// </summary>
        static void FillSwitch(MeridianView view, string switchBlocked)
        {
            if (view.InUse)
            {
                view.SwitchBlocked = Loc.T("đang dùng");
            }
            else if (view.Role.IsNone)
            {
                view.SwitchBlocked = Loc.T("tộc này chưa có class");
            }
            else if (view.CompletedTiers < 1)
            {
                // Only a finished first tier opens a class; a half mạch does not yet.
                view.SwitchBlocked = Loc.T("đột phá cấp mạch 1 để mở class");
            }
            else
            {
                view.SwitchBlocked = switchBlocked;
            }

            view.CanSwitch = view.SwitchBlocked.Length == 0;
        }

        /// <summary>
        /// Maps stat keys to display names. Unknown keys come back unchanged rather than blank.
        /// </summary>
        public static string StatName(string field)
        {
            switch (field)
            {
                case "strength": return Loc.T("Sức mạnh");
                case "agility": return Loc.T("Nhanh nhẹn");
                case "stamina": return Loc.T("Bền bỉ");
                case "intellect": return Loc.T("Trí tuệ");
                case "spirit": return Loc.T("Tinh thần");
                case "lucky": return Loc.T("May mắn");
                case "hitLevel": return Loc.T("Chính xác");
                case "duckLevel": return Loc.T("Né tránh");
                default: return field;
            }
        }

        /// <summary>
        /// Lists the stats in a fixed order joined by " · ". Values of zero or less are dropped, so
        /// a meridian with nothing opened gives "".
        /// </summary>
        static string BonusText(Melbedor.Shared.Combat.EquipmentStats stats)
        {
            var parts = new List<string>();
            var b = stats.Bonus;
            Add(parts, "strength", b.Strength);
            Add(parts, "agility", b.Agility);
            Add(parts, "stamina", b.Stamina);
            Add(parts, "intellect", b.Intellect);
            Add(parts, "spirit", b.Spirit);
            Add(parts, "lucky", b.Lucky);
            Add(parts, "hitLevel", stats.HitLevel);
            Add(parts, "duckLevel", stats.DuckLevel);
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Only positive values are added.
        /// </summary>
        static void Add(List<string> parts, string field, int value)
        {
            if (value > 0)
            {
                parts.Add(StatName(field) + " +" + value);
            }
        }

        /// <summary>Plain-language reading of the server's answer, for the shared line.</summary>
        public static string Describe(ScriptureResult result, string newSkillName)
        {
            // State is a plain refresh, so it shows no message. Ok reads newSkillName.Length, so
            // callers pass "" rather than null when no skill opened.
            switch (result)
            {
                case ScriptureResult.State: return "";
                case ScriptureResult.Ok:
                    return newSkillName.Length > 0 ? Loc.T("Đột phá thành công — mở chiêu «") + newSkillName + "»." : Loc.T("Thành công.");
                case ScriptureResult.Unavailable: return Loc.T("Máy chủ chưa mở Tàng Kinh Các.");
                case ScriptureResult.LevelTooLow: return Loc.T("Chưa đủ cấp để vào Tàng Kinh Các.");
                case ScriptureResult.Finished: return Loc.T("Mạch này đã mở hết huyệt.");
                case ScriptureResult.LeadExceeded: return Loc.T("Mạch này đã hơn mạch kia quá xa — mở mạch kia trước.");
                case ScriptureResult.NotEnoughCores: return Loc.T("Không đủ Nội Đan trong túi.");
                case ScriptureResult.NotEnoughBooks: return Loc.T("Không đủ sách đột phá trong túi.");
                case ScriptureResult.UnknownMeridian: return Loc.T("Mạch không hợp lệ.");
                case ScriptureResult.NotUnlocked: return Loc.T("Đột phá cấp mạch 1 rồi mới dùng được class này.");
                case ScriptureResult.SameClass: return Loc.T("Bạn đang dùng class này rồi.");
                case ScriptureResult.InCombat: return Loc.T("Đang giao tranh — thoát giao tranh rồi đổi class.");
                case ScriptureResult.OnCooldown: return Loc.T("Vừa đổi class — chờ thêm rồi thử lại.");
                case ScriptureResult.BagFull: return Loc.T("Túi không đủ ô cho đồ class mới không mặc được. Dọn túi rồi thử lại.");
                case ScriptureResult.Dead: return Loc.T("Hồi sinh rồi mới làm được.");
                case ScriptureResult.Busy: return Loc.T("Đang bận (giao dịch / thao tác khác). Thử lại sau giây lát.");
                default: return Loc.T("Không làm được lúc này. Không mất gì.");
            }
        }
    }
}
