using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;

namespace Melbedor.Client.View.Screens
{
    /// <summary>
    /// Cái nhân vật đang sẽ thành, dựng lại ở màn chọn — y nguyên cách
    /// ResourceAssets dựng quần áo trong game. Trước đây người chơi tạo nhân
    /// vật mà không thấy mình mặc gì; thấy rồi mới biết Nguyệt Kiếm sĩ mặc áo
    /// hình gì.
    /// </summary>
    public static class AvatarPreview
    {
        /// <summary>
        /// Returns null until the catalog is loaded or when the faction key is unknown. An unknown
        /// class still gives a look with faction and sex but no gear. Null keys are treated as "".
        /// </summary>
        public static AvatarLook? Look(string factionKey, string baseClassKey, string sexKey)
        {
            if (!IdCatalog.IsLoaded) return null;
            IdCatalog catalog = IdCatalog.Current;
            IdEntry<FactionId> faction;
            if (!catalog.Factions.TryByKey(factionKey ?? "", out faction)) return null;
            AvatarLook look = new AvatarLook { Faction = faction.Id, Sex = SexNames.Parse(sexKey ?? "") };
            IdEntry<BaseClassId> baseClass;
            if (!catalog.BaseClasses.TryByKey(baseClassKey ?? "", out baseClass)) return new AvatarLook?(look);
            // Hình nhân vật lệch hẳn với chuỗi tấn công: tấn công mặc súng, đứng
            // yên không. Chọn Huyền Tôn mà mở ra một tay đao một tay súng thì
            // người ta không hiểu mình vừa chọn cái gì. Cho thấy cả hai tay.
            IdEntry<WeaponType> weapon;
            // An empty ShowcaseWeapon falls back to the class's starter weapon.
            string show = baseClass.ShowcaseWeapon.Length > 0 ? baseClass.ShowcaseWeapon : baseClass.StarterWeapon;
            if (catalog.Weapons.TryByKey(show, out weapon) && WeaponCatalog.IsLoaded)
            {
                WeaponDefinition def = BestWeapon(weapon.Id);
                if (def != null) look.WeaponItemId = def.Id;
            }
            if (ItemCatalog.IsLoaded)
            {
                ItemDefinition body = BestArmor(baseClass.ShowcaseArmor);
                if (body != null) look.ArmorItemId = body.Id;
            }
            // Lấy phát sáng này ra dễ trông hơn: cái ló lên thêm hạn chứ không
            // thay hình. Phải nhìn thấy được mới mong người ta tụ lại lên.
            GlowTier glow = TopGlow();
            if (glow != null)
            {
                // Glow is set only on parts that were actually chosen. An item id of 0 means no
                // item.
                if (look.WeaponItemId != 0) { look.WeaponGlowSprite = glow.WeaponSprite; look.WeaponGlowAnim = glow.WeaponAnim; }
                if (look.ArmorItemId != 0) { look.ArmorGlowSprite = glow.ArmorSprite; look.ArmorGlowAnim = glow.ArmorAnim; }
            }
            return look;
        }

        /// <summary>
        /// Món tốt nhất của loại ấy có hình mặc.
        /// </summary>
        private static WeaponDefinition BestWeapon(WeaponType type)
        {
            WeaponDefinition best = null;
            foreach (WeaponDefinition weapon in WeaponCatalog.Current.All())
            {
                // Only weapons with a sprite id above 0 are considered, since they must be
                // drawable on the body.
                if (weapon.Type.Type != type || weapon.SpriteId <= 0) continue;
                if (best == null || Better(weapon.Quality.Index, weapon.NeedLevel, best.Quality.Index, best.NeedLevel)) best = weapon;
            }
            return best;
        }

        private static ItemDefinition BestArmor(string armorType)
        {
            ItemDefinition best = null;
            foreach (ItemDefinition item in ItemCatalog.Current.All())
            {
                if (item.Slot.Key != "Ao" || item.SpriteId <= 0) continue;
                // An empty armorType accepts any body armor type.
                if (armorType.Length > 0 && (item.Type == null || item.Type.Key != armorType)) continue;
                // Ranking goes by quality, then required level, then defense. A full tie keeps the
                // item seen first in the catalog.
                if (best == null || Better(item.Quality.Index, item.NeedLevel, best.Quality.Index, best.NeedLevel)
                    || (item.Quality.Index == best.Quality.Index && item.NeedLevel == best.NeedLevel && item.Defense > best.Defense)) best = item;
            }
            return best;
        }

        private static bool Better(int quality, int level, int bestQuality, int bestLevel)
        {
            // The comparison is strict, so equal items never replace the current best.
            return quality > bestQuality || (quality == bestQuality && level > bestLevel);
        }

        /// <summary>Bậc cao nhất, để lúc mở màn hình thì thấy cái đáng lấy.</summary>
        private static GlowTier TopGlow()
        {
            if (!Melbedor.Shared.Combat.GlowCatalog.IsLoaded) return null;
            GlowTier best = null;
            foreach (GlowTier tier in Melbedor.Shared.Combat.GlowCatalog.Current.Tiers)
                if (best == null || tier.Level > best.Level) best = tier;
            return best;
        }
    }
}
