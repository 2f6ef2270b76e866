using System;
using System.Collections.Generic;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Protocol;

namespace Melbedor.Shared.Npcs
{
    /// <summary>
    /// Rèn Thần Bình: nâng một món truyền thuyết đang ở bậc ngay dưới đỉnh lên bậc cao nhất
    /// của nhóm, bằng mảnh Thần Bình.
    /// </summary>
    public static class ThanBinhForge
    {
        /// <summary>Mảnh Thần Bình.</summary>
        public const string MaterialKey = "ManhThanBinh";

        /// <summary>Nhóm phẩm chất rèn được.</summary>
        public const string QualityKey = "TruyenThuyet";

        public const int Cost = 1;

        /// <summary>Cấp tối thiểu để rèn Thần Bình.</summary>
        public const int MinLevel = 75;

        public static int CostFor(ItemKind kind)
        {
            return 1;
        }

        /// <summary>Kiểm tra một món có rèn Thần Bình được không; trả về bậc tiếp theo nếu được.</summary>
        public static ThanBinhCheck Check(ItemKind kind, ushort itemId, WeaponCatalog weapons, ItemCatalog items, out ushort targetId, out int cost)
        {
            targetId = 0;
            // Cost is set before any check, so callers get it even when the result is not Ok.
            cost = CostFor(kind);
            string qualityKey = null;
            WeaponDefinition weapon;
            ItemDefinition armor;
            if (kind == ItemKind.Weapon && weapons != null && weapons.TryGetById(itemId, out weapon))
            {
                qualityKey = weapon.Quality.Key;
            }
            else if (kind == ItemKind.Armor && items != null && items.TryGetById(itemId, out armor))
            {
                qualityKey = armor.Quality.Key;
            }
            // An item that is not found leaves qualityKey null and is reported as NotLegendary.
            if (qualityKey != QualityKey)
            {
                return ThanBinhCheck.NotLegendary;
            }
            // The level is checked before tiers are built, so an item below level 75 never reaches
            // the tier checks.
            if (MaterialExchange.NeedLevelOf(kind, itemId, weapons, items) < MinLevel)
            {
                return ThanBinhCheck.LevelTooLow;
            }
            List<ExchangeTier> tiers = MaterialExchange.TiersOf(kind, itemId, QualityKey, weapons, items);
            // A single-tier family, or an item already at the top, is AlreadyMax. This is tested
            // before NotNearMax.
            if (tiers.Count < 2 || tiers[tiers.Count - 1].ItemId == itemId)
            {
                return ThanBinhCheck.AlreadyMax;
            }
            // Chỉ bậc ngay dưới đỉnh mới lên được bậc đỉnh.
            if (tiers[tiers.Count - 2].ItemId != itemId)
            {
                return ThanBinhCheck.NotNearMax;
            }
            targetId = tiers[tiers.Count - 1].ItemId;
            return ThanBinhCheck.Ok;
        }
    }
}
