/*
 * Turns a shop's stock entries into ShelfItem rows by looking each item up in the weapon, armour
 * or goods catalogues, then tagging it with a group, section number, title, level, quality and an
 * unfit flag. Build chains the steps: it runs Describe on every entry, keeps the rows that Passes
 * accepts, then runs Arrange, which sorts with Compare. Armour, jewelry and goods sections start
 * at fixed bases, so sorting on section keeps rows of one kind together. Available runs the same
 * Describe pass without usability checks, to list the groups and quality keys the stock actually
 * contains.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// Joins a shop's stock with the static catalogues into displayable, ordered rows.
    /// </summary>
    public static class ShopShelf
    {
        /// <summary>
        /// The three weapon specialty codes.
        /// </summary>
        public const string PhoThong = "PhoThong";

        public const string UuTu = "UuTu";
        public const string TinhXao = "TinhXao";

        /// <summary>
        /// Armour slot i gets section 1000 + i, every unmatched armour piece shares 2000, and all
        /// goods share 3000. Weapon sections come from the weapon type value.
        /// </summary>
        private const int WeaponBase = 0;
        private const int ArmourBase = 1000;
        private const int JewelryBase = 2000;
        private const int GoodsBase = 3000;

        /// <summary>
        /// Entries are described in list order, and each position is passed on as Entry so Compare
        /// has a final tie-breaker. A null list yields an empty result.
        /// </summary>
        public static List<ShelfItem> Describe(
            IList<ShopEntry> entries,
            Func<WeaponType, bool> canHold,
            Func<ItemDefinition, bool> canWear = null)
        {
            var list = new List<ShelfItem>();
            if (entries == null) return list;
            for (int i = 0; i < entries.Count; i++)
                list.Add(Describe(i, entries[i], canHold, canWear));
            return list;
        }

        public static ShelfItem Describe(
            int index,
            ShopEntry entry,
            Func<WeaponType, bool> canHold,
            Func<ItemDefinition, bool> canWear = null)
        {
            // A QualityRank of -1 with an empty QualityKey means "no quality". Available skips
            // negative ranks, and a non-empty quality filter in Passes rejects such rows.
            var item = new ShelfItem { Entry = index, Id = entry.ItemId, QualityRank = -1, QualityKey = "" };

            if (entry.Kind == ItemKind.Weapon)
            {
                // With no stats for the id, the row still shows in section 0 under the generic
                // title and is never flagged unfit.
                var weapon = View.World.ItemStatsText.Weapon(entry.ItemId);
                item.Group = ShelfGroup.Weapon;
                item.Section = 0;
                item.SectionTitle = Loc.T("Vũ khí");
                if (weapon != null)
                {
                    item.Section = weapon.Type.Type.Value;
                    item.SectionTitle = Loc.T("Vũ khí · ") + weapon.Type.DisplayName;
                    item.NeedLevel = weapon.NeedLevel;
                    if (weapon.Quality != null)
                    {
                        item.QualityRank = weapon.Quality.Index;
                        item.QualityKey = weapon.Quality.Key;
                    }
                    // A null canHold leaves every weapon usable.
                    item.Unfit = canHold != null && !canHold(weapon.Type.Type);
                }
                return item;
            }

            if (entry.Kind == ItemKind.Armor)
            {
                var armour = View.World.ItemStatsText.Armor(entry.ItemId);
                item.Group = ShelfGroup.Jewelry;
                item.Section = JewelryBase;
                item.SectionTitle = Loc.T("Trang sức");
                if (armour != null)
                {
                    // A missing slot, or a key outside ArmourSlots, leaves slot at -1, so the
                    // piece stays in the jewelry group at section 2000. For example, "Ao" is index
                    // 1 and lands in section 1001.
                    int slot = armour.Slot == null ? -1 : Array.IndexOf(ArmourSlots, armour.Slot.Key);
                    if (slot >= 0)
                    {
                        item.Group = ShelfGroup.Armour;
                        item.Section = ArmourBase + slot;
                        item.SectionTitle = Loc.T("Giáp · ") + armour.Slot.DisplayName;
                    }
                    item.NeedLevel = armour.NeedLevel;
                    if (armour.Quality != null)
                    {
                        item.QualityRank = armour.Quality.Index;
                        item.QualityKey = armour.Quality.Key;
                    }
                    item.Unfit = canWear != null && !canWear(armour);
                }
                return item;
            }

            item.Group = ShelfGroup.Goods;
            item.Section = GoodsBase;
            item.SectionTitle = Loc.T("Vật phẩm");
            // Price is copied only for goods.
            item.Price = entry.Price;
            item.GoodsLine = 2;
            if (GoodsCatalog.IsLoaded
                && GoodsCatalog.Current.TryGetById(entry.ItemId, out var goods)
                && goods.Use != null
                && goods.Use.Kind == GoodsUseKind.Recover)
            {
                item.GoodsLine = goods.Use.Hp <= 0 ? 1 : 0;
            }
            return item;
        }

        /// <summary>
        /// The four armour slot keys, head to boots. Any other slot is shelved as jewelry.
        /// </summary>
        private static readonly string[] ArmourSlots = { "Mu", "Ao", "Gang", "Giay" };

        /// <summary>
        /// Orders a result list in place: section, then required level, then quality (best first),
        /// then price.
        /// </summary>
        public static void Arrange(List<ShelfItem> items)
        {
            // List.Sort is a non-stable introsort, so ties beyond these keys still need a total order,
            // otherwise the shelf reshuffles on every refresh.
            items.Sort(Compare);
        }

        public static int Compare(ShelfItem a, ShelfItem b)
        {
            // Keys apply in order: section, required level, quality rank ascending, goods line,
            // price, id, then entry index. Entry is unique within one Describe call, so two rows
            // never compare equal. For example, two HP potions at the same level and rank, priced
            // 50 and 20, sort with the 20 one first.
            int c = a.Section.CompareTo(b.Section);
            if (c != 0) return c;
            c = a.NeedLevel.CompareTo(b.NeedLevel);
            if (c != 0) return c;
            c = a.QualityRank.CompareTo(b.QualityRank);
            if (c != 0) return c;
            c = a.GoodsLine.CompareTo(b.GoodsLine);
            if (c != 0) return c;
            if (a.GoodsLine < 2)
            {
                c = a.Price.CompareTo(b.Price);
                if (c != 0) return c;
            }
            c = a.Id.CompareTo(b.Id);
            if (c != 0) return c;
            return a.Entry.CompareTo(b.Entry);
        }

        /// <summary>True if an item passes the group and quality filters. Empty quality = any.</summary>
        public static bool Passes(ShelfItem item, ShelfGroup group, string quality)
        {
            // ShelfGroup.All turns the group filter off.
            if (group != ShelfGroup.All && item.Group != group) return false;
            // A non-empty quality must match exactly, so rows without a quality key drop out.
            if (!string.IsNullOrEmpty(quality) && item.QualityKey != quality) return false;
            return true;
        }

        /// <summary>
        /// The filter values actually present in a stock list, so the UI offers only options that lead
        /// somewhere. Quality values come back best first.
        /// </summary>
        public static void Available(IList<ShopEntry> entries, List<ShelfGroup> groups, List<string> qualities)
        {
            groups.Clear();
            qualities.Clear();
            // Usability callbacks are null here because only groups and qualities matter.
            var items = Describe(entries, null);
            var presentGroups = new[] { ShelfGroup.Weapon, ShelfGroup.Armour, ShelfGroup.Jewelry, ShelfGroup.Goods };
            // The outer loop walks the fixed group order, so groups come out as Weapon, Armour,
            // Jewelry, Goods whatever the stock order. The break stops at the first matching item.
            for (int i = 0; i < presentGroups.Length; i++)
                for (int j = 0; j < items.Count; j++)
                    if (items[j].Group == presentGroups[i])
                    {
                        groups.Add(presentGroups[i]);
                        break;
                    }
            // Keying a SortedDictionary on rank yields ranks in ascending order, and the first key
            // seen for a rank is kept. For example, ranks 3, 1, 3 give two values: rank 1's key,
            // then rank 3's.
            var ranked = new System.Collections.Generic.SortedDictionary<int, string>();
            for (int i = 0; i < items.Count; i++)
                if (items[i].QualityRank >= 0 && !ranked.ContainsKey(items[i].QualityRank))
                    ranked[items[i].QualityRank] = items[i].QualityKey;
            qualities.AddRange(ranked.Values);
        }

        /// <summary>
        /// Convenience: describe + filter + arrange in one call.
        ///
        /// <paramref name="canHold"/> and <paramref name="canWear"/> decide the "cannot use" flag.
        /// Pass null and nothing is flagged.
        /// </summary>
        public static List<ShelfItem> Build(
            IList<ShopEntry> entries,
            Func<WeaponType, bool> canHold,
            ShelfGroup group,
            string quality,
            Func<ItemDefinition, bool> canWear = null)
        {
            // Filtering before arranging means only the shown rows get sorted. The shown list is
            // pre-sized to the full count.
            var all = Describe(entries, canHold, canWear);
            var shown = new List<ShelfItem>(all.Count);
            for (int i = 0; i < all.Count; i++)
                if (Passes(all[i], group, quality)) shown.Add(all[i]);
            Arrange(shown);
            return shown;
        }
    }
}
