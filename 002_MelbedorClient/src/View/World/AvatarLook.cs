using Melbedor.Shared.Ids;

namespace Melbedor.Client.View.World
{
    // Hình đang dùng của một người — phe + giới tính + giáp, mũ, vũ khí và hiệu ứng sáng.
    // Tách khỏi PlayerAvatar để màn chọn nhân vật trông y như người sẽ có trong trận.
    public struct AvatarLook
    {
        public FactionId Faction;
        public Sex Sex;
        public ushort ArmorItemId;
        public ushort HatItemId;
        public ushort WeaponItemId;
        public ushort WeaponGlowSprite;
        public ushort WeaponGlowAnim;
        public ushort ArmorGlowSprite;
        public ushort ArmorGlowAnim;

        /// <summary>
        /// Copies the view's values at call time; later changes to the view are not seen.
        /// </summary>
        public static AvatarLook Of(EntityView view)
        {
            return new AvatarLook {
                Faction = view.Faction, Sex = view.Sex, ArmorItemId = view.ArmorItemId,
                HatItemId = view.HatItemId,
                WeaponItemId = view.WeaponItemId, WeaponGlowSprite = view.WeaponGlowSprite,
                WeaponGlowAnim = view.WeaponGlowAnim, ArmorGlowSprite = view.ArmorGlowSprite,
                ArmorGlowAnim = view.ArmorGlowAnim
            };
        }
        /// <summary>
        /// Joins the nine fields with "/" in declaration order, Sex as its integer, so equal looks
        /// give equal strings.
        /// </summary>
        public override string ToString()
        {
            return Faction.Value + "/" + (int)Sex + "/" + ArmorItemId + "/" + HatItemId + "/" + WeaponItemId + "/"
                + WeaponGlowSprite + "/" + WeaponGlowAnim + "/"
                + ArmorGlowSprite + "/" + ArmorGlowAnim;
        }
    }
}
