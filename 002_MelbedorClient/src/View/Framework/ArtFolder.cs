/*
 * String constants naming the artwork category folders; monster, NPC, pet, mount and skill art use
 * a single name, while the rest sit one level down under a parent written with a forward slash.
 */
namespace Melbedor.Client.View.Framework
{
    /// <summary>Folder names of the artwork categories.</summary>
    public static class ArtFolder
    {
        public const string Monster = "Monster";
        public const string Npc = "Npc";
        public const string Pet = "Pet";
        public const string Mount = "Mount";
        public const string Skill = "Skill";
        /// <summary>
        /// Player folders all share the Player/ parent, one per drawn layer or effect.
        /// </summary>
        public const string PlayerBody = "Player/Body";
        public const string PlayerHair = "Player/Hair";
        public const string PlayerHeadwear = "Player/Headwear";
        public const string PlayerArmor = "Player/Armor";
        public const string PlayerWeapon = "Player/Weapon";
        public const string PlayerWeaponTrail = "Player/WeaponTrail";
        public const string PlayerWeaponGlow = "Player/WeaponGlow";
        public const string PlayerArmorGlow = "Player/ArmorGlow";
        public const string PlayerAura = "Player/Aura";
        /// <summary>
        /// Map, icon and UI folders follow the same parent/child form as the player ones.
        /// </summary>
        public const string MapTileset = "Map/Tileset";
        public const string MapBuilding = "Map/Building";
        public const string MapDecorate = "Map/Decorate";
        public const string MapQuestObject = "Map/QuestObject";
        public const string IconItem = "Icon/Item";
        public const string IconSystem = "Icon/System";
        public const string IconState = "Icon/State";
        public const string UiInGame = "Ui/InGame";
    }
}
