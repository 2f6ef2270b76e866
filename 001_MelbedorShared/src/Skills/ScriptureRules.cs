/*
 * Stateless rules over a ScriptureCatalog and counts of opened nodes per meridian. They decide
 * whether the next node may be opened, what it costs, and which stat points and skills the opened
 * nodes give, and they include packing helpers for stored values. The caller supplies the opened
 * counts for this meridian and the other one. SkillBookRules separately totals points from the
 * book slots.
 */
using System.Collections.Generic;
using Melbedor.Shared.Combat;

namespace Melbedor.Shared.Skills
{
    /// <summary>Luật mở ô, giá và chỉ số cộng thêm của các mạch.</summary>
    public static class ScriptureRules
    {
        /// <summary>
        /// Also the cap ScriptureCatalog.Parse applies to the number of meridians.
        /// </summary>
        public const int MeridianSlots = 2;
        /// <summary>
        /// Whole tiers completed; for example, 25 opened nodes give 2.
        /// </summary>
        public static int CompletedTiers(int opened) { return opened / 10; }

        public static MeridianOpenCheck CanOpen(ScriptureCatalog catalog, int level, int opened,
            int otherOpened)
        {
            // The checks run in this order, so a low level is reported before a finished meridian.
            if (level < catalog.MinLevel) return MeridianOpenCheck.LevelTooLow;
            if (opened >= catalog.NodeCount) return MeridianOpenCheck.Finished;
            // The lead limit applies only when starting a new tier, including the first node. For
            // example, with MaxLead 1, opened 10 and other 0 gives lead 1 and is refused, while
            // other 10 allows it.
            if (opened % ScriptureCatalog.NodesPerTier == 0)
            {
                int lead = CompletedTiers(opened) - CompletedTiers(otherOpened);
                if (lead >= catalog.MaxLead) return MeridianOpenCheck.LeadExceeded;
            }
            return MeridianOpenCheck.Ok;
        }

        public static MeridianNodeCost NextCost(ScriptureCatalog catalog, int opened, int otherOpened)
        {
            // An out-of-range count gives the default cost: 0 cores, 0 books and no key.
            if (opened < 0 || opened >= catalog.NodeCount) return default;
            int tier = CompletedTiers(opened);
            int cores = catalog.Tiers[tier].Cores;
            // Only the last node of a tier (9, 19, and so on) costs books; every other node costs
            // cores only.
            if (opened % ScriptureCatalog.NodesPerTier != ScriptureCatalog.NodesPerTier - 1) return new MeridianNodeCost(cores, 0);
            // The ordinal counts completed tiers of both meridians. For example, opened 19 and
            // other 30 give tier 1 and ordinal 1 + 3 + 1 = 5, so the cost uses BooksFor(5) and the
            // tier-1 book key.
            int ordinal = CompletedTiers(opened) + CompletedTiers(otherOpened) + 1;
            return new MeridianNodeCost(cores, catalog.BooksFor(ordinal), catalog.BookGoodsFor(tier));
        }

        public static KeyValuePair<string, int> NodeBonus(ScriptureCatalog catalog, MeridianDefinition meridian, int node)
        {
            // The stat comes from the meridian's node list by position within the tier, and the
            // points from the tier. node must be below NodeCount or the tier lookup fails.
            return new KeyValuePair<string, int>(meridian.Nodes[node % ScriptureCatalog.NodesPerTier],
                catalog.Tiers[node / ScriptureCatalog.NodesPerTier].Points);
        }

        /// <summary>Cộng dồn chỉ số từ N ô đã mở.</summary>
        public static EquipmentStats Bonus(ScriptureCatalog catalog, MeridianDefinition meridian, int opened)
        {
            int strength = 0, agility = 0, stamina = 0, intellect = 0, spirit = 0, lucky = 0;
            int hit = 0, duck = 0;
            // Clamped, so a count past the end still sums only existing nodes; a negative count
            // sums nothing.
            if (opened > catalog.NodeCount) opened = catalog.NodeCount;
            for (int node = 0; node < opened; node++)
            {
                var bonus = NodeBonus(catalog, meridian, node);
                // Unknown names would be ignored here, but ReadNodes admits only StatFields.
                switch (bonus.Key)
                {
                    case "strength": strength += bonus.Value; break;
                    case "agility": agility += bonus.Value; break;
                    case "stamina": stamina += bonus.Value; break;
                    case "intellect": intellect += bonus.Value; break;
                    case "spirit": spirit += bonus.Value; break;
                    case "lucky": lucky += bonus.Value; break;
                    case "hitLevel": hit += bonus.Value; break;
                    case "duckLevel": duck += bonus.Value; break;
                }
            }
            return new EquipmentStats(0, MagicResistances.None,
                new Attributes(strength, agility, stamina, intellect, spirit, lucky), 0, 0, 0, 0, 0, 0, hit, duck);
        }

        public static bool CanUseClass(ScriptureCatalog catalog, string baseClassKey,
            IReadOnlyList<int> opened)
        {
            int i = MeridianIndexOf(catalog, baseClassKey);
            // Uses the first meridian with this base class, and opened is indexed in the catalog's
            // meridian order. At least one completed tier, which is 10 nodes, is required.
            return i >= 0 && i < opened.Count && CompletedTiers(opened[i]) >= 1;
        }

        /// <summary>-1 khi không mạch nào thuộc class này.</summary>
        public static int MeridianIndexOf(ScriptureCatalog catalog, string baseClassKey)
        {
            for (int i = 0; i < catalog.Meridians.Count; i++)
                if (catalog.Meridians[i].BaseClass == baseClassKey) return i;
            return -1;
        }

        /// <summary>Khi <paramref name="ownClass"/> đúng, mọi chỉ số nhân với
        /// <see cref="ScriptureCatalog.OwnClassScale"/>.</summary>
        public static EquipmentStats Bonus(ScriptureCatalog catalog, MeridianDefinition meridian, int opened, bool ownClass)
        {
            EquipmentStats books = Bonus(catalog, meridian, opened);
            int scale = ownClass ? catalog.OwnClassScale : 1;
            // Scale 1 returns the unscaled stats object as it is.
            if (scale == 1) return books;
            Attributes a = books.Bonus;
            // For example, 30 strength and 6 hit with scale 2 become 60 and 12.
            return new EquipmentStats(0, MagicResistances.None,
                new Attributes(a.Strength * scale, a.Agility * scale, a.Stamina * scale, a.Intellect * scale, a.Spirit * scale, a.Lucky * scale),
                0, 0, 0, 0, 0, 0, books.HitLevel * scale, books.DuckLevel * scale);
        }

        /// <summary>Chiêu đã mở theo số tầng mở (mỗi tầng = 10 nút cùng tầng).</summary>
        public static IEnumerable<int> UnlockedSkills(MeridianDefinition meridian, int opened)
        {
            int tiers = CompletedTiers(opened);
            // For example, opened 25 yields the first two skills; the count is also capped by the
            // length of the skill list.
            for (int i = 0; i < tiers && i < meridian.Skills.Count; i++) yield return meridian.Skills[i];
        }

        public static readonly string[] ArmorMemoSlotKeys = { "Mu", "Ao", "Gang", "Giay" };

        /// <summary>skillId lưu trữ = <c>StoredIdBase</c> + node.</summary>
        public const int StoredIdBase = 900000100;
        /// <summary>
        /// Covers ten consecutive ids, from the base through base + 9.
        /// </summary>
        public static bool IsStoredId(int skillId) { return skillId >= StoredIdBase && skillId <= StoredIdBase + 9; }

        public const int ActiveRoleSlot = 9;
        public const int HomeWeaponSlot = 2;
        public const int SwapWeaponSlot = 3;
        public const int ArmorMemoSlot = 4;
        /// <summary>Hai vũ khí gộp vào một ô:
        /// home_id | home_bound&lt;&lt;15 | swap_id&lt;&lt;16.</summary>
        public const int ArmorMemoMaxId = 32767;
        public static int PackArmorMemo(int homeId, bool homeBound, int swapId)
        {
            // Returns 0 when either id is not positive or does not fit in 15 bits; 0 decodes as
            // home 0 and swap 0.
            if (homeId <= 0 || swapId <= 0 || homeId > ArmorMemoMaxId || swapId > ArmorMemoMaxId) return 0;
            // The low 15 bits hold the home id, bit 15 the bound flag and bits 16 to 30 the swap
            // id. For example, home 5, bound, swap 7 gives 5 | 0x8000 | 7 << 16 = 491525.
            return (homeId | (homeBound ? ArmorMemoBoundBit : 0)) | swapId << 16;
        }
        public static int ArmorMemoHome(int memo) { return memo & ArmorMemoMaxId; }
        public static bool ArmorMemoBound(int memo) { return (memo & ArmorMemoBoundBit) != 0; }
        /// <summary>
        /// Shifts, then masks, to undo the packing; 491525 decodes as home 5, bound true, swap 7.
        /// </summary>
        public static int ArmorMemoSwap(int memo) { return (memo >> 16) & ArmorMemoMaxId; }
        const int ArmorMemoBoundBit = 0x8000;
    }

    /// <summary>Điểm sách từ các khay; đủ khay thì cộng thêm thưởng bộ nhỏ nhất.</summary>
    public static class SkillBookRules
    {
        /// <summary>Số khay sách.</summary>
        public const int SlotCount = 5;
        /// <summary>skillId lưu trữ = <c>StoredSkillIdBase</c> + khay (0..4).</summary>
        public const int StoredSkillIdBase = 900000000;
        /// <summary>
        /// Five ids, from the base through base + 4, one per slot.
        /// </summary>
        public static bool IsStoredSlot(int skillId) { return skillId >= StoredSkillIdBase && skillId < StoredSkillIdBase + SlotCount; }

        public static int BonusPoints(GoodsCatalog catalog, IReadOnlyList<ushort> slots)
        {
            // Null inputs give 0 rather than throwing.
            if (catalog == null || slots == null) return 0;
            int total = 0, opened = 0, minimumBonus = int.MaxValue;
            for (int i = 0; i < slots.Count; i++)
            {
                GoodsDefinition item;
                // Empty slots (0), ids missing from the catalog and goods without Book data are
                // skipped and do not count as filled.
                if (slots[i] != 0 && catalog.TryGetById(slots[i], out item) && item.Book != null)
                {
                    total += item.Book.Points;
                    opened++;
                    // Tracks the smallest set bonus among the counted books.
                    if (item.Book.SetBonus < minimumBonus) minimumBonus = item.Book.SetBonus;
                }
            }
            // For example, five books of 10 points with set bonuses 4, 6, 8, 5 and 7 give 50 + 4 =
            // 54, while four books give only 40. int.MaxValue is never added, because reaching
            // SlotCount means at least one book was counted.
            return opened >= SlotCount ? total + minimumBonus : total;
        }
    }
}
