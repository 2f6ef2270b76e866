/*
 * Holds the enhancement rules read from one JSON text: the hole count, per-hole drill, inlay and
 * remove costs, and two modulus tables split at HighSide. It also holds the stones that drill or
 * inlay a range of holes, optional level-based fee multipliers and the BloodyEnhanceRules. Parse
 * builds a new EnhanceCatalog and rejects any malformed or inconsistent section with a
 * ConfigException. Load and LoadFromFile also publish the result in a static slot that Current
 * reads, so one of them must run before Current is used. Cost lookups answer int.MaxValue for a
 * hole outside the cost tables, and the level-scaled overloads pass that marker through untouched
 * while clamping real prices to 1..int.MaxValue-1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Quy tắc Ngọc Thức Tỉnh: cấp tối đa, số kill gốc PvE/PvP và phần thưởng mỗi cấp.
    /// </summary>
    public sealed class BloodyEnhanceRules
    {
        /// <summary>
        /// Parse reads MaxLevel within 1..100 and both base counts within 1..1000000, so neither
        /// count is ever zero.
        /// </summary>
        public int MaxLevel { get; private set; }
        public int PveBaseCount { get; private set; }
        public int PvpBaseCount { get; private set; }
        /// <summary>
        /// Parse reads AttackPercentPerLevel within 0..1000 and CriticalLevelPerLevel within
        /// 0..1000.
        /// </summary>
        public double AttackPercentPerLevel { get; private set; }
        public int CriticalLevelPerLevel { get; private set; }

        /// <summary>
        /// Internal, so code outside this assembly cannot build one; Parse creates it after
        /// range-checking every argument.
        /// </summary>
        internal BloodyEnhanceRules(int maxLevel, int pveBaseCount, int pvpBaseCount,
            double attackPercentPerLevel, int criticalLevelPerLevel)
        {
            MaxLevel = maxLevel;
            PveBaseCount = pveBaseCount;
            PvpBaseCount = pvpBaseCount;
            AttackPercentPerLevel = attackPercentPerLevel;
            CriticalLevelPerLevel = criticalLevelPerLevel;
        }
    }

    /// <summary>
    /// Một loại đá dùng để đục lỗ hoặc khảm ngọc trong một khoảng lỗ.
    /// </summary>
    public sealed class EnhanceStone
    {
        /// <summary>Mã đá.</summary>
        public string Key { get; private set; }
        /// <summary>"Drill" = đục lỗ, "Inlay" = khảm lỗ.</summary>
        public StoneUse Use { get; private set; }
        /// <summary>
        /// Inclusive hole range, both ends within 0..63 and HolesFrom never above HolesTo, as Parse
        /// checks; it is not bounded by the catalog's own Holes.
        /// </summary>
        public int HolesFrom { get; private set; }
        public int HolesTo { get; private set; }
        /// <summary>Tỉ lệ rớt Vết Xước (nút). Chỉ áp dụng cho đá Inlay.</summary>
        public int ChanceChipped { get; private set; }
        /// <summary>Tỉ lệ rớt Thành công (thanh). Chỉ Inlay.</summary>
        public int ChanceSuccess { get; private set; }
        /// <summary>Tỉ lệ rớt Lấp lánh (lắp lánh). Chỉ Inlay.</summary>
        public int ChanceFlash { get; private set; }

        /// <summary>
        /// For a Drill stone Parse passes all three chances as 0; for an Inlay stone they add up to
        /// exactly 100.
        /// </summary>
        internal EnhanceStone(string key, StoneUse use, int holesFrom, int holesTo,
            int chanceChipped, int chanceSuccess, int chanceFlash)
        {
            Key = key;
            Use = use;
            HolesFrom = holesFrom;
            HolesTo = holesTo;
            ChanceChipped = chanceChipped;
            ChanceSuccess = chanceSuccess;
            ChanceFlash = chanceFlash;
        }

        /// <summary>
        /// Both ends are inclusive: a stone with HolesFrom 2 and HolesTo 4 fits holes 2, 3 and 4
        /// and nothing else.
        /// </summary>
        public bool Fits(int hole)
        {
            return hole >= HolesFrom && hole <= HolesTo;
        }

        /// <summary>Quay một số 1..100, trả về cấp sẽ ra: 1 = Vết Xước, 2 = Thành công, 3 = Lấp lánh.</summary>
        public sbyte LevelFor(int roll)
        {
            // Cumulative thresholds: with chances 50/30/20, rolls 1..50 give 1, 51..80 give 2 and
            // 81..100 give 3. A roll above 100 also gives 3, and for a Drill stone, whose chances
            // are all 0, every roll of 1 or more gives 3.
            if (roll <= ChanceChipped)
                return 1;

            if (roll <= ChanceChipped + ChanceSuccess)
                return 2;

            return 3;
        }

        public override string ToString()
        {
            return Key;
        }
    }

    public sealed class EnhanceCatalog
    {
        /// <summary>
        /// Used as the file label in every ConfigException, even when LoadFromFile reads another
        /// path; that path only appears in the missing-file message.
        /// </summary>
        public const string FileName = "config/enhance.json";

        /// <summary>
        /// Set only by Load; Parse on its own leaves it alone. Current throws while it is null.
        /// </summary>
        private static EnhanceCatalog _current;

        /// <summary>
        /// Hole count within 1..64; every cost table must hold exactly this many entries.
        /// </summary>
        public int Holes { get; private set; }
        /// <summary>
        /// First position that uses the High table, within 0..Holes; when it equals Holes,
        /// positions 0..Holes-1 all use Normal.
        /// </summary>
        public int HighSide { get; private set; }
        public GemModulus Normal { get; private set; }
        public GemModulus High { get; private set; }
        public BloodyEnhanceRules Bloody { get; private set; }
        /// <summary>
        /// Read within 1..10000, so it is never zero.
        /// </summary>
        public int RepairPriceDivisor { get; private set; }

        /// <summary>
        /// _stones keeps file order, including repeated keys; in the ordinal _stonesByKey a later
        /// stone with the same key replaces the earlier one.
        /// </summary>
        private List<EnhanceStone> _stones;
        private Dictionary<string, EnhanceStone> _stonesByKey;
        /// <summary>
        /// Indexed by hole position and exactly Holes long. Entries are JSON numbers cast to int,
        /// so a fractional price is truncated.
        /// </summary>
        private int[] _drillCosts;
        private int[] _inlayCosts;
        private int[] _removeCosts;

        /// <summary>
        /// Private, so Parse is the only way to get an instance, and it fills every field.
        /// </summary>
        private EnhanceCatalog()
        {
        }

        public IReadOnlyList<EnhanceStone> Stones { get { return _stones; } }

        /// <summary>
        /// A null key returns false here instead of reaching Dictionary.TryGetValue, which throws
        /// on null; the match is ordinal, so case matters.
        /// </summary>
        public bool TryGetStone(string key, out EnhanceStone stone)
        {
            if (key == null)
            {
                stone = null;
                return false;
            }
            return _stonesByKey.TryGetValue(key, out stone);
        }

        /// <summary>int.MaxValue = lỗ đó không đục/khảm/gỡ được.</summary>
        public int DrillCost(int hole)
        {
            // Any position outside 0..Holes-1, negative ones included, comes back from CostAt as
            // int.MaxValue.
            return CostAt(_drillCosts, hole);
        }

        public int InlayCost(int hole)
        {
            return CostAt(_inlayCosts, hole);
        }

        public int RemoveCost(int hole)
        {
            return CostAt(_removeCosts, hole);
        }

        /// <summary>Giá đục lỗ đã quy đổi theo cấp vũ khí/trang bị.</summary>
        public int DrillCost(int hole, int itemLevel)
        {
            // The raw lookup runs first so its int.MaxValue marker reaches Scaled and is passed
            // through instead of being scaled into a price.
            return Scaled(DrillCost(hole), itemLevel);
        }

        /// <summary>Giá khảm ngọc đã quy đổi — xem DrillCost(hole, itemLevel).</summary>
        public int InlayCost(int hole, int itemLevel)
        {
            return Scaled(InlayCost(hole), itemLevel);
        }

        /// <summary>Giá gỡ ngọc đã quy đổi — xem DrillCost(hole, itemLevel).</summary>
        public int RemoveCost(int hole, int itemLevel)
        {
            return Scaled(RemoveCost(hole), itemLevel);
        }

        /// <summary>Hệ số áp cho cấp vũ khí/trang bị. 1.0 = giữ nguyên giá.</summary>
        public double FeeMultiplier(int itemLevel)
        {
            // The list ascends strictly by level, so the last entry at or below itemLevel wins.
            // Example: entries (10, 1.5) and (30, 2.0) give 1.0 for level 5, 1.5 for levels 10..29
            // and 2.0 from 30 up; an empty list always gives 1.0.
            double result = 1d;
            for (int i = 0; i < _feeMultipliers.Count; i++)
                if (_feeMultipliers[i].Key <= itemLevel) result = _feeMultipliers[i].Value;
            return result;
        }

        private int Scaled(int cost, int itemLevel)
        {
            if (cost == int.MaxValue) return cost;   //"không làm được" — không phải giá đắt
            // Example: cost 250 at multiplier 1.5 is 375, and cost 3 at 0.5 is 1.5, rounded away
            // from zero to 2. The product is held in a long so large costs cannot wrap before the
            // clamp.
            long scaled = (long)Math.Round(cost * FeeMultiplier(itemLevel), MidpointRounding.AwayFromZero);
            if (scaled < 1) scaled = 1;   //giá quy đổi không bao giờ bằng 0
            // Real prices are capped at int.MaxValue - 1, so however large they get they can never
            // be confused with the int.MaxValue "cannot do" marker.
            return scaled <= int.MaxValue - 1 ? (int)scaled : int.MaxValue - 1;
        }

        private static int CostAt(int[] table, int hole)
        {
            return hole < 0 || hole >= table.Length ? int.MaxValue : table[hole];
        }

        /// <summary>Catalog đang dùng. Game-server gọi Load/LoadFromFile lúc khởi động — không có bản
        /// mặc định trong code.</summary>
        public static EnhanceCatalog Current
        {
            // Reads the static once into a local, so the null check and the returned value refer
            // to the same catalog even if Load replaces it in between.
            get
            {
                EnhanceCatalog catalog = _current;
                if (catalog == null)
                    throw new ConfigException(FileName, "EnhanceCatalog chưa được nạp. Gọi EnhanceCatalog.Load/LoadFromFile lúc khởi động.");

                return catalog;
            }
        }

        /// <summary>
        /// Lets callers test for a catalog before touching Current, which throws when none is
        /// loaded.
        /// </summary>
        public static bool IsLoaded { get { return _current != null; } }

        /// <summary>Hệ số của một lỗ theo vị trí — lỗ dưới HighSide dùng Normal, từ HighSide trở lên dùng High.</summary>
        public GemModulus ModulusAt(int position)
        {
            // Example: with HighSide 3, positions 0, 1 and 2 use Normal and 3 onward use High;
            // positions are not bounded by Holes here.
            return position >= HighSide ? High : Normal;
        }

        public static EnhanceCatalog LoadFromFile(string path)
        {
            // Checked first so a missing file is reported through ConfigException like every other
            // configuration error.
            if (!File.Exists(path))
                throw new ConfigException(FileName, "không tìm thấy file: " + path);

            return Load(File.ReadAllText(path));
        }

        public static EnhanceCatalog Load(string json)
        {
            // Parse finishes before the assignment, so a failing parse throws and any previously
            // loaded catalog stays current.
            var loaded = Parse(json);
            _current = loaded;
            return loaded;
        }

        /// <summary>
        /// Starts empty so prices are unchanged by default; Parse replaces it with the ascending
        /// list from ReadFeeMultipliers.
        /// </summary>
        private List<KeyValuePair<int, double>> _feeMultipliers = new List<KeyValuePair<int, double>>();

        public static EnhanceCatalog Parse(string json)
        {
            JsonValue root = ConfigReader.ParseObject(FileName, json);

            var catalog = new EnhanceCatalog();
            catalog.Holes = (int)ConfigReader.ReadInt(FileName, root, "holes", "enhance", "holes", 1, 64);
            catalog.HighSide = (int)ConfigReader.ReadInt(FileName, root, "highSide", "enhance", "highSide", 0, 64);

            // Besides the 0..64 range, highSide may not exceed the hole count read just above;
            // equal values are accepted.
            if (catalog.HighSide > catalog.Holes)
                throw new ConfigException(FileName,
                    "highSide " + catalog.HighSide + " lớn hơn số lỗ " + catalog.Holes + " — bảng hệ số cao sẽ không bao giờ dùng tới",
                    ConfigReader.LineOf(root, "highSide"));

            // Both modulus tables are required, each with three numbers in 0..100.
            catalog.Normal = ReadModulus(root, "normalModulus");
            catalog.High = ReadModulus(root, "highModulus");
            catalog.RepairPriceDivisor = (int)ConfigReader.ReadInt(FileName, root, "repairPriceDivisor", "enhance", "repairPriceDivisor", 1, 10000);

            // Read after Holes because each table's length is checked against it.
            catalog._drillCosts = ReadCosts(root, "drillCosts", catalog.Holes);
            catalog._inlayCosts = ReadCosts(root, "inlayCosts", catalog.Holes);
            catalog._removeCosts = ReadCosts(root, "removeCosts", catalog.Holes);
            catalog._feeMultipliers = ReadFeeMultipliers(root);

            catalog._stones = new List<EnhanceStone>();
            catalog._stonesByKey = new Dictionary<string, EnhanceStone>(StringComparer.Ordinal);

            // Each stones element must be an object; once its key is read, later error messages
            // name the stone by it.
            foreach (JsonValue element in ConfigReader.RequireArray(FileName, root, "stones").Items())
            {
                ConfigReader.RequireObjectElement(FileName, element, "stones");

                string key = ConfigReader.ReadString(FileName, element, "key", "stones", "stones");
                string use = ConfigReader.ReadString(FileName, element, "use", "stones", key);

                // Matched case-sensitively against exactly these two spellings.
                if (use != "Drill" && use != "Inlay")
                    throw new ConfigException(FileName, "đá \"" + key + "\" có use \"" + use + "\" không hợp lệ (Drill / Inlay)", ConfigReader.LineOf(element, "use"));

                int holesFrom = (int)ConfigReader.ReadInt(FileName, element, "holesFrom", "stones", key, 0, 63);
                int holesTo = (int)ConfigReader.ReadInt(FileName, element, "holesTo", "stones", key, 0, 63);

                if (holesFrom > holesTo)
                    throw new ConfigException(FileName, "đá \"" + key + "\" có holesFrom " + holesFrom + " lớn hơn holesTo " + holesTo, ConfigReader.LineOf(element, "holesFrom"));

                // Drill stones keep all three chances at 0 and need no chances object.
                int chipped = 0, success = 0, flash = 0;
                if (use == "Inlay")
                {
                    JsonValue chances = ConfigReader.RequireField(FileName, element, "chances");
                    chipped = (int)ConfigReader.ReadInt(FileName, chances, "nut", "chances", key, 0, 100);
                    success = (int)ConfigReader.ReadInt(FileName, chances, "thanh", "chances", key, 0, 100);
                    flash = (int)ConfigReader.ReadInt(FileName, chances, "lapLanh", "chances", key, 0, 100);

                    // The total must be exactly 100 so that LevelFor's cumulative thresholds cover
                    // a 1..100 roll with no gap; for example 40/40/30 is rejected at 110.
                    if (chipped + success + flash != 100)
                        throw new ConfigException(FileName, "đá \"" + key + "\" có tổng tỉ lệ " + (chipped + success + flash) + ", phải bằng 100", chances.Line);
                }

                var stone = new EnhanceStone(key, use == "Drill" ? StoneUse.Drill : StoneUse.Inlay,
                    holesFrom, holesTo, chipped, success, flash);

                catalog._stones.Add(stone);
                // Indexer assignment: a repeated key replaces the earlier stone in the map, while
                // both stay in _stones.
                catalog._stonesByKey[key] = stone;
            }

            // The bloody section is required; each of its five values has its own range below.
            JsonValue bloody = ConfigReader.RequireField(FileName, root, "bloody");

            catalog.Bloody = new BloodyEnhanceRules(
                (int)ConfigReader.ReadInt(FileName, bloody, "maxLevel", "bloody", "maxLevel", 1, 100),
                (int)ConfigReader.ReadInt(FileName, bloody, "pveBaseCount", "bloody", "pveBaseCount", 1, 1000000),
                (int)ConfigReader.ReadInt(FileName, bloody, "pvpBaseCount", "bloody", "pvpBaseCount", 1, 1000000),
                ConfigReader.ReadNumber(FileName, bloody, "attackPercentPerLevel", "bloody", "attackPercentPerLevel", 0d, 1000d),
                (int)ConfigReader.ReadInt(FileName, bloody, "criticalLevelPerLevel", "bloody", "criticalLevelPerLevel", 0, 1000));

            return catalog;
        }

        /// <summary>
        /// Optional section: an absent field yields an empty list. When present it must be an array
        /// of objects, each with fromLevel in 1..1000 and multiplier in 0.01..1000.
        /// </summary>
        private static List<KeyValuePair<int, double>> ReadFeeMultipliers(JsonValue root)
        {
            var result = new List<KeyValuePair<int, double>>();
            JsonValue array = root.Member("feeLevelMultipliers");
            if (array == null) return result;   //không khai báo — giữ nguyên giá
            if (array.Kind != JsonKind.Array)
                throw new ConfigException(FileName, "\"feeLevelMultipliers\" phải là một mảng", array.Line);
            foreach (JsonValue element in array.Items())
            {
                ConfigReader.RequireObjectElement(FileName, element, "feeLevelMultipliers");
                int fromLevel = (int)ConfigReader.ReadInt(FileName, element, "fromLevel", "feeLevelMultipliers", "?", 1, 1000);
                double multiplier = ConfigReader.ReadNumber(FileName, element, "multiplier", "feeLevelMultipliers", "?", 0.01, 1000d);
                // Strictly ascending: 10 followed by 10 or by 5 throws, which is what lets
                // FeeMultiplier take the last matching entry.
                if (result.Count > 0)
                    if (fromLevel <= result[result.Count - 1].Key)
                        throw new ConfigException(FileName, "feeLevelMultipliers phải tăng dần theo fromLevel", element.Line);
                result.Add(new KeyValuePair<int, double>(fromLevel, multiplier));
            }
            return result;
        }

        /// <summary>
        /// Every element must be a JSON number and the count must equal holes exactly, so 4 prices
        /// against 5 holes is rejected.
        /// </summary>
        private static int[] ReadCosts(JsonValue root, string field, int holes)
        {
            JsonValue array = ConfigReader.RequireField(FileName, root, field);
            if (array.Kind != JsonKind.Array)
                throw new ConfigException(FileName, "\"" + field + "\" phải là một mảng", array.Line);

            var values = new List<int>();
            foreach (JsonValue element in array.Items())
            {
                if (element.Kind != JsonKind.Number)
                    throw new ConfigException(FileName, "\"" + field + "\" chỉ được chứa số", element.Line);
                values.Add((int)element.AsNumber());
            }

            if (values.Count != holes)
                throw new ConfigException(FileName, "\"" + field + "\" có " + values.Count + " giá nhưng có " + holes + " lỗ", array.Line);

            return values.ToArray();
        }

        /// <summary>
        /// The fields nut, thanh and lapLanh fill the GemModulus values that For returns for levels
        /// 1, 2 and 3.
        /// </summary>
        private static GemModulus ReadModulus(JsonValue root, string field)
        {
            JsonValue modulus = ConfigReader.RequireField(FileName, root, field);
            return new GemModulus(
                ConfigReader.ReadNumber(FileName, modulus, "nut", field, field, 0d, 100d),
                ConfigReader.ReadNumber(FileName, modulus, "thanh", field, field, 0d, 100d),
                ConfigReader.ReadNumber(FileName, modulus, "lapLanh", field, field, 0d, 100d));
        }

        /// <summary>
        /// Clears only the published slot, so Current throws again until the next Load.
        /// </summary>
        internal static void ResetForTests()
        {
            _current = null;
        }
    }
}
