using System.Collections.Generic;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Skills;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// The upgradeable skills of a character, grouped the way the panel lists them.
    ///
    /// Rebuilt whenever the character's level or points change. The skill list comes from
    /// <see cref="SkillCatalog.For"/> — this type adds only the presentation, ordering, and
    /// "can it be clicked now" logic, and owns no state of its own beyond the list it fills.
    /// </summary>
    public sealed class SkillBoard
    {
        /// <summary>Rows of the most recent rebuild, in the exact order the panel shows them.</summary>
        public IReadOnlyList<Row> Rows { get { return _rows; } }

        public int Count { get { return _rows.Count; } }

        /// <summary>
        /// The points available at the last rebuild, shown once in the header.
        /// </summary>
        public int SkillPoints { get; private set; }

        /// <summary>
        /// Name of the meridian set the board's scriptures belong to. Empty for the ordinary boards.
        /// </summary>
        public string MeridianName { get; private set; }

        private readonly List<Row> _rows = new List<Row>();

        /// <summary>
        /// One displayable skill row.
        /// </summary>
        public struct Row
        {
            public string Key;
            public int Id;
            public string Name;
            public bool Active;
            public int Rank;
            public int Level;
            public int MaxLevel;

            /// <summary>True when clicking the row will request the next level.</summary>
            public bool CanLearn;

            /// <summary>
            /// Why the row is not clickable — empty when it is. Shown alongside the skill rather than
            /// only as a disabled button, so the player learns what to fix instead of guessing.
            /// </summary>
            public string Blocked;

            public int NeedSkillPoint;
            public int NeedMoney;

            /// <summary>True for a scripture row, which is not learned with points or money.</summary>
            public bool Scripture;

            /// <summary>The meridian tier that teaches the scripture; 0 = none.</summary>
            public int MeridianTier;
        }

        public SkillBoard() { MeridianName = ""; }

        /// <summary>Drops every row AND the saved points, so a board never claims spendable points on
        /// the strength of rows that are about to go away.</summary>
        public void Clear()
        {
            _rows.Clear();
            SkillPoints = 0;
            MeridianName = "";
        }

        /// <summary>
        /// Rebuilds from a catalog. <paramref name="learned"/> is taken by reference and only read.
        /// </summary>
        public void Rebuild(SkillCatalog catalog, RoleId role, BaseClassId baseClass, IReadOnlyDictionary<int, int> learned, int skillPoints, long money, ScriptureCatalog scripture = null)
        {
            _rows.Clear();
            // Points are stored even when no catalog is given, so the header still shows them.
            SkillPoints = skillPoints;
            MeridianName = "";
            if (catalog == null) return;

            var skills = catalog.For(role, baseClass);
            for (int i = 0; i < skills.Count; i++)
            {
                var s = skills[i];
                int level = 0;
                // A skill absent from learned counts as level 0, so its next level is level 1.
                if (learned == null || !learned.TryGetValue(s.Id, out level)) level = 0;

                var row = new Row
                {
                    Key = s.Key,
                    Id = s.Id,
                    Name = s.DisplayName,
                    Active = s.Active,
                    Rank = s.Rank,
                    Level = level,
                    MaxLevel = s.MaxLevel,
                };

                // A scripture is never learned with skill points or money, so it never offers the
                // skill-point flow; the row says where it is opened instead.
                if (s.IsScripture)
                {
                    row.Scripture = true;
                    row.MeridianTier = TierOf(scripture, s.Id, out var scriptureMeridian);
                    // Each scripture found in a meridian overwrites the name, so the last one
                    // listed wins.
                    if (scriptureMeridian.Length > 0) MeridianName = scriptureMeridian;
                    // Always non-empty, so CanLearn stays false for every scripture.
                    row.Blocked = level > 0
                        ? Loc.T("đã mở")
                        : row.MeridianTier > 0
                            ? Loc.T("mở ở huyệt đột phá cấp mạch ") + row.MeridianTier
                            : Loc.T("mở ở Tàng Kinh Các");
                    _rows.Add(row);
                    continue;
                }

                // No row for the next level means the skill is at its maximum.
                var next = s.At(level + 1);
                if (next == null)
                {
                    row.Blocked = Loc.T("đã tối đa");
                }
                else
                {
                    var cost = s.CostToLearnNext(level);
                    row.NeedSkillPoint = cost.NeedSkillPoint;
                    row.NeedMoney = cost.NeedMoney;
                    // The cost is computed only when a next level exists.
                    row.Blocked = WhyBlocked(catalog, s, level, learned, skillPoints, money, cost);
                    row.CanLearn = row.Blocked.Length == 0;
                }

                _rows.Add(row);
            }

            // On a meridian board, ordinary rows come first, then the scriptures by meridian tier,
            // then the remaining scriptures by id. The ordinary boards keep the catalog's own order.
            if (MeridianName.Length > 0) _rows.Sort((a, b) => Order(a).CompareTo(Order(b)));
        }

        private static int Order(Row row)
        {
            if (!row.Scripture) return 0;
            // Ordinary rows key on 0, tiered scriptures on their tier, and the rest on 1000 plus
            // id modulo 1000, e.g. id 2517 gives 1517. Tiered rows lead only while the tier is
            // below 1000.
            return row.MeridianTier <= 0 ? 1000 + row.Id % 1000 : row.MeridianTier;
        }

        /// <summary>
        /// This scripture's tier inside the first meridian line that lists it — 0 when the skill is in
        /// none. Display data only.
        /// </summary>
        public static int TierOf(ScriptureCatalog scripture, int skillId, out string meridianName)
        {
            meridianName = "";
            if (scripture == null) return 0;
            for (int m = 0; m < scripture.Meridians.Count; m++)
            {
                var meridian = scripture.Meridians[m];
                for (int i = 0; i < meridian.Skills.Count; i++)
                    if (meridian.Skills[i] == skillId)
                    {
                        meridianName = meridian.Name;
                        // The tier is the 1-based position in the line, so the third skill listed
                        // is tier 3.
                        return i + 1;
                    }
            }
            return 0;
        }

        /// <summary>
        /// Names what stops this row right now, highest priority first: prerequisite, then points,
        /// then money. Empty when it can be learned.
        /// </summary>
        private static string WhyBlocked(SkillCatalog catalog, SkillDefinition skill, int level, IReadOnlyDictionary<int, int> learned, int skillPoints, long money, SkillLevel next)
        {
            // Only the first failing reason is returned.
            if (skill.RequiresSkillId != 0)
            {
                int haveLevel;
                // A prerequisite absent from learned counts as level 0.
                if (learned == null || !learned.TryGetValue(skill.RequiresSkillId, out haveLevel)) haveLevel = 0;
                if (haveLevel < skill.RequiresSkillLevel)
                {
                    // Falls back to the bare id when the prerequisite is not in the catalog.
                    string prereq = catalog.TryGet(skill.RequiresSkillId, out var p) ? p.DisplayName : Loc.T("chiêu ") + skill.RequiresSkillId;
                    return Loc.T("cần ") + prereq + Loc.T(" cấp ") + skill.RequiresSkillLevel;
                }
            }
            if (skillPoints < next.NeedSkillPoint)
                return Loc.T("thiếu ") + (next.NeedSkillPoint - skillPoints) + Loc.T(" điểm kỹ năng");
            if (money < next.NeedMoney)
                return Loc.T("thiếu ") + (next.NeedMoney - money) + Loc.T(" tiền");
            return "";
        }

        /// <summary>
        /// The detail-panel text for a skill at a level: mana, cooldown, range and whatever the table
        /// carries.
        /// </summary>
        public static string Describe(SkillDefinition skill, int level)
        {
            if (skill == null) return "";
            SkillLevel row = skill.At(level);
            // Unlearned rows show nothing.
            if (row == null || row.Unlearned) return "";

            var parts = new List<string>();
            if (row.ManaCost > 0) parts.Add(Round(row.ManaCost) + " MP");
            if (row.CooldownSeconds > 0) parts.Add(Loc.T("hồi ") + Round(row.CooldownSeconds) + "s");
            if (row.Distance > 0) parts.Add(Loc.T("tầm ") + Round(row.Distance));
            // A table sentence replaces the damage and healing parts here. Effect returns that
            // sentence on its own.
            if (row.Description.Length == 0)
            {
                // Without a table sentence, the weapon damage multiplier and healing are listed instead.
                if (row.WeaponDamageMultiplier > 0) parts.Add(Round(row.WeaponDamageMultiplier) + Loc.T("× sát thương vũ khí"));
                if (row.HealHp > 0) parts.Add(Loc.T("hồi ") + Round(row.HealHp) + " HP");
            }
            if (row.AreaOfEffect) parts.Add(Loc.T("diện rộng"));
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>The table's effect sentence at a level, or "" when it carries none.</summary>
        public static string Effect(SkillDefinition skill, int level)
        {
            // Level 0 or below is answered without a table lookup.
            if (skill == null || level <= 0) return "";
            SkillLevel row = skill.At(level);
            return row == null || row.Unlearned ? "" : row.Description;
        }

        private static string Round(double value)
        {
            // At most two decimals and no trailing zeros, in the current culture's format: 1.50
            // gives "1.5", 2.0 gives "2", 0.333 gives "0.33".
            return value.ToString("0.##");
        }
    }
}
