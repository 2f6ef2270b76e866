/*
 * Loads the game's id catalog from JSON config text into typed tables for factions, base classes,
 * weapons and roles, then builds role definitions and per-base-class weapon sets from them. Build
 * parses the root object and reads each table with ReadTable, which checks keys, ids and names
 * through ConfigReader. It then walks the "roles" array a second time in ReadRoleDefinitions,
 * resolving faction, baseClass and weapon keys against the tables already built, so those tables
 * must exist first. Load stores the result in the static _current, which Current, IsLoaded and the
 * Describe helpers behind id ToString read; Build alone leaves it unchanged.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Ids
{
    /// <summary>
    /// Một mục định nghĩa: số + key ổn định + tên hiển thị + các trường tùy chọn.
    /// </summary>
    public sealed class IdEntry<TId>
    {
        public TId Id { get; private set; }
        public string Key { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>Mô tả tùy chọn — rỗng nếu bảng không khai trường này.</summary>
        public string Description { get; private set; }

        /// <summary>Vũ khí khởi đầu — "" = không có.</summary>
        public string StarterWeapon { get; private set; }

        /// <summary>Giáp trưng bày — "" = không có.</summary>
        public string ShowcaseArmor { get; private set; }

        /// <summary>Vũ khí trưng bày — "" = không có.</summary>
        public string ShowcaseWeapon { get; private set; }

        /// <summary>Mục bị ẩn.</summary>
        public bool Hidden { get; private set; }

        /// <summary>
        /// Null optional strings become "" so callers can test for "" to mean "none"; key and
        /// displayName are stored as given, without this normalization.
        /// </summary>
        internal IdEntry(TId id, string key, string displayName, string description = "",
            string starterWeapon = "", string showcaseArmor = "", string showcaseWeapon = "",
            bool hidden = false)
        {
            Id = id;
            Key = key;
            DisplayName = displayName;
            Description = description ?? "";
            StarterWeapon = starterWeapon ?? "";
            ShowcaseArmor = showcaseArmor ?? "";
            ShowcaseWeapon = showcaseWeapon ?? "";
            Hidden = hidden;
        }

        public override string ToString() { return Key; }
    }

    /// <summary>
    /// Một nghề (Role) đọc từ bảng roles: thuộc FACTION nào, CLASS nào, và được cầm những
    /// WEAPON nào.
    /// </summary>
    public sealed class RoleDefinition
    {
        public RoleId Role { get; private set; }
        public string Key { get; private set; }
        public string DisplayName { get; private set; }
        public FactionId Faction { get; private set; }
        public BaseClassId BaseClass { get; private set; }
        public IReadOnlyList<WeaponType> Weapons { get; private set; }

        internal RoleDefinition(RoleId role, string key, string displayName,
            FactionId faction, BaseClassId baseClass, IReadOnlyList<WeaponType> weapons)
        {
            Role = role;
            Key = key;
            DisplayName = displayName;
            Faction = faction;
            BaseClass = baseClass;
            Weapons = weapons;
        }

        /// <summary>
        /// Linear scan with WeaponType.Equals. An empty list returns false, but roles loaded
        /// through ReadRoleDefinitions always have at least one weapon, because that method rejects
        /// an empty array.
        /// </summary>
        public bool CanHold(WeaponType weapon)
        {
            for (int i = 0; i < Weapons.Count; i++)
            {
                if (Weapons[i].Equals(weapon)) return true;
            }
            return false;
        }

        public override string ToString() { return Key; }
    }

    /// <summary>
    /// Bảng id ↔ mục định nghĩa, tra theo key hoặc id, giữ thứ tự khai báo trong file.
    /// </summary>
    public sealed class IdTable<TId>
    {
        /// <summary>
        /// Keys are compared ordinally, so "Sword" and "sword" are different keys.
        /// </summary>
        private readonly Dictionary<string, IdEntry<TId>> _byKey;
        private readonly Dictionary<TId, IdEntry<TId>> _byId;
        private readonly List<IdEntry<TId>> _ordered;
        private readonly string _tableName;

        internal IdTable(string tableName, List<IdEntry<TId>> ordered)
        {
            _tableName = tableName;
            // The list is kept by reference, not copied; All hands this same list out as
            // IReadOnlyList.
            _ordered = ordered;
            _byKey = new Dictionary<string, IdEntry<TId>>(ordered.Count, StringComparer.Ordinal);
            _byId = new Dictionary<TId, IdEntry<TId>>(ordered.Count);
            // Indexer assignment means a repeated key or id would overwrite the earlier entry in
            // the dictionaries, while _ordered would still hold both.
            foreach (IdEntry<TId> entry in ordered)
            {
                _byKey[entry.Key] = entry;
                _byId[entry.Id] = entry;
            }
        }

        public int Count { get { return _ordered.Count; } }

        /// <summary>Tất cả mục, theo thứ tự khai báo trong file.</summary>
        public IReadOnlyList<IdEntry<TId>> All() { return _ordered; }

        public bool TryByKey(string key, out IdEntry<TId> entry)
        {
            // Dictionary.TryGetValue throws on a null key, so null is answered with "not found"
            // here instead.
            if (key == null)
            {
                entry = null;
                return false;
            }
            return _byKey.TryGetValue(key, out entry);
        }

        public bool TryById(TId id, out IdEntry<TId> entry) { return _byId.TryGetValue(id, out entry); }

        public TId ByKey(string key)
        {
            IdEntry<TId> entry;
            if (!TryByKey(key, out entry))
            {
                // The error always names the catalog's FileName and this table's name, e.g. table
                // "weapons" missing key "axe".
                throw new ConfigException(IdCatalog.FileName,
                    "bảng \"" + _tableName + "\" không có key \"" + key + "\"");
            }
            return entry.Id;
        }

        public bool Has(TId id) { return _byId.ContainsKey(id); }

        public string KeyOf(TId id)
        {
            IdEntry<TId> entry;
            // The fallback concatenates the id, which calls its ToString; for FactionId that goes
            // through IdCatalog.DescribeFaction. A FactionId 7 absent from the table therefore
            // gives "factions#7", unless the active catalog does know id 7, in which case its key
            // is used.
            return _byId.TryGetValue(id, out entry) ? entry.Key : _tableName + "#" + id;
        }

        public string DisplayName(TId id)
        {
            IdEntry<TId> entry;
            // Unknown ids fall back to KeyOf, so the result is never null.
            return _byId.TryGetValue(id, out entry) ? entry.DisplayName : KeyOf(id);
        }
    }

    /// <summary>
    /// Bảng id của game, typed theo từng loại — mỗi id là kiểu riêng, không lẫn nhau.
    /// </summary>
    public sealed class IdCatalog
    {
        /// <summary>
        /// Used as the source name in every ConfigException, even when LoadFromFile reads a
        /// different path.
        /// </summary>
        public const string FileName = "config/roles.json";

        /// <summary>
        /// Replaced as a whole by Load and cleared by ResetForTests; readers copy it to a local so
        /// one read is used throughout.
        /// </summary>
        private static IdCatalog _current;

        private readonly Dictionary<RoleId, RoleDefinition> _roleDefinitions;
        private readonly List<RoleDefinition> _roleDefinitionsOrdered;
        /// <summary>
        /// Union of the weapons of all roles sharing a base class, filled once in the constructor.
        /// </summary>
        private readonly Dictionary<BaseClassId, List<WeaponType>> _baseClassWeapons;

        public IdTable<FactionId> Factions { get; private set; }
        public IdTable<BaseClassId> BaseClasses { get; private set; }
        public IdTable<WeaponType> Weapons { get; private set; }
        public IdTable<RoleId> Roles { get; private set; }

        /// <summary>
        /// Cấp tối thiểu để nâng bậc (trường <c>classAdvanceLevel</c>).
        /// </summary>
        public int ClassAdvanceLevel { get; private set; }

        private IdCatalog(IdTable<FactionId> factions, IdTable<BaseClassId> baseClasses,
            IdTable<WeaponType> weapons, IdTable<RoleId> roles,
            List<RoleDefinition> roleDefinitions, int classAdvanceLevel)
        {
            Factions = factions;
            BaseClasses = baseClasses;
            Weapons = weapons;
            Roles = roles;
            ClassAdvanceLevel = classAdvanceLevel;

            _roleDefinitionsOrdered = roleDefinitions;
            _roleDefinitions = new Dictionary<RoleId, RoleDefinition>(roleDefinitions.Count);
            // Indexed by role id; if two definitions shared a role id, the later one would win
            // here while _roleDefinitionsOrdered would keep both.
            foreach (RoleDefinition def in roleDefinitions) _roleDefinitions[def.Role] = def;

            _baseClassWeapons = new Dictionary<BaseClassId, List<WeaponType>>();
            foreach (RoleDefinition def in roleDefinitions)
            {
                List<WeaponType> set;
                // The first role of a base class creates its list; later roles of the same class
                // add to it.
                if (!_baseClassWeapons.TryGetValue(def.BaseClass, out set))
                {
                    set = new List<WeaponType>();
                    _baseClassWeapons[def.BaseClass] = set;
                }
                for (int i = 0; i < def.Weapons.Count; i++)
                {
                    // List.Contains keeps the union free of repeats in first-appearance order.
                    // Example: role A (class X: sword, bow) and role B (class X: bow, staff) give
                    // X the list sword, bow, staff.
                    if (!set.Contains(def.Weapons[i])) set.Add(def.Weapons[i]);
                }
            }
        }

        /// <summary>
        /// Bảng đang hiệu lực; ném lỗi nếu chưa nạp.
        /// </summary>
        public static IdCatalog Current
        {
            get
            {
                // Reads the static once so the null check and the return see the same catalog.
                IdCatalog cur = _current;
                if (cur == null)
                    throw new ConfigException(FileName, "IdCatalog chưa được nạp. " +
                        "Gọi IdCatalog.Load/LoadFromFile lúc khởi động.");
                return cur;
            }
        }

        public static bool IsLoaded { get { return _current != null; } }

        public static IdCatalog LoadFromFile(string path)
        {
            // A missing file raises a ConfigException rather than the exception ReadAllText would
            // throw.
            if (!System.IO.File.Exists(path))
                throw new ConfigException(FileName, "không tìm thấy file: " + path);
            return Load(System.IO.File.ReadAllText(path));
        }

        public static IdCatalog Load(string json)
        {
            // The assignment happens only after Build returns, so a failing parse throws and
            // leaves the previous catalog active.
            return _current = Build(json);
        }

        /// <summary>Dựng bảng id từ JSON mà không đổi bảng đang hiệu lực.</summary>
        public static IdCatalog Build(string json)
        {
            JsonValue root = ConfigReader.ParseObject(FileName, json);
            // The maxId 255 matches the byte range used by the cast in makeId; baseClasses and
            // weapons use the same bound.
            IdTable<FactionId> factions = ReadTable(root, "factions", 255, v => new FactionId((byte)v));

            IdTable<BaseClassId> baseClasses = ReadTable(root, "baseClasses", 255,
                v => new BaseClassId((byte)v));

            IdTable<WeaponType> weapons = ReadTable(root, "weapons", 255, v => new WeaponType((byte)v));

            // Role ids are ushort-sized, so this table is bounded at 65535.
            IdTable<RoleId> roles = ReadTable(root, "roles", 65535, v => new RoleId((ushort)v));

            // Must run after all four tables are read, since every faction, baseClass and weapon
            // key is resolved against them.
            List<RoleDefinition> roleDefinitions = ReadRoleDefinitions(root, roles, factions,
                baseClasses, weapons);

            // ReadInt is given 2 and 1000 along with the field name; its result is narrowed to
            // int.
            int classAdvanceLevel = (int)ConfigReader.ReadInt(FileName, root, "classAdvanceLevel", "roles.json",
                "classAdvanceLevel", 2, 1000);

            return new IdCatalog(factions, baseClasses, weapons, roles, roleDefinitions,
                classAdvanceLevel);
        }

        private static IdTable<TId> ReadTable<TId>(JsonValue root, string table, long maxId,
            Func<long, TId> makeId)
        {
            // Each table must be a top-level array; each row must be an object with a key, an id
            // and a name, read in that order.
            JsonValue rows = ConfigReader.RequireArray(FileName, root, table);
            var ordered = new List<IdEntry<TId>>(rows.Count);
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            var seenIds = new HashSet<long>();
            foreach (JsonValue node in rows.Items())
            {
                ConfigReader.RequireObjectElement(FileName, node, table);
                string key = ConfigReader.ReadKey(FileName, node, table, seenKeys);
                // seenIds and seenKeys live for one table only, so the same number may appear in
                // different tables.
                long id = ConfigReader.ReadId(FileName, node, table, key, maxId, seenIds);
                string name = ConfigReader.ReadString(FileName, node, "name", table, key);
                // Các trường sau là tùy chọn: thiếu hoặc sai kiểu thì lấy giá trị mặc định.
                JsonValue descNode = node.Member("description");
                string desc = descNode != null && descNode.Kind == JsonKind.String ? descNode.AsString() : "";
                JsonValue startNode = node.Member("starterWeapon");
                string start = startNode != null && startNode.Kind == JsonKind.String ? startNode.AsString() : "";
                JsonValue armorNode = node.Member("showcaseArmor");
                string showcaseArmor = armorNode != null && armorNode.Kind == JsonKind.String ? armorNode.AsString() : "";
                JsonValue weaponNode = node.Member("showcaseWeapon");
                string showcaseWeapon = weaponNode != null && weaponNode.Kind == JsonKind.String ? weaponNode.AsString() : "";
                JsonValue hiddenNode = node.Member("hidden");
                // Only a JSON boolean true hides an entry; a string such as "true" is treated as
                // not hidden.
                bool hidden = hiddenNode != null && hiddenNode.Kind == JsonKind.Bool && hiddenNode.AsBool();
                // makeId turns the checked long id into the table's typed id.
                ordered.Add(new IdEntry<TId>(makeId(id), key, name, desc, start, showcaseArmor, showcaseWeapon, hidden));
            }
            return new IdTable<TId>(table, ordered);
        }

        private static List<RoleDefinition> ReadRoleDefinitions(JsonValue root,
            IdTable<RoleId> roles, IdTable<FactionId> factions,
            IdTable<BaseClassId> baseClasses, IdTable<WeaponType> weapons)
        {
            // ReadTable already walked this array and added one entry per row in the same order,
            // so the nth row here corresponds to roles.All()[n].
            JsonValue rows = root.Required("roles");
            var result = new List<RoleDefinition>(rows.Count);
            int index = 0;
            foreach (JsonValue node in rows.Items())
            {
                // Pairs each row with its table entry by position; this relies on ReadTable
                // keeping rows in declaration order.
                IdEntry<RoleId> role = roles.All()[index++];
                string faction = ConfigReader.ReadString(FileName, node, "faction", "roles", role.Key);
                string baseClass = ConfigReader.ReadString(FileName, node, "baseClass", "roles", role.Key);
                IdEntry<FactionId> factionEntry;
                if (!factions.TryByKey(faction, out factionEntry))
                {
                    throw new ConfigException(FileName,
                        "role \"" + role.Key + "\" trỏ tới faction \"" + faction +
                        "\" không có trong bảng \"factions\"",
                        ConfigReader.LineOf(node, "faction"));
                }
                IdEntry<BaseClassId> classEntry;
                if (!baseClasses.TryByKey(baseClass, out classEntry))
                {
                    throw new ConfigException(FileName,
                        "role \"" + role.Key + "\" trỏ tới baseClass \"" + baseClass +
                        "\" không có trong bảng \"baseClasses\"",
                        ConfigReader.LineOf(node, "baseClass"));
                }

                JsonValue weaponNodes = node.Required("weapons");
                // JsonValue.Count is 0 for strings, numbers and other non-containers, so a
                // "weapons" value of that kind also lands here; an object with members passes this
                // check and fails later in Items().
                if (weaponNodes.Count == 0)
                {
                    throw new ConfigException(FileName,
                        "role \"" + role.Key + "\" có mảng \"weapons\" rỗng — mỗi nghề phải cầm được " +
                        "ít nhất một loại", ConfigReader.LineOf(node, "weapons"));
                }
                var weaponList = new List<WeaponType>(weaponNodes.Count);
                foreach (JsonValue weaponNode in weaponNodes.Items())
                {
                    // AsString throws a JsonException if an element is not a string.
                    string weaponKey = weaponNode.AsString();
                    IdEntry<WeaponType> weapon;
                    // Repeated weapon keys are not removed, so weaponList can contain the same
                    // weapon twice; the per-class union in the constructor removes such repeats.
                    if (!weapons.TryByKey(weaponKey, out weapon))
                    {
                        throw new ConfigException(FileName,
                            "role \"" + role.Key + "\" trỏ tới weapon \"" + weaponKey +
                            "\" không có trong bảng \"weapons\"", ConfigReader.LineOf(node, "weapons"));
                    }
                    weaponList.Add(weapon.Id);
                }

                // Key and display name come from the roles table entry, not from re-reading the
                // row.
                result.Add(new RoleDefinition(role.Id, role.Key, role.DisplayName,
                    factionEntry.Id, classEntry.Id, weaponList));
            }
            return result;
        }

        public bool TryGetRole(RoleId role, out RoleDefinition definition) { return _roleDefinitions.TryGetValue(role, out definition); }

        public IReadOnlyList<RoleDefinition> AllRoles() { return _roleDefinitionsOrdered; }

        /// <summary>
        /// Vai trò này có thuộc ĐÚNG phe + hệ này không.
        /// </summary>
        public bool RoleMatches(RoleId role, FactionId faction, BaseClassId baseClass)
        {
            RoleDefinition def;
            // Both faction and base class must match; an unknown role gives false.
            return _roleDefinitions.TryGetValue(role, out def) && def.Faction == faction && def.BaseClass == baseClass;
        }

        /// <summary>Mọi vai trò của (faction, baseClass), theo thứ tự khai báo.</summary>
        public List<RoleDefinition> RolesOf(FactionId faction, BaseClassId baseClass)
        {
            // Builds a new list on every call by scanning all roles in declaration order.
            var result = new List<RoleDefinition>();
            for (int i = 0; i < _roleDefinitionsOrdered.Count; i++)
            {
                RoleDefinition def = _roleDefinitionsOrdered[i];
                if (def.Faction == faction && def.BaseClass == baseClass) result.Add(def);
            }
            return result;
        }

        /// <summary>
        /// Tập vũ khí của một baseClass = hợp các vai trò thuộc nó, không trùng, theo
        /// thứ tự xuất hiện.
        /// </summary>
        public IReadOnlyList<WeaponType> BaseClassWeapons(BaseClassId baseClass)
        {
            List<WeaponType> set;
            // A class with no roles gets a new empty list, so callers cannot alter catalog state;
            // a known class returns the stored list itself.
            return _baseClassWeapons.TryGetValue(baseClass, out set) ? set : new List<WeaponType>();
        }

        /// <summary>
        /// Vũ khí có cầm được không. Role đã biết thì theo tập của role; role None hoặc không biết
        /// thì theo tập của baseClass, và baseClass không có tập nào thì không hạn chế.
        /// </summary>
        public bool CanHoldWeapon(RoleId role, BaseClassId baseClass, WeaponType weapon)
        {
            RoleDefinition def;
            // A known role decides alone; its base class is not consulted, even if baseClass
            // differs from the role's own.
            if (!role.IsNone && _roleDefinitions.TryGetValue(role, out def)) return def.CanHold(weapon);

            IReadOnlyList<WeaponType> byClass = BaseClassWeapons(baseClass);
            for (int i = 0; i < byClass.Count; i++)
            {
                if (byClass[i].Equals(weapon)) return true;
            }
            // Empty set means unrestricted. Example: role None and a base class that no role uses
            // gives true for every weapon, while a class with the set [sword] gives false for bow.
            return byClass.Count == 0;
        }

        // Tên hiển thị của id cho ToString(): key trong bảng đang hiệu lực, hoặc số nếu chưa nạp.

        internal static string DescribeFaction(FactionId id)
        {
            return Describe(id, id.Value, c => c.Factions);
        }
        internal static string DescribeBaseClass(BaseClassId id)
        {
            return Describe(id, id.Value, c => c.BaseClasses);
        }
        internal static string DescribeWeapon(WeaponType id)
        {
            return Describe(id, id.Value, c => c.Weapons);
        }
        internal static string DescribeRole(RoleId id)
        {
            return Describe(id, id.Value, c => c.Roles);
        }
        private static string Describe<TId>(TId id, int numeric, Func<IdCatalog, IdTable<TId>> pick)
        {
            // Zero always prints "None", checked before any table, even if a table declared id 0.
            if (numeric == 0) return "None";
            IdCatalog cur = _current;
            // With no catalog loaded, the plain number is shown.
            if (cur == null) return numeric.ToString();
            IdEntry<TId> entry;
            return pick(cur).TryById(id, out entry) ? entry.Key : numeric.ToString();
        }

        /// <summary>
        /// Clears the active catalog, so Current throws again until the next Load.
        /// </summary>
        internal static void ResetForTests() { _current = null; }
    }
}
