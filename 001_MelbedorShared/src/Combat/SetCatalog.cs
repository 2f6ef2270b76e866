using System;
using System.Collections.Generic;
using System.IO;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Combat
{
    /// <summary>Một món trên người, đủ để tra bộ.</summary>
    public readonly struct WornPiece
    {
        /// <summary>
        /// default(WornPiece) has null keys, and WornCount skips such pieces.
        /// </summary>
        public WornPiece(string slotKey, string itemKey, bool broken)
        {
            SlotKey = slotKey;
            ItemKey = itemKey;
            Broken = broken;
        }

        /// <summary>Mu / Ao / Gang / Giay.</summary>
        public string SlotKey { get; }
        /// <summary>Key món, ví dụ <c>iron_helm</c>.</summary>
        public string ItemKey { get; }
        /// <summary>Món đã vỡ — món vỡ không được đếm.</summary>
        public bool Broken { get; }
    }

    /// <summary>
    /// Nhãn hưởng bộ: cộng thẳng vào câu dựng exp (giống thuộc cố định của món).
    /// </summary>
    public sealed class SetBonus
    {
        /// <summary>
        /// This order is the layout of _values. The properties read fixed positions, and ReadBonus
        /// maps each JSON name to its position with IndexOf, so reorder both together.
        /// </summary>
        internal static readonly string[] Fields = { "strength", "agility", "stamina", "intellect", "spirit", "lucky",
                                                     "hp", "mp", "defense",
                                                     "physicalCriticalLevel", "magicCriticalLevel", "hitLevel", "duckLevel",
                                                     "sanctity", "umbra", "water", "fire", "soil" };
        /// <summary>
        /// A shared all-zero bonus for sets without a "bonus" object.
        /// </summary>
        internal static readonly SetBonus None = new SetBonus(new int[Fields.Length]);

        private readonly int[] _values;

        /// <summary>
        /// The array is kept, not copied. Its length must be Fields.Length.
        /// </summary>
        internal SetBonus(int[] values)
        {
            _values = values;
        }

        /// <summary>Sức mạnh.</summary>
        public int Strength => _values[0];
        /// <summary>Nhanh nhẹn.</summary>
        public int Agility => _values[1];
        /// <summary>Thể lực.</summary>
        public int Stamina => _values[2];
        /// <summary>Trí lực.</summary>
        public int Intellect => _values[3];
        /// <summary>Tinh thần.</summary>
        public int Spirit => _values[4];
        /// <summary>May mắn.</summary>
        public int Lucky => _values[5];
        /// <summary>HP tối đa.</summary>
        public int Hp => _values[6];
        /// <summary>MP tối đa.</summary>
        public int Mp => _values[7];
        /// <summary>Thủ vật lý phẳng.</summary>
        public int Defense => _values[8];
        /// <summary>Cấp chí mạng vật lý.</summary>
        public int PhysicalCriticalLevel => _values[9];
        /// <summary>Cấp chí mạng phép.</summary>
        public int MagicCriticalLevel => _values[10];
        /// <summary>Cấp trúng đòn.</summary>
        public int HitLevel => _values[11];
        /// <summary>Cấp né đòn.</summary>
        public int DuckLevel => _values[12];

        /// <summary>Túi phép miễn nhiễm.</summary>
        public MagicResistances Resistances => new MagicResistances(_values[13], _values[14], _values[15], _values[16], _values[17]);

        /// <summary>Túi thuộc cố định để cộng vào câu dựng.</summary>
        public Attributes Attributes => new Attributes(Strength, Agility, Stamina, Intellect, Spirit, Lucky);

        /// <summary>Câu nhãn khung cho câu dựng exp.</summary>
        public EquipmentStats ToEquipmentStats()
        {
            return new EquipmentStats(Defense, Resistances, Attributes, Hp, Mp, PhysicalCriticalLevel, MagicCriticalLevel, 0, 0, HitLevel, DuckLevel);
        }

        /// <summary>Các trường khác 0 — dùng cho chú thích bảng câu.</summary>
        public IReadOnlyList<KeyValuePair<string, int>> NonZero()
        {
            // Output follows Fields order, and None yields an empty list. For example, strength 5
            // and fire 3 give [("strength",5),("fire",3)].
            var result = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < Fields.Length; i++)
                if (_values[i] != 0)
                    result.Add(new KeyValuePair<string, int>(Fields[i], _values[i]));
            return result;
        }
    }

    /// <summary>Bộ trang bị — một khóa phải thuộc đúng một bộ.</summary>
    public sealed class SetDefinition
    {
        /// <summary>Khóa ổn định, ví dụ <c>novice_set</c>.</summary>
        public string Key { get; private set; }
        /// <summary>Id — nhãn chú thích câu dựng và bảng câu.</summary>
        public ushort Id { get; private set; }
        /// <summary>Tên hiển thị, có dấu.</summary>
        public string DisplayName { get; private set; }
        /// <summary>Cấp cả bộ phải đạt; một cấp duy nhất cho toàn bộ.</summary>
        public int Level { get; private set; }

        /// <summary>Nghề bộ này hợp với — nhãn, không chặn mặc.</summary>
        public IReadOnlyList<string> Classes { get; private set; }
        /// <summary>Ô → key món, khoá theo tên ô.</summary>
        public IReadOnlyDictionary<string, string> Pieces { get; private set; }
        /// <summary>Hàng hưởng bộ đủ.</summary>
        public SetBonus Bonus { get; private set; }

        /// <summary>
        /// The collections are stored as given. Parse builds them fresh for each set and exposes
        /// them read-only.
        /// </summary>
        internal SetDefinition(string key, ushort id, string displayName, int level,
                               List<string> classes, Dictionary<string, string> pieces, SetBonus bonus)
        {
            Key = key;
            Id = id;
            DisplayName = displayName;
            Level = level;
            Classes = classes;
            Pieces = pieces;
            Bonus = bonus;
        }

        public override string ToString()
        {
            return Key;
        }
    }

    /// <summary>
    /// Bảng BỘ, nạp từ <c>config/sets.json</c>. Một món phải thuộc đúng một bộ;
    /// đeo cả bộ hưởng thêm một hàng — cộng thẳng vào câu dựng exp giống thuộc cố
    /// định của món. Không nghề nào giữ độc quyền bộ: bộ nào cũng mặc được.
    /// </summary>
    public sealed class SetCatalog
    {
        public const string FileName = "config/sets.json";

        /// <summary>Ô mà một bộ phải đủ.</summary>
        public static readonly IReadOnlyList<string> SlotKeys = new[] { "Mu", "Ao", "Gang", "Giay" };
        /// <summary>Nghề cơ bản — nghề khác là lỗi.</summary>
        private static readonly HashSet<string> BaseClasses = new HashSet<string>(new[] { "Warrior", "Assassin", "Mage", "Priest" }, StringComparer.Ordinal);

        /// <summary>
        /// Set only by Load. Empty is a separate instance and never becomes Current.
        /// </summary>
        private static SetCatalog? _current;
        /// <summary>
        /// This instance has no sets, so ActiveSet always returns null on it.
        /// </summary>
        private static readonly SetCatalog EmptyCatalog = new SetCatalog(
            new List<SetDefinition>(), new Dictionary<string, SetDefinition>(StringComparer.Ordinal),
            new Dictionary<string, SetDefinition>(StringComparer.Ordinal));

        private readonly List<SetDefinition> _sets;
        private readonly Dictionary<string, SetDefinition> _byKey;
        private readonly Dictionary<string, SetDefinition> _byItem;

        private SetCatalog(List<SetDefinition> sets, Dictionary<string, SetDefinition> byKey, Dictionary<string, SetDefinition> byItem)
        {
            _sets = sets;
            _byKey = byKey;
            _byItem = byItem;
        }

        /// <summary>Bảng đã nạp — ném nếu chưa gọi <c>Load</c>.</summary>
        public static SetCatalog Current
        {
            get
            {
                SetCatalog? current = _current;
                if (current == null)
                    throw new ConfigException(FileName, "SetCatalog chưa được nạp. Gọi SetCatalog.Load/LoadFromFile lúc khởi động.");
                return current;
            }
        }

        /// <summary>Đã nạp hay chưa — không ném.</summary>
        public static bool IsLoaded => _current != null;

        /// <summary>Bảng rỗng — không bộ nào khớp nên không cộng gì.</summary>
        public static SetCatalog Empty => EmptyCatalog;

        /// <summary>Số bộ.</summary>
        public int Count => _sets.Count;

        /// <summary>Toàn bộ bộ, theo thứ tự khai — dùng cho chú thích.</summary>
        public IReadOnlyList<SetDefinition> All()
        {
            return _sets;
        }

        /// <summary>Lấy bộ theo khoá.</summary>
        public bool TryGet(string key, out SetDefinition? @set)
        {
            if (key == null)
            {
                @set = null;
                return false;
            }
            return _byKey.TryGetValue(key, out @set);
        }

        /// <summary>Bộ mà MỘT khóa thuộc — null nếu khóa không thuộc bộ nào.</summary>
        public SetDefinition? SetOf(string itemKey)
        {
            if (itemKey == null)
                return null;
            return _byItem.TryGetValue(itemKey, out SetDefinition? set) ? set : null;
        }

        /// <summary>Bộ đang mặc ĐỦ <c>SlotKeys.Count</c> ô còn nguyên — null nếu không có.</summary>
        public SetDefinition? ActiveSet(IEnumerable<WornPiece>? worn)
        {
            // A null input or a catalogue without sets gives null before the pieces are copied.
            if (worn == null || _sets.Count == 0)
                return null;
            // Copied once because WornCount enumerates it again for each candidate set. Otherwise
            // a lazy sequence would be re-run each time.
            List<WornPiece> on = new List<WornPiece>(worn);
            SetDefinition? found = null;
            foreach (WornPiece piece in on)
            {
                SetDefinition? set = SetOf(piece.ItemKey);
                // Skips pieces outside any set and further pieces of the set just checked. The
                // first full set in worn order wins.
                if (set == null || set == found)
                    continue;
                // A full set needs one whole, matching piece in every slot. With Mu, Ao and Gang
                // whole and Giay broken, the count is 3, not 4, so there is no set.
                if (WornCount(set, on) == SlotKeys.Count)
                    return set;
                found = set;
            }
            return null;
        }

        /// <summary>Số ô của bộ đang đeo đúng món và còn nguyên — món vỡ hoặc ô đã đếm thì bỏ qua.</summary>
        public int WornCount(SetDefinition? @set, IEnumerable<WornPiece>? worn)
        {
            // A null set or a null sequence counts as 0.
            if (@set == null || worn == null)
                return 0;
            int n = 0;
            // Each slot counts once, so two matching helms still add 1. The result never exceeds
            // SlotKeys.Count.
            var seenSlots = new HashSet<string>(StringComparer.Ordinal);
            foreach (WornPiece piece in worn)
            {
                // Broken pieces and pieces with null keys never count.
                if (piece.Broken || piece.SlotKey == null || piece.ItemKey == null)
                    continue;
                if (@set.Pieces.TryGetValue(piece.SlotKey, out string? wanted)
                    && string.Equals(wanted, piece.ItemKey, StringComparison.Ordinal)
                    && seenSlots.Add(piece.SlotKey))
                    n++;
            }
            return n;
        }

        /// <summary>Đọc file và nạp; vắng file → ném.</summary>
        public static SetCatalog LoadFromFile(string path, ItemCatalog items)
        {
            if (!File.Exists(path))
                throw new ConfigException(FileName, "không tìm thấy file: " + path);
            return Load(File.ReadAllText(path), items);
        }

        /// <summary>Nạp bảng từ JSON và đặt <c>Current</c>; <paramref name="items"/> không được null.</summary>
        public static SetCatalog Load(string json, ItemCatalog? items, string? origin = null)
        {
            return _current = Parse(json, items, origin);
        }

        /// <summary>Dịch JSON thành bảng, không đặt <c>Current</c>. Bộ thiếu ô → ném; món trùng giữa hai bộ → ném.</summary>
        public static SetCatalog Parse(string json, ItemCatalog? items, string? origin = null)
        {
            // items is required even though its type allows null. It is used to check every piece
            // key.
            if (items == null)
                throw new ArgumentNullException(nameof(items));
            string fileName = origin ?? FileName;
            JsonValue document = ConfigReader.ParseObject(fileName, json);
            // "sets" is checked here directly, so a missing table is reported at the document's
            // line.
            JsonValue? list = document.Member("sets");
            if (list == null)
                throw new ConfigException(fileName, "thiếu bảng \"sets\"", document.Line);
            if (list.Kind != JsonKind.Array)
                throw new ConfigException(fileName, "\"sets\" phải là một mảng", list.Line);

            var sets = new List<SetDefinition>();
            var byKey = new Dictionary<string, SetDefinition>(StringComparer.Ordinal);
            var byItem = new Dictionary<string, SetDefinition>(StringComparer.Ordinal);
            var keys = new HashSet<string>(StringComparer.Ordinal);
            var ids = new HashSet<long>();

            foreach (JsonValue element in list.Items())
            {
                ConfigReader.RequireObjectElement(fileName, element, "sets");
                string key = ConfigReader.ReadKey(fileName, element, "sets", keys);
                long id = ConfigReader.ReadId(fileName, element, "sets", key, ushort.MaxValue, ids);
                string name = ConfigReader.ReadString(fileName, element, "name", "sets", key);
                int level = (int)ConfigReader.ReadInt(fileName, element, "level", "sets", key, 1, 1000);
                List<string> classes = ReadClasses(fileName, element, key);
                Dictionary<string, string> pieces = ReadPieces(fileName, element, key, items);
                SetBonus bonus = ReadBonus(fileName, element, key);
                var set = new SetDefinition(key, (ushort)id, name, level, classes, pieces, bonus);
                // ReadPieces has already required "pieces", so the member exists here. It is
                // fetched only for error lines.
                JsonValue pieceList = element.Member("pieces")!;
                foreach (KeyValuePair<string, string> pair in pieces)
                {
                    // An item may belong to only one set because SetOf maps each item to a single
                    // set. Within one set an item cannot repeat, since it has one slot and must
                    // match the slot it is listed under.
                    if (byItem.TryGetValue(pair.Value, out SetDefinition? other))
                        throw new ConfigException(fileName, "món \"" + pair.Value + "\" đã thuộc bộ \"" + other.Key + "\", không được nằm cả trong bộ \"" + key + "\"",
                                                  ConfigReader.LineOf(pieceList, pair.Key));
                    // The set is registered per item before it is added to sets. A later error
                    // fails the whole Parse anyway.
                    byItem[pair.Value] = set;
                }
                sets.Add(set);
                byKey[key] = set;
            }

            return new SetCatalog(sets, byKey, byItem);
        }

        private static List<string> ReadClasses(string fileName, JsonValue element, string key)
        {
            JsonValue value = ConfigReader.RequireField(fileName, element, "classes");
            if (value.Kind != JsonKind.Array)
                throw new ConfigException(fileName, "\"classes\" của bộ \"" + key + "\" phải là một mảng", value.Line);
            // A set needs at least one class, only the four base names match (case-sensitive), and
            // none may repeat. Classes is a label only and does not restrict who wears the set.
            if (value.Count == 0)
                throw new ConfigException(fileName, "\"classes\" của bộ \"" + key + "\" rỗng — cần ít nhất một nghề", value.Line);
            var classes = new List<string>();
            foreach (JsonValue name in value.Items())
            {
                if (name.Kind != JsonKind.String)
                    throw new ConfigException(fileName, "\"classes\" của bộ \"" + key + "\" chỉ chứa chuỗi", name.Line);
                string cls = name.AsString();
                if (!BaseClasses.Contains(cls))
                    throw new ConfigException(fileName, "bộ \"" + key + "\" có nghề \"" + cls + "\" lạ; chỉ nhận Warrior / Assassin / Mage / Priest", name.Line);
                if (classes.Contains(cls))
                    throw new ConfigException(fileName, "bộ \"" + key + "\" khai nghề \"" + cls + "\" hai lần", name.Line);
                classes.Add(cls);
            }
            return classes;
        }

        private static Dictionary<string, string> ReadPieces(string fileName, JsonValue element, string key, ItemCatalog items)
        {
            JsonValue value = ConfigReader.RequireField(fileName, element, "pieces");
            if (value.Kind != JsonKind.Object)
                throw new ConfigException(fileName, "\"pieces\" của bộ \"" + key + "\" phải là object", value.Line);
            var pieces = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, JsonValue> pair in value.Members())
            {
                string slot = pair.Key;
                // Slot names must come from SlotKeys. "mu" is rejected even though "Mu" is valid.
                if (!Contains(SlotKeys, slot))
                    throw new ConfigException(fileName, "bộ \"" + key + "\" khai ô \"" + slot + "\"; bộ chỉ gồm Mu / Ao / Gang / Giay", pair.Value.Line);
                if (pair.Value.Kind != JsonKind.String)
                    throw new ConfigException(fileName, "ô \"" + slot + "\" của bộ \"" + key + "\" phải là key món (chuỗi)", pair.Value.Line);
                string itemKey = pair.Value.AsString();
                if (!items.TryGet(itemKey, out ItemDefinition? item))
                    throw new ConfigException(fileName, "bộ \"" + key + "\" dùng món \"" + itemKey + "\" không có trong items.json", pair.Value.Line);
                // The item's own slot in items.json must equal the slot it is listed under.
                if (!string.Equals(item!.Slot.Key, slot, StringComparison.Ordinal))
                    throw new ConfigException(fileName, "món \"" + itemKey + "\" thuộc ô \"" + item.Slot.Key + "\" nhưng bộ \"" + key + "\" khai ở ô \"" + slot + "\"", pair.Value.Line);
                pieces[slot] = itemKey;
            }
            // Every SlotKeys entry must be present, so each set has exactly SlotKeys.Count pieces.
            // ActiveSet relies on this count.
            foreach (string slot in SlotKeys)
                if (!pieces.ContainsKey(slot))
                    throw new ConfigException(fileName, "bộ \"" + key + "\" thiếu ô \"" + slot + "\" — bộ phải đủ Mu / Ao / Gang / Giay", value.Line);
            return pieces;
        }

        private static SetBonus ReadBonus(string fileName, JsonValue element, string key)
        {
            // A missing bonus object gives the shared None. An empty object also gives all zeros.
            JsonValue? value = element.Member("bonus");
            if (value == null)
                return SetBonus.None;
            if (value.Kind != JsonKind.Object)
                throw new ConfigException(fileName, "\"bonus\" của bộ \"" + key + "\" phải là object", value.Line);
            var values = new int[SetBonus.Fields.Length];
            foreach (KeyValuePair<string, JsonValue> pair in value.Members())
            {
                // Names must match Fields exactly, compared ordinally. Unknown names are rejected,
                // and missing ones stay 0.
                int index = Array.IndexOf(SetBonus.Fields, pair.Key);
                if (index < 0)
                    throw new ConfigException(fileName, "\"bonus\" của bộ \"" + key + "\" có trường lạ \"" + pair.Key + "\"", pair.Value.Line);
                // Bonus values range from 0 to 10,000,000, so a set bonus never lowers a stat.
                values[index] = (int)ConfigReader.ReadInt(fileName, value, pair.Key, "sets", key, 0, 10_000_000);
            }
            return new SetBonus(values);
        }

        /// <summary>
        /// An ordinal linear search, because SlotKeys is an IReadOnlyList without Contains.
        /// </summary>
        private static bool Contains(IReadOnlyList<string> list, string value)
        {
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i], value, StringComparison.Ordinal))
                    return true;
            return false;
        }

        internal static void ResetForTests()
        {
            _current = null;
        }
    }
}
