using System;
using System.Collections.Generic;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Protocol;

namespace Melbedor.Shared.Npcs
{
    /// <summary>
    /// Trao đổi chéo nhóm: các món cùng nhóm phẩm chất, cùng cấp, cùng kiểu và cùng tên
    /// tạo thành một dãy bậc sức mạnh.
    /// </summary>
    public static class MaterialExchange
    {
        /// <summary>
        /// Bảng bậc của một món, SẮP TĂNG DẦN theo sức mạnh: mọi món cùng nhóm phẩm chất,
        /// cùng cấp, cùng kiểu, cùng tên (trang bị thì cùng cả ô). Không thấy món — bảng rỗng.
        /// </summary>
        public static List<ExchangeTier> TiersOf(ItemKind kind, ushort itemId, string qualityKey, WeaponCatalog weapons, ItemCatalog items)
        {
            // Each pair holds a score and an item id. The start item is part of its own family
            // only when its quality key equals qualityKey.
            var family = new List<KeyValuePair<long, ushort>>();
            if (kind == ItemKind.Weapon)
            {
                WeaponDefinition start;
                if (weapons == null || !weapons.TryGetById(itemId, out start))
                {
                    return new List<ExchangeTier>();
                }
                foreach (WeaponDefinition w in weapons.All())
                {
                    if (w.Quality.Key == qualityKey && w.NeedLevel == start.NeedLevel && w.Type == start.Type && w.DisplayName == start.DisplayName)
                    {
                        family.Add(new KeyValuePair<long, ushort>(Score(w), w.Id));
                    }
                }
            }
            else if (kind == ItemKind.Armor)
            {
                ItemDefinition start;
                if (items == null || !items.TryGetById(itemId, out start))
                {
                    return new List<ExchangeTier>();
                }
                foreach (ItemDefinition a in items.All())
                {
                    if (a.Quality.Key == qualityKey && a.NeedLevel == start.NeedLevel && a.Slot == start.Slot && a.Type == start.Type && a.DisplayName == start.DisplayName)
                    {
                        family.Add(new KeyValuePair<long, ushort>(Score(a), a.Id));
                    }
                }
            }
            // This is an insertion sort by score. It is stable, so items with equal scores keep
            // their catalog order.
            for (int i = 1; i < family.Count; i++)
            {
                int j = i;
                while (j > 0 && family[j].Key < family[j - 1].Key)
                {
                    KeyValuePair<long, ushort> t = family[j]; family[j] = family[j - 1]; family[j - 1] = t;
                    j--;
                }
            }
            var tiers = new List<ExchangeTier>(family.Count);
            // TierWeights must return at least family.Count weights.
            int[] weights = MaterialExchangeRules.TierWeights(family.Count);
            for (int i = 0; i < family.Count; i++)
            {
                // The bonus is measured against the weakest tier. For example, a weakest score of
                // 200 and a score of 250 gives 25. A weakest score of 0 or less makes every bonus
                // 0.
                long weakest = family[0].Key;
                tiers.Add(new ExchangeTier
                {
                    ItemId = family[i].Value,
                    BonusPercent = weakest <= 0 ? 0 : (int)Math.Round((family[i].Key - weakest) * 100.0 / weakest),
                    Weight = weights[i],
                });
            }
            return tiers;
        }

        /// <summary>
        /// Bảng bậc để bốc ngẫu nhiên: như <see cref="TiersOf"/>, nhưng món từ cấp 75 trở lên
        /// (khi nhóm có từ hai bậc) bỏ bậc cao nhất và dùng tỉ lệ khóa.
        /// </summary>
        public static List<ExchangeTier> RandomTiersOf(ItemKind kind, ushort itemId, string qualityKey, WeaponCatalog weapons, ItemCatalog items)
        {
            List<ExchangeTier> full = TiersOf(kind, itemId, qualityKey, weapons, items);
            // The level is taken from the given item, not from the tier being dropped.
            if (full.Count >= 2 && NeedLevelOf(kind, itemId, weapons, items) >= 75)
            {
                // Dropping the top tier leaves at least one tier.
                full.RemoveAt(full.Count - 1);
                int[] locked = MaterialExchangeRules.LockedTierWeights(full.Count);
                for (int i = 0; i < full.Count; i++)
                {
                    // The entry is read, changed and written back, so the new weight holds even if
                    // ExchangeTier is a value type.
                    ExchangeTier t = full[i];
                    t.Weight = locked[i];
                    full[i] = t;
                }
            }
            return full;
        }

        /// <summary>
        /// Cấp của một món — theo VŨ KHÍ hay TRANG BỊ. Không thấy trả 0.
        /// </summary>
        internal static int NeedLevelOf(ItemKind kind, ushort itemId, WeaponCatalog weapons, ItemCatalog items)
        {
            WeaponDefinition weapon;
            if (kind == ItemKind.Weapon && weapons != null && weapons.TryGetById(itemId, out weapon))
            {
                return weapon.NeedLevel;
            }
            ItemDefinition armor;
            if (kind == ItemKind.Armor && items != null && items.TryGetById(itemId, out armor))
            {
                return armor.NeedLevel;
            }
            return 0;
        }

        /// <summary>
        /// Món có thuộc một nhóm bốc bậc ngẫu nhiên (có ưu đãi RandomTier cho nhóm phẩm chất
        /// của nó và ít nhất hai bậc) hay không. Không tìm thấy — false.
        /// bonusPercent: phần hơn bậc yếu nhất của chính món (xem <see cref="ExchangeTier.BonusPercent"/>).
        /// bestPercent: phần hơn của bậc CAO NHẤT trong nhóm.
        /// </summary>
        public static bool TryTierOf(ItemKind kind, ushort itemId, WeaponCatalog weapons, ItemCatalog items, out int bonusPercent, out int bestPercent)
        {
            bonusPercent = 0;
            bestPercent = 0;
            string qualityKey = null;
            WeaponDefinition weapon;
            ItemDefinition armor;
            if (kind == ItemKind.Weapon && weapons != null && weapons.TryGetById(itemId, out weapon)) qualityKey = weapon.Quality.Key;
            else if (kind == ItemKind.Armor && items != null && items.TryGetById(itemId, out armor)) qualityKey = armor.Quality.Key;
            if (qualityKey == null) return false;
            // Only offers marked RandomTier make a quality group count here.
            bool known = false;
            for (int i = 0; i < MaterialExchangeRules.Offers.Length; i++)
            {
                if (MaterialExchangeRules.Offers[i].RandomTier && MaterialExchangeRules.Offers[i].QualityKey == qualityKey) known = true;
            }
            if (!known) return false;
            List<ExchangeTier> tiers = TiersOf(kind, itemId, qualityKey, weapons, items);
            if (tiers.Count < 2) return false;
            // If itemId is not among the tiers, bonusPercent stays 0.
            for (int i = 0; i < tiers.Count; i++)
            {
                if (tiers[i].ItemId == itemId) bonusPercent = tiers[i].BonusPercent;
            }
            bestPercent = tiers[tiers.Count - 1].BonusPercent;
            return true;
        }

        /// <summary>
        /// Bốc một bậc theo tỉ lệ. <paramref name="roll"/> trong [0,1) — giá trị ngẫu nhiên
        /// do bên gọi đưa vào.
        /// </summary>
        public static ExchangeTier Pick(List<ExchangeTier> tiers, double roll)
        {
            // Weights are summed as int. roll in [0,1) puts target in [0, total).
            int total = 0;
            for (int i = 0; i < tiers.Count; i++) total += tiers[i].Weight;
            double target = roll * total;
            // For example, weights 60, 30, 10 and roll 0.75 give target 75. That passes the first
            // tier (75 ≥ 60), leaves 15, and picks the second. When every weight is 0, the last
            // tier is returned. An empty list throws.
            for (int i = 0; i < tiers.Count; i++)
            {
                if (target < tiers[i].Weight) return tiers[i];
                target -= tiers[i].Weight;
            }
            return tiers[tiers.Count - 1];
        }

        private static long Score(WeaponDefinition w)
        {
            // The first term is cast to long, so the whole sum is done in long and cannot overflow
            // int.
            return (long)w.MinAttack + w.MaxAttack + w.MagicMinDamage + w.MagicMaxDamage + w.Strength + w.Agility + w.Stamina + w.Intellect + w.Spirit + w.Lucky + w.PhysicalCriticalLevel + w.MagicCriticalLevel;
        }

        private static long Score(ItemDefinition a)
        {
            return (long)a.Defense + a.Strength + a.Agility + a.Stamina + a.Intellect + a.Spirit + a.Lucky + a.Hp + a.Mp + a.PhysicalCriticalLevel + a.MagicCriticalLevel + a.HitLevel + a.DuckLevel
                + a.Resistances.Sanctity + a.Resistances.Umbra + a.Resistances.Water + a.Resistances.Fire + a.Resistances.Soil;
        }
    }
}
