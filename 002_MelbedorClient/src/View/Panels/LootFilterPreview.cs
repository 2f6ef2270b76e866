/*
 * Works out, for one inventory slot, whether a loot filter would sell it and what it would sell
 * for. Each method switches on the slot's item kind and looks the id up in the catalog for that
 * kind (armor, weapons, goods). Any other kind, an unloaded catalog or an unknown id gives false
 * or 0 rather than an error.
 */
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Items;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>Xem trước bộ lọc nhặt đồ: ô nào sẽ bị bán theo <see cref="LootFilter.Sells"/>
    /// và ô đó bán được bao nhiêu.</summary>
    public static class LootFilterPreview
    {
        public static bool WouldSell(LootFilter filter, SlotView slot, int level, RoleId role, BaseClassId baseClass)
        {
            // A missing or default filter never sells anything, so the preview shows no sales
            // until the player changes the filter.
            if (filter == null || filter.IsDefault || slot.IsEmpty) return false;
            // The id catalog is optional; null is passed on when it is not loaded.
            IdCatalog catalog = IdCatalog.IsLoaded ? IdCatalog.Current : null;
            switch (slot.Kind)
            {
                case ItemKind.Armor:
                    return ItemCatalog.IsLoaded && ItemCatalog.Current.TryGetById(slot.Id, out var equipment)
                        && filter.Sells(equipment, level, baseClass, catalog);
                case ItemKind.Weapon:
                    return WeaponCatalog.IsLoaded && WeaponCatalog.Current.TryGetById(slot.Id, out var weapon)
                        && filter.Sells(weapon, level, role, baseClass, catalog);
                case ItemKind.Goods:
                    return GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGetById(slot.Id, out var goods) && filter.Sells(goods);
                default:
                    return false;
            }
        }

        /// <summary>Giá bán của ô: đồ theo độ bền hiện tại, hàng hóa theo số lượng.</summary>
        public static long SellValue(SlotView slot)
        {
            switch (slot.Kind)
            {
                case ItemKind.Armor:
                    return ItemCatalog.IsLoaded && ItemCatalog.Current.TryGetById(slot.Id, out var equipment)
                        ? ShopRules.SellPrice(equipment.Price, slot.Durability, equipment.Durability) : 0;
                case ItemKind.Weapon:
                    return WeaponCatalog.IsLoaded && WeaponCatalog.Current.TryGetById(slot.Id, out var weapon)
                        ? ShopRules.SellPrice(weapon.Price, slot.Durability, weapon.Durability) : 0;
                case ItemKind.Goods:
                    return GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGetById(slot.Id, out var goods)
                        ? ShopRules.GoodsSellValue(goods, slot.Quantity) : 0;
                default:
                    return 0;
            }
        }
    }
}
