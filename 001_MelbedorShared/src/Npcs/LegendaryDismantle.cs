using System;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Protocol;

namespace Melbedor.Shared.Npcs
{
    /// <summary>
    /// Tháo trang bị truyền thuyết ra mảnh. Chỉ nhóm truyền thuyết mới tháo được;
    /// số mảnh tùy cấp của món và mức cường hóa.
    /// </summary>
    public static class LegendaryDismantle
    {
        /// <summary>Mảnh nhận được khi tháo.</summary>
        public const string MaterialKey = "ManhVoDiaCau";

        /// <summary>Nhóm phẩm chất tháo được.</summary>
        public const string QualityKey = "TruyenThuyet";

        /// <summary>Phần trăm của giá theo cấp được trả lại khi tháo.</summary>
        public const int BasePercent = 20;

        /// <summary>
        /// Nested chests are valued down to depth 3 (depths 0 through 3). Anything deeper is worth
        /// 0, so chests that contain each other still end.
        /// </summary>
        private const int MaxChestDepth = 3;

        /// <summary>Cấp tối thiểu để một món trong hộp quà được tính giá trị.</summary>
        public const int ChestMinItemLevel = 40;

        /// <summary>
        /// The table rows are [minimum level, unit]. The last row whose minimum is not above
        /// needLevel wins, so rows must be in ascending order. A level below the first row uses the
        /// first row's unit. For example, a unit of 50 gives 10, and a unit of 4 gives 0, which is
        /// raised to 1.
        /// </summary>
        public static int BaseFor(int needLevel)
        {
            int[][] table = MaterialExchangeRules.LegendaryCostByLevel;
            int unit = table[0][1];
            for (int i = 0; i < table.Length; i++)
            {
                if (needLevel >= table[i][0])
                {
                    unit = table[i][1];
                }
            }
            return Math.Max(1, unit * BasePercent / 100);
        }

        /// <summary>Số mảnh nhận được — số mảnh gốc theo cấp, cộng thêm theo phần nghìn cường hóa; ít nhất 1.</summary>
        public static int FragmentsFor(int needLevel, int enhancePermille)
        {
            // A negative permille counts as 0. For example, base 10 with permille 500 gives 10 ×
            // 1500 / 1000 = 15. The math is done in long and then clamped to int.
            long fragments = (long)BaseFor(needLevel) * (1000 + Math.Max(0, enhancePermille)) / 1000;
            return (int)Math.Max(1L, Math.Min(int.MaxValue, fragments));
        }

        /// <summary>Một món có thể tháo được không; trả kèm cấp của món.</summary>
        public static DismantleCheck Check(ItemKind kind, ushort itemId, WeaponCatalog weapons, ItemCatalog items, out int needLevel)
        {
            // needLevel stays 0 for an item that is not found. Only quality is checked; level does
            // not block dismantling.
            needLevel = 0;
            string quality = null;
            WeaponDefinition weapon;
            ItemDefinition armor;
            if (kind == ItemKind.Weapon && weapons != null && weapons.TryGetById(itemId, out weapon))
            {
                quality = weapon.Quality.Key;
                needLevel = weapon.NeedLevel;
            }
            else if (kind == ItemKind.Armor && items != null && items.TryGetById(itemId, out armor))
            {
                quality = armor.Quality.Key;
                needLevel = armor.NeedLevel;
            }

            if (quality != QualityKey)
            {
                return DismantleCheck.NotLegendary;
            }
            return DismantleCheck.Ok;
        }

        /// <summary>
        /// Số mảnh mà một hộp chọn quà truyền thuyết đáng giá: giá trị của lựa chọn thấp nhất
        /// (chỉ tính lựa chọn có giá trị), hộp lồng trong hộp được tính tiếp.
        /// 0 = hộp thường.
        /// </summary>
        public static int ChestFragments(GoodsDefinition chest, GoodsCatalog goods, WeaponCatalog weapons, ItemCatalog items)
        {
            return ChestValue(chest, goods, weapons, items, 0);
        }

        /// <summary>
        /// Giá trị một món trong hộp quà: từ <see cref="ChestMinItemLevel"/> trở lên trị giá
        /// bằng số mảnh gốc theo cấp, dưới đó 0.
        /// </summary>
        private static int ChestItemValue(int needLevel)
        {
            if (needLevel < ChestMinItemLevel)
            {
                return 0;
            }
            return BaseFor(needLevel);
        }

        private static int ChestValue(GoodsDefinition chest, GoodsCatalog goods, WeaponCatalog weapons, ItemCatalog items, int depth)
        {
            // A chest that is missing, not legendary, or nested too deep is worth 0.
            if (chest == null || depth > MaxChestDepth || chest.Quality == null || chest.Quality.Key != QualityKey)
            {
                return 0;
            }
            if (chest.Use == null || chest.Use.Kind != GoodsUseKind.Choice || chest.Use.Choices == null)
            {
                return 0;
            }
            // worst keeps the smallest positive choice value. Choices worth 0 are ignored, so a
            // chest with no valued choice returns 0.
            int worst = 0;
            foreach (GoodsChoice choice in chest.Use.Choices)
            {
                long value = 0;
                foreach (GoodsChoiceItem entry in choice.Items)
                {
                    GoodsDefinition inner;
                    WeaponDefinition w;
                    ItemDefinition a;
                    int unit = 0;
                    // Keys are looked up in goods first, then weapons, then items. A goods key
                    // hides a weapon or item with the same key.
                    if (goods != null && goods.TryGet(entry.Key, out inner))
                    {
                        unit = ChestValue(inner, goods, weapons, items, depth + 1);
                    }
                    else if (weapons != null && weapons.TryGet(entry.Key, out w))
                    {
                        unit = ChestItemValue(w.NeedLevel);
                    }
                    else if (items != null && items.TryGet(entry.Key, out a))
                    {
                        unit = ChestItemValue(a.NeedLevel);
                    }
                    // A count below 1 is counted as 1.
                    value += (long)unit * Math.Max(1, entry.Count);
                }
                if (value > 0)
                {
                    int capped = (int)Math.Min(int.MaxValue, value);
                    if (worst == 0 || capped < worst)
                    {
                        worst = capped;
                    }
                }
            }
            return worst;
        }
    }
}
