/*
 * Holds the equipment tables read from config/items.json: equipment slots, armor types with the
 * base classes allowed to wear them, qualities, and the items that refer to all three by key.
 * Parse reads the four arrays in that order, because each item resolves its slot, type and quality
 * through dictionaries filled by the earlier passes. It builds a catalog indexed by key and by
 * 16-bit id. Load publishes the parsed catalog as the process-wide Current, which throws until a
 * load has happened; Parse alone leaves that global untouched. ClassLines maps base-class keys
 * onto the four class lines that an item may be restricted to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Combat
{
    /// <summary>Một ô mặc đồ.</summary>
    public sealed class EquipmentSlot
    {
        public string Key { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>Vị trí trong bảng.</summary>
        public int Index { get; private set; }

        /// <summary>
        /// Only Parse creates slots. It passes the slot's zero-based position in the "slots" array,
        /// taken from the list count before the slot is added.
        /// </summary>
        internal EquipmentSlot(string key, string displayName, int index)
        {
            Key = key;
            DisplayName = displayName;
            Index = index;
        }

        public override string ToString()
        {
            return Key;
        }
    }

    /// <summary>
    /// Một loại giáp, kèm hệ nào được mặc.
    /// <para>
    /// Hệ đặt ở loại giáp chứ không phải ở từng món: nếu ghi xuống từng món thì cứ thêm một nghề là sửa cả bảng.
    /// Loại nào không có <see cref="BaseClasses"/> thì ai cũng mặc được.
    /// </para>
    /// </summary>
    public sealed class ArmorType
    {
        public string Key { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>Hệ được mặc (key)</summary>
        public IReadOnlyList<string> BaseClasses { get; private set; }

        internal ArmorType(string key, string displayName, IReadOnlyList<string> baseClasses)
        {
            Key = key;
            DisplayName = displayName;
            // BaseClasses is never null: ReadBaseClasses returns an empty list when the field is
            // absent and rejects an empty array. An empty list therefore only arises when the JSON
            // omits "baseClasses".
            BaseClasses = baseClasses;
        }

        /// <summary>Hệ này có mặc được loại giáp này không.</summary>
        public bool Allows(Ids.IdCatalog ids, Ids.BaseClassId baseClass)
        {
            // An empty list means no restriction, so every base class passes without consulting
            // the id catalog.
            if (BaseClasses.Count == 0)
            {
                return true;
            }

            // The class id is turned into its key and compared with ordinal string equality
            // against each listed key. For example, the list ["Mage","Priest"] admits a class
            // whose key is "Priest" and rejects one whose key is "Martial".
            string key = ids.BaseClasses.KeyOf(baseClass);
            for (int index = 0; index < BaseClasses.Count; index++)
            {
                if (BaseClasses[index] == key)
                {
                    return true;
                }
            }

            return false;
        }

        public override string ToString()
        {
            return Key;
        }
    }

    /// <summary>
    /// Phẩm chất trang bị.
    /// </summary>
    public sealed class ItemQuality
    {
        public string Key { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>Màu hiện tên món.</summary>
        public string Color { get; private set; }

        /// <summary>Vị trí trong bảng.</summary>
        public int Index { get; private set; }

        /// <summary>
        /// Only Parse creates qualities. Index is the zero-based position in the "qualities" array.
        /// </summary>
        internal ItemQuality(string key, string displayName, string color, int index)
        {
            Key = key;
            DisplayName = displayName;
            Color = color;
            Index = index;
        }

        public override string ToString()
        {
            return Key;
        }
    }

    /// <summary>
    /// Một trang bị trong bảng.
    /// </summary>
    public sealed class ItemDefinition
    {
        public string Key { get; private set; }
        public ushort Id { get; private set; }
        public string DisplayName { get; private set; }
        public EquipmentSlot Slot { get; private set; }
        public ArmorType Type { get; private set; }
        public ItemQuality Quality { get; private set; }

        /// <summary>Cấp để mặc.</summary>
        public int NeedLevel { get; private set; }

        /// <summary>Thủ.</summary>
        public int Defense { get; private set; }

        /// <summary>Kháng 5 hệ phép.</summary>
        public MagicResistances Resistances { get; private set; }

        /// <summary>Độ bền.</summary>
        public int Durability { get; private set; }

        /// <summary>Giá bán.</summary>
        public int Price { get; private set; }

        /// <summary>Ảnh và hoạt ảnh khi mặc.</summary>
        public int SpriteId { get; internal set; }

        /// <summary>
        /// SpriteId, AnimId and IconId have internal setters because Parse fills them after
        /// construction. A field absent from the JSON leaves the value 0.
        /// </summary>
        public int AnimId { get; internal set; }

        /// <summary>Ảnh trong hành trang và cửa hàng.</summary>
        public int IconId { get; internal set; }

        /// <summary>Thuộc tính mặc lên.</summary>
        public int Strength { get; private set; }

        public int Agility { get; private set; }

        public int Stamina { get; private set; }

        public int Intellect { get; private set; }

        public int Spirit { get; private set; }

        public int Lucky { get; private set; }

        /// <summary>Sinh lực, pháp lực.</summary>
        public int Hp { get; private set; }

        public int Mp { get; private set; }

        /// <summary>Đẳng cấp chí mạng.</summary>
        public int PhysicalCriticalLevel { get; private set; }

        public int MagicCriticalLevel { get; private set; }

        /// <summary>Đẳng cấp trúng.</summary>
        public int HitLevel { get; private set; }

        /// <summary>Đẳng cấp né.</summary>
        public int DuckLevel { get; private set; }

        /// <summary>Cộng sát thương (%, <c>0</c> là giữ nguyên).</summary>
        public double PhysicalDamagePercent { get; internal set; }

        /// <summary>
        /// Both damage percentages are set by Parse after construction. They stay 0 when the JSON
        /// omits them and otherwise lie between 0 and 100.
        /// </summary>
        public double MagicDamagePercent { get; internal set; }

        /// <summary>
        /// Dòng nghề — một trong <see cref="ClassLines"/> — nếu món này chỉ của một dòng. <c>null</c> nghĩa là không
        /// thuộc dòng nào.
        /// </summary>
        public string ClassLine { get; internal set; }

        /// <summary>Tên gốc, bỏ dòng nghề đằng sau — "Vương giả trượng (War)" cho "Vương giả trượng".</summary>
        public string BaseName
        {
            get
            {
                // Items without a class line keep their full display name, even when it contains a
                // parenthesis.
                if (ClassLine == null)
                {
                    return DisplayName;
                }

                // The cut is at the last " (", so "Bow of Dawn (Mage)" gives "Bow of Dawn". A name
                // that starts with " (" (split is 0) or has no " (" is returned whole.
                int split = DisplayName.LastIndexOf(" (", StringComparison.Ordinal);
                return split > 0 ? DisplayName.Substring(0, split) : DisplayName;
            }
        }

        /// <summary>Bộ thuộc tính cộng.</summary>
        public Attributes Bonus
        {
            get
            {
                // A new Attributes is built on every read from the six primary stats only. Hp, Mp
                // and the critical, hit and dodge levels are not part of it.
                return new Attributes(Strength, Agility, Stamina, Intellect, Spirit, Lucky);
            }
        }

        internal ItemDefinition(
            string key,
            ushort id,
            string displayName,
            EquipmentSlot slot,
            ArmorType type,
            ItemQuality quality,
            int needLevel,
            int defense,
            MagicResistances resistances,
            int durability,
            int price)
        {
            // The constructor sets only the core fields. Bonuses, damage percentages, class line
            // and art ids are filled in afterwards by Parse.
            Key = key;
            Id = id;
            DisplayName = displayName;
            Slot = slot;
            Type = type;
            Quality = quality;
            NeedLevel = needLevel;
            Defense = defense;
            Resistances = resistances;
            Durability = durability;
            Price = price;
        }

        internal void SetBonuses(int strength, int agility, int stamina, int intellect, int spirit, int lucky, int hp, int mp, int physicalCritical, int magicCritical, int hitLevel, int duckLevel)
        {
            // Parse calls this once per item, right after construction. All twelve parameters are
            // ints, so a swapped argument at the call site would still compile; the order must
            // match positionally.
            HitLevel = hitLevel;
            DuckLevel = duckLevel;
            Strength = strength;
            Agility = agility;
            Stamina = stamina;
            Intellect = intellect;
            Spirit = spirit;
            Lucky = lucky;
            Hp = hp;
            Mp = mp;
            PhysicalCriticalLevel = physicalCritical;
            MagicCriticalLevel = magicCritical;
        }

        public override string ToString()
        {
            return Key;
        }
    }

    /// <summary>Bốn dòng nghề.</summary>
    public static class ClassLines
    {
        /// <summary>
        /// The four line keys. IsLine, and through it the classLine check in Parse, compare against
        /// these exact spellings.
        /// </summary>
        public static readonly string[] All = new string[] { "Warrior", "Assassin", "Mage", "Priest" };

        public static bool IsLine(string key)
        {
            // Array.IndexOf uses string equality, which is case-sensitive, so "mage" is not a line
            // and null gives false.
            return Array.IndexOf(All, key) >= 0;
        }

        /// <summary>
        /// Dòng nghề của nghề gốc <paramref name="baseClassKey"/>, hoặc <c>null</c> nếu không có.
        /// </summary>
        public static string For(string baseClassKey)
        {
            // Two base classes map to lines with different names: "Martial" to "Warrior" and
            // "FanMage" to "Mage".
            if (baseClassKey == "Martial")
            {
                return "Warrior";
            }

            if (baseClassKey == "FanMage")
            {
                return "Mage";
            }

            // A key that is itself a line name maps to itself. Any other key, including null,
            // gives null.
            return IsLine(baseClassKey) ? baseClassKey : null;
        }
    }

    /// <summary>
    /// Bảng trang bị, đọc từ <c>config/items.json</c>.
    /// </summary>
    public sealed class ItemCatalog
    {
        public const string FileName = "config/items.json";

        /// <summary>
        /// The catalog published by Load. It is null until a Load call returns, and ResetForTests
        /// clears it again.
        /// </summary>
        private static ItemCatalog _current;

        /// <summary>
        /// The lists keep the JSON order, and the dictionaries index the same objects. Only Parse
        /// fills them; no member of this class adds to or removes from them afterwards.
        /// </summary>
        private readonly List<EquipmentSlot> _slots;
        private readonly Dictionary<string, EquipmentSlot> _slotsByKey;
        private readonly List<ArmorType> _types;
        private readonly List<ItemQuality> _qualities;
        private readonly List<ItemDefinition> _items;
        private readonly Dictionary<string, ItemDefinition> _byKey;
        private readonly Dictionary<ushort, ItemDefinition> _byId;

        private ItemCatalog(
            List<EquipmentSlot> slots,
            Dictionary<string, EquipmentSlot> slotsByKey,
            List<ArmorType> types,
            List<ItemQuality> qualities,
            List<ItemDefinition> items,
            Dictionary<string, ItemDefinition> byKey,
            Dictionary<ushort, ItemDefinition> byId)
        {
            _slots = slots;
            _slotsByKey = slotsByKey;
            _types = types;
            _qualities = qualities;
            _items = items;
            _byKey = byKey;
            _byId = byId;
        }

        /// <summary>Bảng đang dùng.</summary>
        public static ItemCatalog Current
        {
            get
            {
                // The field is read once into a local, so the null check and the return use the
                // same reference.
                ItemCatalog catalog = _current;
                if (catalog == null)
                {
                    throw new Config.ConfigException(FileName, "ItemCatalog chưa được nạp. Gọi ItemCatalog.Load/LoadFromFile lúc khởi động.");
                }

                return catalog;
            }
        }

        public static bool IsLoaded
        {
            get { return _current != null; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>Số ô mặc đồ.</summary>
        public int SlotCount
        {
            get { return _slots.Count; }
        }

        /// <summary>Tất cả trang bị theo thứ tự trong bảng.</summary>
        public IReadOnlyList<ItemDefinition> All()
        {
            // Returns the internal list typed as read-only, in the order of the "items" array.
            return _items;
        }

        /// <summary>Tất cả ô, theo vị trí trong bảng.</summary>
        public IReadOnlyList<EquipmentSlot> Slots()
        {
            return _slots;
        }

        public IReadOnlyList<ArmorType> Types()
        {
            return _types;
        }

        public IReadOnlyList<ItemQuality> Qualities()
        {
            return _qualities;
        }

        public bool TryGet(string key, out ItemDefinition item)
        {
            // Dictionary.TryGetValue throws on a null key, so null is answered as "not found" here
            // instead.
            if (key == null)
            {
                item = null;
                return false;
            }

            // Lookup is ordinal and case-sensitive, matching the comparer set up in Parse.
            return _byKey.TryGetValue(key, out item);
        }

        public bool TryGetById(ushort id, out ItemDefinition item)
        {
            return _byId.TryGetValue(id, out item);
        }

        public bool TryGetSlot(string key, out EquipmentSlot slot)
        {
            if (key == null)
            {
                slot = null;
                return false;
            }

            return _slotsByKey.TryGetValue(key, out slot);
        }

        /// <summary>
        /// Món mạnh nhất một ô mặc được ở một cấp, hoặc <c>null</c> nếu ô đó trống ở cấp ấy.
        /// <para>"Mạnh" đo bằng thủ, không đo bằng phẩm chất.</para>
        /// </summary>
        public ItemDefinition BestFor(EquipmentSlot slot, int level)
        {
            // A null slot yields no item instead of matching items by a null slot.
            if (slot == null)
            {
                return null;
            }

            ItemDefinition best = null;
            foreach (ItemDefinition item in _items)
            {
                // Slot is compared by reference, so the slot must come from this same catalog
                // (Slots or TryGetSlot). Items whose NeedLevel exceeds the level are skipped; a
                // NeedLevel equal to the level qualifies.
                if (item.Slot != slot || item.NeedLevel > level)
                {
                    continue;
                }

                // The strict greater-than keeps the earliest item on a tie. For example, defenses
                // 10, 15, 15 in file order pick the first 15. Quality plays no part in the choice.
                if (best == null || item.Defense > best.Defense)
                {
                    best = item;
                }
            }

            return best;
        }

        public static ItemCatalog LoadFromFile(string path)
        {
            // The existence check comes first, so a missing file becomes a ConfigException tagged
            // with the config file name.
            if (!File.Exists(path))
            {
                throw new Config.ConfigException(FileName, "không tìm thấy file: " + path);
            }

            // origin is null, so error messages name config/items.json rather than the path that
            // was passed in.
            return Load(File.ReadAllText(path), null);
        }

        public static ItemCatalog Load(string json, string origin = null)
        {
            // Parse runs to completion before the assignment. A file that fails to parse therefore
            // throws and leaves the previous Current in place.
            return _current = Parse(json, origin);
        }

        public static ItemCatalog Parse(string json, string origin = null)
        {
            // origin only changes the file name used in error messages; it defaults to FileName.
            string fileName = origin ?? FileName;
            JsonValue root = Config.ConfigReader.ParseObject(fileName, json);

            List<EquipmentSlot> slots = new List<EquipmentSlot>();
            Dictionary<string, EquipmentSlot> slotsByKey = new Dictionary<string, EquipmentSlot>(StringComparer.Ordinal);
            // Each table has its own key set, which is handed to ReadKey and tracks only the keys
            // already read in that table.
            HashSet<string> slotKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonValue element in Config.ConfigReader.RequireArray(fileName, root, "slots").Items())
            {
                Config.ConfigReader.RequireObjectElement(fileName, element, "slots");
                string key = Config.ConfigReader.ReadKey(fileName, element, "slots", slotKeys);
                // slots.Count before Add gives positions 0, 1, 2 and so on, which become Index.
                EquipmentSlot slot = new EquipmentSlot(key, Config.ConfigReader.ReadString(fileName, element, "name", "slots", key), slots.Count);
                slots.Add(slot);
                slotsByKey[key] = slot;
            }

            // An empty slot table is rejected because no item could then name a slot that
            // resolves.
            if (slots.Count == 0)
            {
                throw new Config.ConfigException(fileName, "bảng \"slots\" rỗng — không có ô nào để mặc đồ");
            }

            // The types and qualities arrays are read but not required to be non-empty here. If
            // either is empty, every item then fails its type or quality lookup.
            List<ArmorType> types = new List<ArmorType>();
            Dictionary<string, ArmorType> typesByKey = new Dictionary<string, ArmorType>(StringComparer.Ordinal);
            HashSet<string> typeKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonValue element in Config.ConfigReader.RequireArray(fileName, root, "types").Items())
            {
                Config.ConfigReader.RequireObjectElement(fileName, element, "types");
                string key = Config.ConfigReader.ReadKey(fileName, element, "types", typeKeys);
                ArmorType type = new ArmorType(key, Config.ConfigReader.ReadString(fileName, element, "name", "types", key), ReadBaseClasses(fileName, element, key));
                types.Add(type);
                typesByKey[key] = type;
            }

            List<ItemQuality> qualities = new List<ItemQuality>();
            Dictionary<string, ItemQuality> qualitiesByKey = new Dictionary<string, ItemQuality>(StringComparer.Ordinal);
            HashSet<string> qualityKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonValue element in Config.ConfigReader.RequireArray(fileName, root, "qualities").Items())
            {
                Config.ConfigReader.RequireObjectElement(fileName, element, "qualities");
                string key = Config.ConfigReader.ReadKey(fileName, element, "qualities", qualityKeys);
                ItemQuality quality = new ItemQuality(key, Config.ConfigReader.ReadString(fileName, element, "name", "qualities", key), Config.ConfigReader.ReadString(fileName, element, "color", "qualities", key), qualities.Count);
                qualities.Add(quality);
                qualitiesByKey[key] = quality;
            }

            List<ItemDefinition> items = new List<ItemDefinition>();
            Dictionary<string, ItemDefinition> byKey = new Dictionary<string, ItemDefinition>(StringComparer.Ordinal);
            Dictionary<ushort, ItemDefinition> byId = new Dictionary<ushort, ItemDefinition>();
            HashSet<string> itemKeys = new HashSet<string>(StringComparer.Ordinal);
            // Ids are collected as long because ReadId returns long. It receives ushort.MaxValue
            // as its upper bound, which is the range of the (ushort) cast below.
            HashSet<long> itemIds = new HashSet<long>();

            foreach (JsonValue element in Config.ConfigReader.RequireArray(fileName, root, "items").Items())
            {
                Config.ConfigReader.RequireObjectElement(fileName, element, "items");
                string key = Config.ConfigReader.ReadKey(fileName, element, "items", itemKeys);
                long id = Config.ConfigReader.ReadId(fileName, element, "items", key, ushort.MaxValue, itemIds);
                string displayName = Config.ConfigReader.ReadString(fileName, element, "name", "items", key);

                string slotKey = Config.ConfigReader.ReadString(fileName, element, "slot", "items", key);
                EquipmentSlot slot;
                // Slot, type and quality keys are resolved against the dictionaries built above.
                // An unknown key throws with the line of the offending field.
                if (!slotsByKey.TryGetValue(slotKey, out slot))
                {
                    throw new Config.ConfigException(fileName, "món \"" + key + "\" thuộc ô \"" + slotKey + "\" không có trong bảng \"slots\"", Config.ConfigReader.LineOf(element, "slot"));
                }

                string typeKey = Config.ConfigReader.ReadString(fileName, element, "type", "items", key);
                ArmorType type;
                if (!typesByKey.TryGetValue(typeKey, out type))
                {
                    throw new Config.ConfigException(fileName, "món \"" + key + "\" thuộc loại \"" + typeKey + "\" không có trong bảng \"types\"", Config.ConfigReader.LineOf(element, "type"));
                }

                string qualityKey = Config.ConfigReader.ReadString(fileName, element, "quality", "items", key);
                ItemQuality quality;
                if (!qualitiesByKey.TryGetValue(qualityKey, out quality))
                {
                    throw new Config.ConfigException(fileName, "món \"" + key + "\" có phẩm chất \"" + qualityKey + "\" không có trong bảng \"qualities\"", Config.ConfigReader.LineOf(element, "quality"));
                }

                // Resistances are optional: 0 when absent, truncated to whole numbers, with no
                // range limit applied here.
                MagicResistances resistances = new MagicResistances(
                    ReadResistance(fileName, element, "sanctity", key),
                    ReadResistance(fileName, element, "umbra", key),
                    ReadResistance(fileName, element, "water", key),
                    ReadResistance(fileName, element, "fire", key),
                    ReadResistance(fileName, element, "soil", key));

                // Ranges enforced: needLevel 1 to 1000, defense and durability 0 to 10,000,000,
                // price 0 to 1,000,000,000.
                ItemDefinition item = new ItemDefinition(
                    key,
                    (ushort)id,
                    displayName,
                    slot,
                    type,
                    quality,
                    (int)Config.ConfigReader.ReadInt(fileName, element, "needLevel", "items", key, 1, 1000),
                    (int)Config.ConfigReader.ReadInt(fileName, element, "defense", "items", key, 0, 10000000),
                    resistances,
                    (int)Config.ConfigReader.ReadInt(fileName, element, "durability", "items", key, 0, 10000000),
                    (int)Config.ConfigReader.ReadInt(fileName, element, "price", "items", key, 0, 1000000000));

                // The twelve bonuses reuse ReadResistance: optional, 0 when absent, with any
                // number truncated to int. So 3.9 becomes 3, and negative values are accepted.
                item.SetBonuses(
                    ReadResistance(fileName, element, "strength", key),
                    ReadResistance(fileName, element, "agility", key),
                    ReadResistance(fileName, element, "stamina", key),
                    ReadResistance(fileName, element, "intellect", key),
                    ReadResistance(fileName, element, "spirit", key),
                    ReadResistance(fileName, element, "lucky", key),
                    ReadResistance(fileName, element, "hp", key),
                    ReadResistance(fileName, element, "mp", key),
                    ReadResistance(fileName, element, "physicalCriticalLevel", key),
                    ReadResistance(fileName, element, "magicCriticalLevel", key),
                    ReadResistance(fileName, element, "hitLevel", key),
                    ReadResistance(fileName, element, "duckLevel", key));

                item.PhysicalDamagePercent = ReadPercent(fileName, element, "physicalDamagePercent", key);
                item.MagicDamagePercent = ReadPercent(fileName, element, "magicDamagePercent", key);

                // classLine is optional; when absent, ClassLine stays null and the item belongs to
                // no line.
                if (element.Member("classLine") != null)
                {
                    string classLine = Config.ConfigReader.ReadString(fileName, element, "classLine", "items", key);
                    if (!ClassLines.IsLine(classLine))
                    {
                        throw new Config.ConfigException(fileName, "\"classLine\" của \"" + key + "\" phải là Warrior, Assassin, Mage hoặc Priest", Config.ConfigReader.LineOf(element, "classLine"));
                    }

                    item.ClassLine = classLine;
                }

                // Art ids go through the same optional-number reader, so a missing id is 0.
                item.SpriteId = ReadResistance(fileName, element, "spriteId", key);
                item.AnimId = ReadResistance(fileName, element, "animId", key);
                item.IconId = ReadResistance(fileName, element, "iconId", key);

                items.Add(item);
                byKey[key] = item;
                // byId is keyed by the cast id; the set passed to ReadId tracks ids already read
                // in this file.
                byId[item.Id] = item;
            }

            return new ItemCatalog(slots, slotsByKey, types, qualities, items, byKey, byId);
        }

        private static List<string> ReadBaseClasses(string fileName, JsonValue element, string key)
        {
            List<string> result = new List<string>();
            // The field is optional: absent returns an empty list, which Allows treats as "any
            // class".
            JsonValue value = element.Member("baseClasses");
            if (value == null)
            {
                return result;
            }

            // A present value must be a non-empty array, so an explicit [] is rejected rather than
            // read as "no restriction".
            if (value.Kind != JsonKind.Array || value.Count == 0)
            {
                throw new Config.ConfigException(fileName, "\"baseClasses\" của loại giáp \"" + key + "\" phải là mảng có ít nhất một nghề gốc", value.Line);
            }

            foreach (JsonValue entry in value.Items())
            {
                // Every element must be a string; a single non-string element fails the whole
                // armor type, reported at that element's line.
                if (entry.Kind != JsonKind.String)
                {
                    throw new Config.ConfigException(fileName, "\"baseClasses\" của loại giáp \"" + key + "\" phải là mảng key nghề gốc", entry.Line);
                }

                result.Add(entry.AsString());
            }

            return result;
        }

        private static double ReadPercent(string fileName, JsonValue element, string field, string key)
        {
            // An absent percentage is 0, meaning no change; a present one must lie between 0 and
            // 100.
            if (element.Member(field) == null)
            {
                return 0;
            }

            return Config.ConfigReader.ReadNumber(fileName, element, field, "items", key, 0.0, 100.0);
        }

        private static int ReadResistance(string fileName, JsonValue element, string field, string key)
        {
            JsonValue value = element.Member(field);
            if (value == null)
            {
                return 0;
            }

            // A present field of the wrong kind, such as the string "5", throws with that field's
            // line instead of defaulting to 0.
            if (value.Kind != JsonKind.Number)
            {
                throw new Config.ConfigException(fileName, "\"" + field + "\" của \"" + key + "\" phải là số", value.Line);
            }

            // The cast truncates toward zero, so -2.5 becomes -2 and 7.9 becomes 7.
            return (int)value.AsNumber();
        }

        internal static void ResetForTests()
        {
            // Clearing the field makes IsLoaded false and makes Current throw again until the next
            // Load.
            _current = null;
        }
    }
}
