using System;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Protocol;

namespace Melbedor.Shared.Items
{
    /// <summary>
    /// Bộ lọc nhặt tự động: mỗi loại vật phẩm chọn được những mức phẩm bị bán thành tiền.
    ///
    /// Thuần dữ liệu. Mọi luật quyết định bán/giữ nằm ở <see cref="Sells(GoodsDefinition)"/>
    /// và các hàm cùng tên để client (hiển thị) và server (thực thi) dùng đúng một luật.
    /// </summary>
    public sealed class LootFilter
    {
        /// <summary>Định dạng lưu bộ lọc.</summary>
        public const int FormatVersion = 1;

        /// <summary>Số mức phẩm có cờ bán: 0 white, 1 blue, 2 purple, 3 orange.</summary>
        public const int SellableQualities = 4;

        /// <summary>Chỉ các mức phẩm dưới ngưỡng này mới chịu luật đồ không dùng được và chênh cấp;
        /// orange chỉ bán khi bật đúng bit của nó.</summary>
        public const int RuleQualities = 3;

        /// <summary>Mặt nạ bit của các mức phẩm có thể bật; bit cao hơn bị bỏ qua.</summary>
        private const int QualityMask = (1 << SellableQualities) - 1;

        /// <summary>Danh mục vật liệu.</summary>
        public const string MaterialCategory = "NguyenLieu";

        /// <summary>Danh mục đá quý.</summary>
        public const string GemCategory = "Ngoc";

        /// <summary>Danh mục thuốc hồi (HP/MP/nộ) — có cờ riêng, mặc định TẮT (xem SellPotions).</summary>
        public const string PotionCategory = "ThuocHoi";

        /// <summary>Cờ mức phẩm: bit i bật = bán khi gặp. 0 = không lọc gì.</summary>
        public int SellEquipment;

        /// <summary>Cờ mức phẩm của vật liệu.</summary>
        public int SellMaterials;

        /// <summary>Cờ mức phẩm của đá quý.</summary>
        public int SellGems;

        /// <summary>
        /// Thuốc hồi — true thì mọi thuốc hồi bán được đều bị bán, bất kể cờ mức phẩm.
        /// Mặc định false.
        /// </summary>
        public bool SellPotions;

        /// <summary>
        /// Bán trang bị mà nhân vật không dùng được (vũ khí nghề khác, giáp hệ khác).
        /// Mặc định false. Chỉ áp lên trang bị dưới <see cref="RuleQualities"/>.
        /// </summary>
        public bool SellUnusableEquipment;

        /// <summary>
        /// Ngưỡng chênh cấp: bán đồ có NeedLevel thấp hơn level nhân vật QUÁ mức này.
        /// 0 = tắt.
        /// </summary>
        public int SellBelowLevelGap;

        /// <summary>Ngưỡng mặc định (% tối đa) để tự động uống bình HP/MP.</summary>
        public const int DefaultPotionPercent = 30;

        /// <summary>Bước chỉnh ngưỡng uống bình.</summary>
        public const int PotionPercentStep = 5;

        /// <summary>Trần ngưỡng uống bình.</summary>
        public const int MaxPotionPercent = 90;

        /// <summary>Chặn ngưỡng về bội số 5 trong [0, 90].</summary>
        public static int ClampPotionPercent(int percent)
        {
            if (percent < 0) percent = 0;
            if (percent > MaxPotionPercent) percent = MaxPotionPercent;
            // Integer division rounds down to the step: 47 gives 45, -3 gives 0, 95 gives 90.
            return (percent / PotionPercentStep) * PotionPercentStep;
        }

        /// <summary>Mặc định: không lọc gì.</summary>
        public static LootFilter Default { get { return new LootFilter(); } }

        /// <summary>Bộ lọc không bán gì — trùng Default (không xét ngưỡng uống bình).</summary>
        public bool IsDefault
        {
            get
            {
                // Only bits 0..3 count, so stray high bits still read as default; the potion
                // percents are ignored here but not in SameAs.
                return (SellEquipment & QualityMask) == 0 && (SellMaterials & QualityMask) == 0 &&
                       (SellGems & QualityMask) == 0 && !SellPotions && !SellUnusableEquipment &&
                       SellBelowLevelGap == 0;
            }
        }

        /// <summary>Không bán gì — tên khác của <see cref="Default"/>.</summary>
        public static LootFilter KeepAll { get { return Default; } }

        /// <summary>Bộ lọc tiện: bán đồ white và thuốc hồi.</summary>
        public static LootFilter SellCommon
        {
            // Mask 1 is white only.
            get { return new LootFilter { SellEquipment = 1, SellMaterials = 1, SellGems = 1, SellPotions = true }; }
        }

        /// <summary>Bộ lọc tiện: bán trang bị white/blue, đồ không dùng được và đồ thấp hơn quá 10 cấp.</summary>
        public static LootFilter KeepGoodForMe
        {
            // Mask 3 is white and blue.
            get { return new LootFilter { SellEquipment = 3, SellUnusableEquipment = true, SellBelowLevelGap = 10 }; }
        }

        /// <summary>Bản sao.</summary>
        public LootFilter Clone() { return (LootFilter)MemberwiseClone(); }

        /// <summary>So sánh mọi thiết lập — client dùng chỗ này quyết có cần gửi lại.</summary>
        public bool SameAs(LootFilter other)
        {
            // Compares raw percents, so 47 and 45 differ here even though Encode stores both as
            // 45.
            return other != null &&
                   (SellEquipment & QualityMask) == (other.SellEquipment & QualityMask) &&
                   (SellMaterials & QualityMask) == (other.SellMaterials & QualityMask) &&
                   (SellGems & QualityMask) == (other.SellGems & QualityMask) &&
                   SellPotions == other.SellPotions &&
                   SellUnusableEquipment == other.SellUnusableEquipment &&
                   SellBelowLevelGap == other.SellBelowLevelGap &&
                   HpPotionPercent == other.HpPotionPercent &&
                   MpPotionPercent == other.MpPotionPercent;
        }

        /// <summary>
        /// Danh mục hàng hóa luôn được giữ: mọi danh mục ngoài vật liệu, đá quý và thuốc hồi.
        /// </summary>
        public static bool AlwaysKept(string categoryKey)
        {
            // Null differs from all three keys, so a null category counts as always kept.
            return categoryKey != MaterialCategory &&
                   categoryKey != GemCategory &&
                   categoryKey != PotionCategory;
        }

        /// <summary>
        /// Mức phẩm không có cờ bán nào nên luôn được giữ.
        /// </summary>
        public static bool QualityAlwaysKept(int qualityIndex)
        {
            return qualityIndex >= SellableQualities;
        }

        public bool SellsEquipment(int qualityIndex, int needLevel, int ownerLevel, bool usable, long sellPrice)
        {
            // An item with a zero or negative value is never sold, whatever flags are on.
            if (sellPrice <= 0) return false;
            // A missing quality (-1) or one from 4 upwards is always kept; this also keeps the
            // shift below in range.
            if (qualityIndex < 0 || QualityAlwaysKept(qualityIndex)) return false;
            // The quality bit is tested before the RuleQualities cut, so orange (3) is sold only
            // through its own bit.
            if ((SellEquipment & (1 << qualityIndex)) != 0) return true;
            if (qualityIndex >= RuleQualities) return false;
            if (SellUnusableEquipment && !usable) return true;
            // The comparison is strict: owner 50 with gap 10 sells an item needing level 39 (11
            // below) but keeps one needing 40 (10 below).
            if (SellBelowLevelGap > 0 && ownerLevel - needLevel > SellBelowLevelGap) return true;
            return false;
        }

        public bool SellsGoods(string categoryKey, int qualityIndex, bool sellable, long sellPrice)
        {
            if (!sellable || sellPrice <= 0) return false;
            if (categoryKey == null || AlwaysKept(categoryKey)) return false;
            if (qualityIndex < 0 || QualityAlwaysKept(qualityIndex)) return false;
            // Potions ignore the quality bits but still need a valid quality and a positive value.
            if (categoryKey == PotionCategory) return SellPotions;
            // Only materials and gems reach this point; AlwaysKept has already returned for every
            // other category.
            int mask = categoryKey == MaterialCategory ? SellMaterials : SellGems;
            return (mask & (1 << qualityIndex)) != 0;
        }

        /// <summary>
        /// Dùng <paramref name="ids"/> + <paramref name="baseClass"/> được truyền vào, không đọc trạng thái toàn cục.
        /// </summary>
        public bool Sells(ItemDefinition armor, int ownerLevel, BaseClassId baseClass, IdCatalog ids)
        {
            if (armor == null) return false;
            // Without a type or a catalog the item counts as usable, so the unusable rule cannot
            // sell it.
            bool usable = armor.Type == null || ids == null || armor.Type.Allows(ids, baseClass);
            long sellPrice = ShopRules.SellPrice(armor.Price, armor.Durability, armor.Durability);
            // A Price of 0 or less forces the value to 0, so such items are kept whatever
            // SellPrice returns.
            return SellsEquipment(QualityIndex(armor.Quality), armor.NeedLevel, ownerLevel, usable,
                armor.Price > 0 ? sellPrice : 0);
        }

        /// <summary>Dùng <paramref name="ids"/> + <paramref name="role"/> + <paramref name="baseClass"/>
        /// được truyền vào, cùng lý lẽ <see cref="Sells(ItemDefinition, int, BaseClassId, IdCatalog)"/>.</summary>
        public bool Sells(WeaponDefinition weapon, int ownerLevel, RoleId role, BaseClassId baseClass, IdCatalog ids)
        {
            if (weapon == null) return false;
            bool usable = weapon.Type == null || ids == null || ids.CanHoldWeapon(role, baseClass, weapon.Type.Type);
            long sellPrice = ShopRules.SellPrice(weapon.Price, weapon.Durability, weapon.Durability);
            return SellsEquipment(QualityIndex(weapon.Quality), weapon.NeedLevel, ownerLevel, usable,
                weapon.Price > 0 ? sellPrice : 0);
        }

        public bool Sells(GoodsDefinition goods)
        {
            if (goods == null) return false;
            return SellsGoods(goods.Category != null ? goods.Category.Key : null,
                              QualityIndex(goods.Quality), goods.Sellable, ShopRules.GoodsSellValue(goods, 1));
        }

        private static int QualityIndex(ItemQuality quality)
        {
            return quality == null ? -1 : quality.Index;
        }

        /// <summary>Thành mảng int để lưu.</summary>
        public int[] Encode()
        {
            // Layout: 0 is the version, 1–3 the masks, 4 potions, 5 unusable, 6 the level gap, and
            // 7–8 the HP/MP percents.
            return new[]
            {
                FormatVersion, SellEquipment & QualityMask, SellMaterials & QualityMask,
                SellGems & QualityMask, SellPotions ? 1 : 0,
                SellUnusableEquipment ? 1 : 0, SellBelowLevelGap,
                // 7/8: ngưỡng % — mảng thiếu hai phần tử này thì Decode lấy mặc định.
                ClampPotionPercent(HpPotionPercent), ClampPotionPercent(MpPotionPercent)
            };
        }

        /// <summary>Đọc lại; mảng hỏng hoặc khác phiên bản trả <see cref="Default"/>.</summary>
        public static LootFilter Decode(int[] saved)
        {
            // Arrays of exactly 7 elements still load and take the default percents.
            if (saved == null || saved.Length < 7 || saved[0] != FormatVersion) return Default;
            int gap = saved[6];
            // 0 is accepted as off, and 5, 10 and 20 are accepted; anything else, for example 15,
            // turns the rule off.
            bool gapKnown = gap == 0;
            for (int i = 0; i < LevelGapChoices.Length; i++)
                if (LevelGapChoices[i] == gap) gapKnown = true;
            return new LootFilter
            {
                // Bỏ bit thừa thay vì trả Default: lưu hỏng một cờ không đáng mất cả bộ lọc.
                SellEquipment = saved[1] & QualityMask,
                SellMaterials = saved[2] & QualityMask,
                SellGems = saved[3] & QualityMask,
                SellPotions = saved[4] == 1,
                SellUnusableEquipment = saved[5] == 1,
                // Giá trị lạ thì rơi về tắt thay vì bán sai ngưỡng.
                SellBelowLevelGap = gapKnown ? gap : 0,
                // Thiếu ngưỡng % thì giữ mặc định.
                HpPotionPercent = saved.Length > 7 ? ClampPotionPercent(saved[7]) : DefaultPotionPercent,
                MpPotionPercent = saved.Length > 8 ? ClampPotionPercent(saved[8]) : DefaultPotionPercent
            };
        }

        /// <summary>Ngưỡng % HP/MP tối đa để tự động uống bình; khi lưu được chặn bằng
        /// <see cref="ClampPotionPercent"/>.</summary>
        public int HpPotionPercent = DefaultPotionPercent;
        public int MpPotionPercent = DefaultPotionPercent;

        /// <summary>Các ngưỡng chênh cấp hợp lệ; giá trị khác khi đọc lại bị coi là tắt.</summary>
        public static readonly int[] LevelGapChoices = { 5, 10, 20 };
    }
}
