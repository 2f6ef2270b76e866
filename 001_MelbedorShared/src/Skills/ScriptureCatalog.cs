/*
 * Loads and validates the meridian progression config. It holds the cost and stat points of each
 * tier, the meridians with their ten node stats and one skill per tier, and a table of book counts
 * per breakthrough. Parse reads the scalars first, then tiers, then meridians, then the books
 * table, because each later step sizes its checks by the earlier counts. Load parses and publishes
 * the result as the process-wide Current. ScriptureTier, MeridianDefinition and MeridianNodeCost
 * are small immutable carriers used by ScriptureRules, which turns a count of opened nodes into
 * costs, stats and skills.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Skills
{
    /// <summary>Một cấp mạch.</summary>
    public readonly struct ScriptureTier
    {
        /// <summary>
        /// Cores each node in this tier costs to open, as returned by ScriptureRules.NextCost.
        /// </summary>
        public int Cores { get; }

        /// <summary>
        /// Amount each opened node of this tier adds to its stat, as used by
        /// ScriptureRules.NodeBonus.
        /// </summary>
        public int Points { get; }

        public ScriptureTier(int cores, int points)
        {
            Cores = cores;
            Points = points;
        }
    }

    /// <summary>Một mạch: tên, phái hệ nó thuộc, 10 ô và các chiêu — mỗi cấp một chiêu, theo
    /// thứ tự đó.</summary>
    public sealed class MeridianDefinition
    {
        /// <summary>Key ổn định trong JSON — không phải text hiển thị.</summary>
        public string Key { get; }

        public string Name { get; }
        public string BaseClass { get; }
        /// <summary>Mặc định là <see cref="BaseClass"/> khi không khai báo.</summary>
        public string GearClass { get; }

        /// <summary>
        /// Exactly NodesPerTier stat names taken from ScriptureCatalog.StatFields. Node n of the
        /// meridian uses entry n % 10, and a stat may repeat.
        /// </summary>
        public IReadOnlyList<string> Nodes { get; }
        /// <summary>
        /// One positive skill id per tier, in tier order, unique across all meridians of the
        /// catalog.
        /// </summary>
        public IReadOnlyList<int> Skills { get; }

        internal MeridianDefinition(string key, string name, string baseClass, List<string> nodes, List<int> skills,
            string gearClass = null)
        {
            Key = key;
            Name = name;
            BaseClass = baseClass;
            Nodes = nodes;
            Skills = skills;
            // Both null and "" fall back to the base class.
            GearClass = string.IsNullOrEmpty(gearClass) ? baseClass : gearClass;
        }
    }

    /// <summary>Cấu trúc mạch cùng bảng chi phí. Đọc từ <c>scripture.json</c>.</summary>
    public sealed class ScriptureCatalog
    {
        public const string FileName = "scripture.json";

        /// <summary>
        /// The only node stat names ReadNodes accepts. ScriptureRules.Bonus switches on these same
        /// strings, so a name added here also needs a case there.
        /// </summary>
        internal static readonly string[] StatFields = { "strength", "agility", "stamina", "intellect",
            "spirit", "lucky", "hitLevel", "duckLevel" };

        /// <summary>
        /// ScriptureRules.CompletedTiers divides by a literal 10 rather than by this constant, so
        /// both must change together.
        /// </summary>
        public const int NodesPerTier = 10;

        /// <summary>
        /// Static and shared by every caller; only Load sets it.
        /// </summary>
        private static ScriptureCatalog _current;

        /// <summary>
        /// Book count per breakthrough, indexed by ordinal - 1. Its length is tiers × meridians.
        /// </summary>
        private readonly int[] _books;

        /// <summary>Bản đang dùng — <see cref="Load"/> nạp.</summary>
        public static ScriptureCatalog Current { get { return _current; } }
        public static bool IsLoaded { get { return _current != null; } }

        public static ScriptureCatalog Load(string json)
        {
            // The assignment runs only after Parse returns, so a parse error leaves the previous
            // Current in place.
            return _current = Parse(json);
        }

        public int MinLevel { get; }
        /// <summary>
        /// The most completed tiers one meridian may be ahead of the other before
        /// ScriptureRules.CanOpen blocks starting a new tier.
        /// </summary>
        public int MaxLead { get; }

        public int SwitchCooldownSeconds { get; }
        public string CoreGoods { get; }
        public string BookGoods { get; }
        public IReadOnlyList<ScriptureTier> Tiers { get; }
        public IReadOnlyList<MeridianDefinition> Meridians { get; }

        /// <summary>Số nhân chỉ số cho mạch trùng class; 1 là bỏ qua.</summary>
        public int OwnClassScale { get; private set; } = 1;

        private ScriptureCatalog(int minLevel, int maxLead, int switchCooldownSeconds, string coreGoods, string bookGoods,
            List<ScriptureTier> tiers, int[] books, List<MeridianDefinition> meridians)
        {
            MinLevel = minLevel;
            MaxLead = maxLead;
            SwitchCooldownSeconds = switchCooldownSeconds;
            CoreGoods = coreGoods;
            BookGoods = bookGoods;
            Tiers = tiers;
            _books = books;
            Meridians = meridians;
        }

        public int TierCount { get { return Tiers.Count; } }

        /// <summary>
        /// Total nodes per meridian; for example, 3 tiers give 30.
        /// </summary>
        public int NodeCount { get { return Tiers.Count * NodesPerTier; } }
        /// <summary>
        /// Equals tier count times meridian count, since every tier of every meridian is one
        /// breakthrough.
        /// </summary>
        public int BreakthroughCount { get { return _books.Length; } }

        public int BooksFor(int ordinal)
        {
            // Ordinals are 1-based. For example, with 6 breakthroughs, BooksFor(0) and BooksFor(7)
            // both return 0 instead of throwing.
            if (ordinal < 1 || ordinal > _books.Length) return 0;
            return _books[ordinal - 1];
        }

        /// <summary>Key sách riêng của mạch cấp <paramref name="tierIndex"/> (0-based). Thiếu/sai độ dài thì
        /// rơi về <see cref="BookGoods"/>.</summary>
        public string BookGoodsFor(int tierIndex)
        {
            // Parse builds the per-tier array only when its length equals the tier count, so an
            // in-range index always finds an entry.
            if (_bookGoodsByTier == null || tierIndex < 0 || tierIndex >= _bookGoodsByTier.Length) return BookGoods;
            return _bookGoodsByTier[tierIndex];
        }

        /// <summary>Mọi key sách server có thể trừ, không lặp.</summary>
        public IEnumerable<string> AllBookGoods()
        {
            // A new set is made for each enumeration, so every pass yields the default key first,
            // then each per-tier key the first time it appears.
            var seen = new HashSet<string>();
            if (seen.Add(BookGoods)) yield return BookGoods;
            if (_bookGoodsByTier != null)
                foreach (string g in _bookGoodsByTier)
                    if (seen.Add(g)) yield return g;
        }
        /// <summary>
        /// Set through the object initializer in Parse; null when the JSON has no
        /// "bookGoodsByTier".
        /// </summary>
        private string[] _bookGoodsByTier;

        public bool TryGet(string key, out MeridianDefinition meridian)
        {
            // Linear scan in declaration order, where the first meridian with the key wins; there
            // are at most MeridianSlots meridians.
            for (int i = 0; i < Meridians.Count; i++)
            {
                if (Meridians[i].Key == key) { meridian = Meridians[i]; return true; }
            }
            meridian = null;
            return false;
        }

        public static ScriptureCatalog Parse(string json)
        {
            JsonValue root = ConfigReader.ParseObject(FileName, json);
            // Each ReadInt call passes its own limits: minLevel 1 to 1000, maxLead 1 to 100,
            // switchCooldownSeconds 0 to 86400.
            int minLevel = (int)ConfigReader.ReadInt(FileName, root, "minLevel", Loc.T("gốc"), "scripture", 1, 1000);
            int maxLead = (int)ConfigReader.ReadInt(FileName, root, "maxLead", Loc.T("gốc"), "scripture", 1, 100);
            int switchCooldownSeconds = (int)ConfigReader.ReadInt(FileName, root, "switchCooldownSeconds", Loc.T("gốc"), "scripture",
                0, 86400);
            string coreGoods = ConfigReader.ReadString(FileName, root, "coreGoods", Loc.T("gốc"), "scripture");
            string bookGoods = ConfigReader.ReadString(FileName, root, "bookGoods", Loc.T("gốc"), "scripture");

            // Tiers must be read before meridians, because each meridian's skill count is checked
            // against tiers.Count.
            List<ScriptureTier> tiers = new List<ScriptureTier>();
            JsonValue tierArray = ConfigReader.RequireArray(FileName, root, "tiers");
            for (int i = 0; i < tierArray.Count; i++)
            {
                JsonValue e = tierArray[i];
                ConfigReader.RequireObjectElement(FileName, e, "tiers");
                // Location labels are 1-based, so the first tier is reported as number 1.
                string where = Loc.T("cấp ") + (i + 1).ToString();
                tiers.Add(new ScriptureTier(
                    (int)ConfigReader.ReadInt(FileName, e, "cores", "tiers", where, 0, 10000),
                    (int)ConfigReader.ReadInt(FileName, e, "points", "tiers", where, 0, 10000)));
            }

            List<MeridianDefinition> meridians = new List<MeridianDefinition>();
            HashSet<string> keys = new HashSet<string>();
            // Shared across all meridians, so a skill id may belong to only one meridian.
            HashSet<int> seenSkills = new HashSet<int>();
            JsonValue meridianArray = ConfigReader.RequireArray(FileName, root, "meridians");
            for (int i = 0; i < meridianArray.Count; i++)
            {
                JsonValue e = meridianArray[i];
                ConfigReader.RequireObjectElement(FileName, e, "meridians");
                // keys collects every meridian key read so far and is passed to ReadKey.
                string key = ConfigReader.ReadKey(FileName, e, "meridians", keys);
                string name = ConfigReader.ReadString(FileName, e, "name", "meridians", key);
                string baseClass = ConfigReader.ReadString(FileName, e, "class", "meridians", key);
                List<string> nodes = ReadNodes(FileName, e, key);
                List<int> skills = ReadSkills(FileName, e, key, tiers.Count, seenSkills);
                // gearClass is read only when Member returns a value; otherwise MeridianDefinition
                // falls back to the base class.
                string gearClass = e.Member("gearClass") == null
                    ? null
                    : ConfigReader.ReadString(FileName, e, "gearClass", "meridians", key);
                meridians.Add(new MeridianDefinition(key, name, baseClass, nodes, skills, gearClass));
            }
            // Checked after all meridians are read, against ScriptureRules.MeridianSlots.
            if (meridians.Count > ScriptureRules.MeridianSlots)
            {
                throw new ConfigException(FileName,
                    "\"meridians\" có " + meridians.Count + " mạch, tối đa "
                        + ScriptureRules.MeridianSlots + " (số ô lưu tiến độ)");
            }

            // Needs the final tier and meridian counts, so it runs after both. For example, 3
            // tiers and 2 meridians need books for breakthroughs 1 to 6.
            int[] books = ReadBooks(FileName, root, tiers.Count * meridians.Count);

            // Optional. Absent means 1, which leaves stats unscaled; when present it must be 1 to
            // 10.
            int ownClassScale = root.Member("ownClassScale") == null
                ? 1
                : (int)ConfigReader.ReadInt(FileName, root, "ownClassScale", Loc.T("gốc"), "scripture", 1, 10);

            string[] bookGoodsByTier = null;
            JsonValue bookGoodsValue = root.Member("bookGoodsByTier");
            if (bookGoodsValue != null)
            {
                // Must be an array with exactly one entry per tier; a wrong length is rejected,
                // not padded.
                if (bookGoodsValue.Kind != JsonKind.Array || bookGoodsValue.Count != tiers.Count)
                    throw new ConfigException(FileName,
                        "\"bookGoodsByTier\" phải là mảng " + tiers.Count + " key sách (mỗi cấp mạch một)",
                        bookGoodsValue.Line);
                bookGoodsByTier = new string[tiers.Count];
                int i3 = 0;
                foreach (JsonValue v in bookGoodsValue.Items())
                {
                    // Each entry must be a non-empty string; numbers and "" are rejected with the
                    // entry's location.
                    if (v.Kind != JsonKind.String || string.IsNullOrEmpty(v.AsString()))
                        throw new ConfigException(FileName,
                            "\"bookGoodsByTier\" chỉ nhận key sách (chuỗi)", v.Line);
                    bookGoodsByTier[i3++] = v.AsString();
                }
            }

            // OwnClassScale and _bookGoodsByTier are set in an initializer because the constructor
            // does not take them.
            return new ScriptureCatalog(minLevel, maxLead, switchCooldownSeconds, coreGoods, bookGoods, tiers, books, meridians)
                { OwnClassScale = ownClassScale, _bookGoodsByTier = bookGoodsByTier };
        }

        private static List<string> ReadNodes(string file, JsonValue element, string key)
        {
            JsonValue nodes = ConfigReader.RequireField(file, element, "nodes");
            // Exactly NodesPerTier entries are required, whatever the tier count.
            if (nodes.Kind != JsonKind.Array || nodes.Count != NodesPerTier)
            {
                throw new ConfigException(file, "\"nodes\" của mạch \"" + key + "\" phải là mảng "
                    + NodesPerTier + " chỉ số", nodes.Line);
            }
            List<string> result = new List<string>();
            foreach (JsonValue value in nodes.Items())
            {
                // Non-string entries become null, which IndexOf never finds in StatFields, so they
                // fail the same check as unknown names.
                string node = value.Kind == JsonKind.String ? value.AsString() : null;
                if (Array.IndexOf(StatFields, node) < 0)
                {
                    throw new ConfigException(file, "\"nodes\" của mạch \"" + key + "\" có chỉ số lạ; chỉ nhận "
                        + string.Join(", ", StatFields), value.Line);
                }
                result.Add(node);
            }
            return result;
        }

        private static List<int> ReadSkills(string file, JsonValue element, string key, int tierCount,
            HashSet<int> seen)
        {
            JsonValue skills = ConfigReader.RequireField(file, element, "skills");
            // One skill per tier, so the array length must equal the tier count read earlier.
            if (skills.Kind != JsonKind.Array || skills.Count != tierCount)
            {
                throw new ConfigException(file, "\"skills\" của mạch \"" + key + "\" phải có đúng "
                    + tierCount + " chiêu, mỗi cấp một chiêu", skills.Line);
            }
            List<int> result = new List<int>();
            foreach (JsonValue value in skills.Items())
            {
                if (value.Kind != JsonKind.Number)
                    throw new ConfigException(file, "\"skills\" của mạch \"" + key + "\" chỉ chứa id chiêu", value.Line);
                int id = (int)value.AsInteger();
                // Zero and negative ids are rejected. seen.Add returns false for an id already
                // used by this meridian or an earlier one.
                if (id <= 0 || !seen.Add(id))
                    throw new ConfigException(file, "chiêu " + id + " của mạch \"" + key + "\" không hợp lệ hoặc bị trùng", value.Line);
                result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// Expands the "books" ranges into one count per breakthrough.
        /// </summary>
        private static int[] ReadBooks(string file, JsonValue root, int breakthroughs)
        {
            JsonValue ranges = ConfigReader.RequireArray(file, root, "books");
            int[] table = new int[breakthroughs];
            // First breakthrough not yet covered; each range must start exactly here.
            int next = 1;
            for (int i = 0; i < ranges.Count; i++)
            {
                JsonValue e = ranges[i];
                ConfigReader.RequireObjectElement(file, e, "books");
                string where = Loc.T("dải ") + (i + 1).ToString();
                // The lower limit of next forces ranges into ascending order with no gap or
                // overlap, and each range covers at least one breakthrough.
                int upTo = (int)ConfigReader.ReadInt(file, e, "upTo", "books", where, next, breakthroughs);
                int n = (int)ConfigReader.ReadInt(file, e, "count", "books", where, 0, 1000);
                // For example, with 6 breakthroughs, ranges {upTo 2, count 1} and {upTo 6, count
                // 3} fill the table as 1, 1, 3, 3, 3, 3.
                for (int j = next; j <= upTo; j++)
                {
                    table[j - 1] = n;
                }
                next = upTo + 1;
            }
            // The last range must end at the final breakthrough, so stopping at 4 of 6 is an
            // error. With zero breakthroughs, an empty "books" array passes.
            if (next != breakthroughs + 1)
            {
                throw new ConfigException(file, "\"books\" phải phủ tới lần đột phá " + breakthroughs
                    + ", đang dừng ở " + (next - 1), ranges.Line);
            }
            return table;
        }
    }

    /// <summary>Giá một ô.</summary>
    public readonly struct MeridianNodeCost
    {
        public int Cores { get; }
        public int Books { get; }

        /// <summary>Key sách của cấp này, hoặc null khi ô không cần sách.</summary>
        public string BookGoods { get; }

        public MeridianNodeCost(int cores, int books, string bookGoods = null)
        {
            Cores = cores;
            Books = books;
            // The book key is dropped when no books are needed, so a zero-book cost always carries
            // null.
            BookGoods = books > 0 ? bookGoods : null;
        }
    }
}
