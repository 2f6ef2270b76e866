/*
 * Reads weapon definitions from JSON into a catalog that can be looked up by key or by numeric id,
 * and keeps one catalog as the process-wide current one. Parse reads the "qualities" array first
 * and the "weapons" array second. It resolves each weapon's type against the IdCatalog passed in
 * and its quality against the qualities just read, then builds the ordered list and both lookup
 * maps. Load publishes Parse's result through the static field that Current reads; Parse on its
 * own builds a catalog without publishing it. A malformed entry throws ConfigException naming the
 * file and, where known, the line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melbedor.Shared.Config;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Bảng vũ khí, đọc từ <c>config/weapons.json</c>.
    /// <para>
    /// Loại vũ khí không khai lại ở đây: "type" của mỗi món là key trong bảng "weapons" của
    /// <c>config/roles.json</c>, nên bảng này nạp sau <see cref="IdCatalog"/>.
    /// </para>
    /// </summary>
    public sealed class WeaponCatalog
    {
        public const string FileName = "config/weapons.json";

        /// <summary>
        /// The one shared catalog slot: written only by Load, read by Current and IsLoaded.
        /// </summary>
        private static WeaponCatalog _current;

        /// <summary>
        /// Filled in the same loop in Parse and not modified after construction; the list keeps
        /// file order.
        /// </summary>
        private readonly List<WeaponDefinition> _weapons;
        private readonly Dictionary<string, WeaponDefinition> _byKey;
        private readonly Dictionary<ushort, WeaponDefinition> _byId;

        private WeaponCatalog(
            List<WeaponDefinition> weapons,
            Dictionary<string, WeaponDefinition> byKey,
            Dictionary<ushort, WeaponDefinition> byId)
        {
            _weapons = weapons;
            _byKey = byKey;
            _byId = byId;
        }

        /// <summary>Bảng đang dùng.</summary>
        public static WeaponCatalog Current
        {
            get
            {
                // Read once into a local, so the null check and the return see the same catalog.
                WeaponCatalog catalog = _current;
                if (catalog == null)
                {
                    throw new ConfigException(FileName, "WeaponCatalog chưa được nạp. Gọi WeaponCatalog.Load/LoadFromFile lúc khởi động.");
                }

                return catalog;
            }
        }

        public static bool IsLoaded
        {
            // Lets startup code test for a catalog without catching the exception Current throws.
            get { return _current != null; }
        }

        /// <summary>Tất cả vũ khí theo thứ tự trong bảng.</summary>
        public IReadOnlyList<WeaponDefinition> All()
        {
            // Returns the stored list itself, not a copy, in file order.
            return _weapons;
        }

        public bool TryGet(string key, out WeaponDefinition weapon)
        {
            // Dictionary.TryGetValue throws on a null key, so a null key gets false here instead.
            if (key == null)
            {
                weapon = null;
                return false;
            }

            // The map uses an ordinal comparer, so lookups are case-sensitive: "Sword" and "sword"
            // are different keys.
            return _byKey.TryGetValue(key, out weapon);
        }

        public bool TryGetById(ushort id, out WeaponDefinition weapon)
        {
            return _byId.TryGetValue(id, out weapon);
        }

        public static WeaponCatalog LoadFromFile(string path, IdCatalog ids)
        {
            // The missing-file message carries the given path, but errors in the file's content
            // are reported under FileName, since no origin is passed on to Load.
            if (!File.Exists(path))
            {
                throw new ConfigException(FileName, "không tìm thấy file: " + path);
            }

            return Load(File.ReadAllText(path), ids);
        }

        public static WeaponCatalog Load(string json, IdCatalog ids, string origin = null)
        {
            // The assignment happens only after Parse returns, so a bad file leaves the previous
            // catalog in place.
            return _current = Parse(json, ids, origin);
        }

        public static WeaponCatalog Parse(string json, IdCatalog ids, string origin = null)
        {
            // Required because every weapon's type is checked against its weapon table.
            if (ids == null)
            {
                throw new ArgumentNullException("ids");
            }

            // origin names another source in error messages; left null, they cite
            // config/weapons.json.
            string fileName = origin ?? FileName;
            JsonValue root = ConfigReader.ParseObject(fileName, json);

            // One WeaponTypeInfo per weapon type the id catalog knows, so weapons of one type share
            // the same object and compare equal with ==.
            Dictionary<string, WeaponTypeInfo> typesByKey = new Dictionary<string, WeaponTypeInfo>(StringComparer.Ordinal);
            foreach (IdEntry<WeaponType> entry in ids.Weapons.All())
            {
                // Keyed by the id catalog's own keys, so a weapon's "type" string must match one
                // exactly, case included.
                typesByKey[entry.Key] = new WeaponTypeInfo(entry.Key, entry.DisplayName, entry.Id);
            }

            // Same shape as the "qualities" of items.json, and the same keys, so code comparing
            // Quality.Key ("TruyenThuyet") treats weapons and armour alike.
            Dictionary<string, ItemQuality> qualitiesByKey = new Dictionary<string, ItemQuality>(StringComparer.Ordinal);
            HashSet<string> qualityKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonValue element in ConfigReader.RequireArray(fileName, root, "qualities").Items())
            {
                ConfigReader.RequireObjectElement(fileName, element, "qualities");
                string key = ConfigReader.ReadKey(fileName, element, "qualities", qualityKeys);
                // The last argument is the count of qualities stored so far, read before the new
                // entry is added. The first quality gets 0, the second 1, and so on in file order.
                qualitiesByKey[key] = new ItemQuality(key, ConfigReader.ReadString(fileName, element, "name", "qualities", key), ConfigReader.ReadString(fileName, element, "color", "qualities", key), qualitiesByKey.Count);
            }

            List<WeaponDefinition> weapons = new List<WeaponDefinition>();
            Dictionary<string, WeaponDefinition> byKey = new Dictionary<string, WeaponDefinition>(StringComparer.Ordinal);
            Dictionary<ushort, WeaponDefinition> byId = new Dictionary<ushort, WeaponDefinition>();
            HashSet<string> weaponKeys = new HashSet<string>(StringComparer.Ordinal);
            HashSet<long> weaponIds = new HashSet<long>();

            foreach (JsonValue element in ConfigReader.RequireArray(fileName, root, "weapons").Items())
            {
                ConfigReader.RequireObjectElement(fileName, element, "weapons");
                string key = ConfigReader.ReadKey(fileName, element, "weapons", weaponKeys);
                // ReadId returns a long and is given ushort.MaxValue as its upper bound, matching
                // the (ushort) cast used when the weapon is built.
                long id = ConfigReader.ReadId(fileName, element, "weapons", key, ushort.MaxValue, weaponIds);
                string displayName = ConfigReader.ReadString(fileName, element, "name", "weapons", key);

                string typeKey = ConfigReader.ReadString(fileName, element, "type", "weapons", key);
                WeaponTypeInfo type;
                // An unknown type throws with the line of the "type" member, and the message names
                // the roles file where weapon types are declared.
                if (!typesByKey.TryGetValue(typeKey, out type))
                {
                    throw new ConfigException(fileName, "vũ khí \"" + key + "\" thuộc loại \"" + typeKey + "\" không có trong bảng \"weapons\" của " + IdCatalog.FileName, ConfigReader.LineOf(element, "type"));
                }

                string qualityKey = ConfigReader.ReadString(fileName, element, "quality", "weapons", key);
                ItemQuality quality;
                // Quality keys come only from this file's own "qualities" array, read in full
                // before any weapon.
                if (!qualitiesByKey.TryGetValue(qualityKey, out quality))
                {
                    throw new ConfigException(fileName, "vũ khí \"" + key + "\" có phẩm chất \"" + qualityKey + "\" không có trong bảng \"qualities\"", ConfigReader.LineOf(element, "quality"));
                }

                // Bounds handed to the readers: needLevel 1 to 1000, both attack values 0 to
                // 10,000,000, attackRange 0.1 to 1000, immobilityTime 0.1 to 60 seconds,
                // durability 0 to 10,000,000 and price 0 to 1,000,000,000. Magic damage is
                // optional and reads as 0 when absent, which WeaponDefinition treats as no magic
                // damage.
                WeaponDefinition weapon = new WeaponDefinition(
                    key,
                    (ushort)id,
                    displayName,
                    type,
                    quality,
                    (int)ConfigReader.ReadInt(fileName, element, "needLevel", "weapons", key, 1, 1000),
                    (int)ConfigReader.ReadInt(fileName, element, "minAttack", "weapons", key, 0, 10000000),
                    (int)ConfigReader.ReadInt(fileName, element, "maxAttack", "weapons", key, 0, 10000000),
                    ReadOptionalInt(fileName, element, "magicMinDamage", key),
                    ReadOptionalInt(fileName, element, "magicMaxDamage", key),
                    ConfigReader.ReadNumber(fileName, element, "attackRange", "weapons", key, 0.1, 1000.0),
                    ConfigReader.ReadNumber(fileName, element, "immobilityTime", "weapons", key, 0.1, 60.0),
                    (int)ConfigReader.ReadInt(fileName, element, "durability", "weapons", key, 0, 10000000),
                    (int)ConfigReader.ReadInt(fileName, element, "price", "weapons", key, 0, 1000000000),
                    ConfigReader.ReadBool(fileName, element, "exchangeable", "weapons", key),
                    ReadBind(fileName, element, key));

                // Bonus stats and the picture ids may be omitted, in which case they are 0.
                weapon.SetBonuses(
                    ReadOptionalInt(fileName, element, "strength", key),
                    ReadOptionalInt(fileName, element, "agility", key),
                    ReadOptionalInt(fileName, element, "stamina", key),
                    ReadOptionalInt(fileName, element, "intellect", key),
                    ReadOptionalInt(fileName, element, "spirit", key),
                    ReadOptionalInt(fileName, element, "lucky", key),
                    ReadOptionalInt(fileName, element, "physicalCriticalLevel", key),
                    ReadOptionalInt(fileName, element, "magicCriticalLevel", key));
                // The picture ids go through internal setters after construction instead of
                // constructor arguments.
                weapon.SpriteId = ReadOptionalInt(fileName, element, "spriteId", key);
                weapon.AnimId = ReadOptionalInt(fileName, element, "animId", key);
                weapon.IconId = ReadOptionalInt(fileName, element, "iconId", key);
                weapon.LightId = ReadOptionalInt(fileName, element, "lightId", key);
                weapon.LightAnimId = ReadOptionalInt(fileName, element, "lightAnimId", key);

                // Added only after every field has parsed, so a throw leaves no partial entry.
                weapons.Add(weapon);
                // Indexed by the key as read and by the narrowed ushort id, the same value
                // WeaponDefinition.Id holds.
                byKey[key] = weapon;
                byId[weapon.Id] = weapon;
            }

            // Parse never assigns _current, so calling it directly checks a file without replacing
            // the live catalog.
            return new WeaponCatalog(weapons, byKey, byId);
        }

        private static BindType ReadBind(string fileName, JsonValue element, string key)
        {
            // Leaving "bind" out means the weapon never binds.
            if (element.Member("bind") == null)
            {
                return BindType.None;
            }

            string text = ConfigReader.ReadString(fileName, element, "bind", "weapons", key);
            // The match is exact and case-sensitive, and only these three names pass. The enum
            // alias Acquire and spellings such as "onpickup" throw with the line of "bind".
            switch (text)
            {
                case "None": return BindType.None;
                case "OnPickup": return BindType.OnPickup;
                case "Equip": return BindType.Equip;
                default:
                    throw new ConfigException(fileName, "\"bind\" của \"" + key + "\" là \"" + text + "\" — chỉ nhận: None, OnPickup, Equip", ConfigReader.LineOf(element, "bind"));
            }
        }

        private static int ReadOptionalInt(string fileName, JsonValue element, string field, string key)
        {
            JsonValue value = element.Member(field);
            if (value == null)
            {
                return 0;
            }

            // A present value that is not a number, including a quoted "5", throws with that
            // value's line.
            if (value.Kind != JsonKind.Number)
            {
                throw new ConfigException(fileName, "\"" + field + "\" của \"" + key + "\" phải là số", value.Line);
            }

            // The cast drops any fraction toward zero: 2.9 becomes 2 and -2.9 becomes -2.
            return (int)value.AsNumber();
        }
    }
}
