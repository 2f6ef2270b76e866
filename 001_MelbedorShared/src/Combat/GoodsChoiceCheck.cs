/*
 * Checks across the catalogs that every entry in a choose-one chest in the goods catalog has a key
 * found in the goods, weapon or item catalog, and that socket holes appear only on entries that
 * are not goods. It walks each goods definition, then each choice, then each entry. It stops at
 * the first problem and returns a message built from localized fragments. A null result means
 * every entry passed. All three catalogs must be parsed before this is called.
 */
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Kiểm chéo giữa các bảng: mỗi rương chọn-một có mọi món bên trong tồn tại ở một bảng nào đó.
    /// </summary>
    public static class GoodsChoiceCheck
    {
        /// <summary>Trả thông điệp vì sao sai, hoặc null nếu đủ.</summary>
        public static string Problem(GoodsCatalog goods, WeaponCatalog weapons, ItemCatalog items)
        {
            foreach (GoodsDefinition owner in goods.All())
            {
                // Goods with no use, or with a use of another kind, have no choice list, so they
                // are skipped.
                if (owner.Use == null || owner.Use.Kind != GoodsUseKind.Choice)
                {
                    continue;
                }

                foreach (GoodsChoice choice in owner.Use.Choices)
                {
                    foreach (GoodsChoiceItem entry in choice.Items)
                    {
                        GoodsDefinition asGoods;
                        WeaponDefinition asWeapon;
                        ItemDefinition asItem;
                        // The lookups run in the order goods, weapons, items and stop at the first
                        // hit. A key found in goods therefore counts as goods, even if a weapon
                        // has the same key, and is then refused holes below.
                        bool isGoods = goods.TryGet(entry.Key, out asGoods);
                        bool known = isGoods
                            || weapons.TryGet(entry.Key, out asWeapon)
                            || items.TryGet(entry.Key, out asItem);
                        if (!known)
                        {
                            return "config/goods.json" + Loc.T(": rương \"") + owner.Key + Loc.T("\" có món \"") + entry.Key + Loc.T("\" không có trong bảng nào");
                        }

                        if (isGoods && entry.Holes.Length > 0)
                        {
                            return "config/goods.json" + Loc.T(": rương \"") + owner.Key + Loc.T("\" đặt \"holes\" cho \"") + entry.Key + Loc.T("\" — lỗ khảm chỉ có ở trang bị");
                        }
                    }
                }
            }

            return null;
        }
    }
}
