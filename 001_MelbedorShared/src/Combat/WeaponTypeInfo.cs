using Melbedor.Shared.Ids;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Một loại vũ khí của bảng vũ khí: key, tên và id của loại ấy trong bảng "weapons" của
    /// <c>config/roles.json</c>.
    /// </summary>
    public sealed class WeaponTypeInfo
    {
        public string Key { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>Id loại vũ khí, thứ <see cref="IdCatalog.CanHoldWeapon"/> so.</summary>
        public WeaponType Type { get; private set; }

        internal WeaponTypeInfo(string key, string displayName, WeaponType type)
        {
            Key = key;
            DisplayName = displayName;
            Type = type;
        }

        public override string ToString()
        {
            return Key;
        }
    }
}
