/*
 * Reads pet rules, optional chaos rules, pet species and pet skills from one JSON text into lookup
 * tables, and keeps the last loaded catalog in a static slot. Parse reads rules first, because
 * species checks need the quality list. It then reads species, giving each one an empty skill
 * list, and then attaches each skill to the list of its declared species. Last it checks every
 * SkillsFrom target and sorts each skill list. Load and LoadFromFile publish the result, and
 * Current throws until one of them has succeeded. All later queries only read the tables built
 * during Parse.
 */
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Pets;

/// <summary>
/// Bảng định nghĩa pet + kỹ năng nạp từ <c>config/pets.json</c> — dữ liệu THUẦN, không chạm người chơi/thế giới; chỉ trả lời "loài/kỹ năng nào, số nào".
/// Mỗi kỹ năng là MỘT object: loại (kind) chi phối việc đọc (vũ khí hay không, bán kính, nguyên tố, trạng thái).
/// </summary>
public sealed class PetCatalog
{
    public const string FileName = "config/pets.json";

    /// <summary>
    /// Species by id. Parse rejects duplicate ids, so each id maps to one species.
    /// </summary>
    private readonly Dictionary<byte, PetSpecies> _species = new();
    /// <summary>
    /// Species in file order. SpriteScale and RandomEggSpecies depend on this order.
    /// </summary>
    private readonly List<PetSpecies> _speciesOrder = new();
    /// <summary>
    /// Every skill by id, across all species. Skill ids are unique catalog-wide.
    /// </summary>
    private readonly Dictionary<ushort, PetSkillDefinition> _skills = new();
    /// <summary>
    /// Skill lists keyed by each species' own id, not its SkillsFrom. Every declared species gets a
    /// list, so a skill naming an undeclared species can be caught.
    /// </summary>
    private readonly Dictionary<byte, List<PetSkillDefinition>> _bySpecies = new();

    public PetRules Rules { get; private set; } = new();
    public ChaosRules Chaos { get; private set; } = new();

    /// <summary>
    /// Written only by Load; Parse on its own leaves it untouched.
    /// </summary>
    private static PetCatalog? _current;

    /// <summary>Phẩm của loài; -1 nếu loài không có.</summary>
    public int SpeciesQuality(byte species)
        => _species.TryGetValue(species, out var found) ? QualityIndex(found.Quality) : -1;

    /// <summary>Giá tổng hóa theo phẩm của loài; 0 nếu loài không có.</summary>
    public int FusionCost(byte species)
        => _species.TryGetValue(species, out var found) ? Chaos.FusionCostFor(found.Quality) : 0;

    /// <summary>Catalog hiện hành. Chưa nạp thì nổ.</summary>
    public static PetCatalog Current => _current ?? throw new ConfigException(FileName, "PetCatalog chưa được nạp. Gọi PetCatalog.Load/LoadFromFile lúc khởi động.");

    public static bool IsLoaded => _current is not null;

    /// <summary>
    /// Returns the internal list itself, typed as read-only.
    /// </summary>
    public IReadOnlyList<PetSpecies> Species() => _speciesOrder;
    public bool TryGetSpecies(byte id, out PetSpecies species) => _species.TryGetValue(id, out species!);

    /// <summary>Loài mang sách kỹ năng cho loài này; loài không có thì trả lại chính nó.</summary>
    public byte SkillSpecies(byte species)
        => _species.TryGetValue(species, out var found) ? found.SkillsFrom : species;

    /// <summary>
    /// Tỉ lệ vẽ của loài đầu tiên dùng <paramref name="sprite"/> (lúc non hoặc lúc trưởng thành). 1 nếu không có loài nào.
    /// </summary>
    public double SpriteScale(ushort sprite)
    {
        // The first species in file order wins. If two species share a sprite, the earlier one's
        // scale is returned.
        foreach (var species in _speciesOrder)
        {
            if (species.ChildSprite == sprite || species.AdultSprite == sprite) return species.Scale;
        }
        return 1;
    }

    /// <summary>Các loài ra được từ trứng ngẫu nhiên.</summary>
    public List<PetSpecies> RandomEggSpecies()
    {
        // Builds a new list on every call, in file order.
        var random = new List<PetSpecies>();
        foreach (var species in _speciesOrder) if (species.RandomEgg) random.Add(species);
        return random;
    }

    public bool TryGetSkill(ushort id, out PetSkillDefinition skill) => _skills.TryGetValue(id, out skill!);
    /// <summary>Kỹ năng của loài (ĐÃ thay loài qua <see cref="SkillSpecies"/>), theo thứ tự học.</summary>
    public IReadOnlyList<PetSkillDefinition> SkillsOf(byte species)
        => _bySpecies.TryGetValue(SkillSpecies(species), out var list) ? list : [];

    /// <summary>Chỉ số phẩm theo key (Green/Blue/…); -1 nếu không có.</summary>
    public int QualityIndex(string key)
    {
        // A linear scan with exact, case-sensitive matching. The index is the quality's position
        // in the rules "qualities" array, so file order sets the rank.
        var qualities = Rules.Qualities;
        for (var i = 0; i < qualities.Count; i++) if (qualities[i].Quality == key) return i;
        return -1;
    }

    /// <summary>Phẩm theo chỉ số, kẹp vào khoảng.</summary>
    public PetQualityRule Quality(int index)
    {
        var qualities = Rules.Qualities;
        // Guards an empty quality list by returning a fresh default rule instead of indexing.
        if (qualities.Count == 0) return new PetQualityRule();
        // Clamps the index into range: with 3 qualities, 5 gives index 2 and -1 gives index 0.
        return qualities[Math.Max(0, Math.Min(qualities.Count - 1, index))];
    }

    public static PetCatalog LoadFromFile(string path)
    {
        // The error message names the given path, while FileName stays the logical config name.
        if (!File.Exists(path)) throw new ConfigException(FileName, $"không tìm thấy file: {path}");
        return Load(File.ReadAllText(path));
    }

    /// <summary>
    /// If Parse throws, the assignment never runs and any catalog loaded earlier stays current.
    /// </summary>
    public static PetCatalog Load(string json) => _current = Parse(json);

    /// <summary>
    /// Builds a catalog without publishing it, so callers can validate JSON without touching
    /// Current.
    /// </summary>
    public static PetCatalog Parse(string json)
    {
        var root = ConfigReader.ParseObject(FileName, json);
        // Rules are read before species because species validation calls catalog.QualityIndex,
        // which reads Rules.Qualities.
        var catalog = new PetCatalog
        {
            Rules = ReadRules(ConfigReader.RequireField(FileName, root, "rules"))
        };
        // When "chaos" is absent, the catalog keeps a default ChaosRules.
        if (root.Member("chaos") is not null) catalog.Chaos = ReadChaos(root.Member("chaos")!);

        foreach (var element in ConfigReader.RequireArray(FileName, root, "species").Items())
        {
            ConfigReader.RequireObjectElement(FileName, element, "species");
            var species = new PetSpecies
            {
                Id = (byte)ConfigReader.ReadInt(FileName, element, "id", "species", "", 1, 255),
                Name = ConfigReader.ReadString(FileName, element, "name", "species", ""),
                ChildSprite = (ushort)ConfigReader.ReadInt(FileName, element, "childSprite", "species", "", 1, 65535),
                AdultSprite = (ushort)ConfigReader.ReadInt(FileName, element, "adultSprite", "species", "", 1, 65535),
                Portrait = (int)ConfigReader.ReadInt(FileName, element, "portrait", "species", "", 0, 100000),
                RandomEgg = element.Member("randomEgg") is null || element.Member("randomEgg")!.AsBool(),
                // Tỉ lệ vẽ của loài. Mặc định 1 — xem PetSpecies.Scale.
                Scale = element.Member("scale") is null ? 1 : ConfigReader.ReadNumber(FileName, element, "scale", "species", "", 0.1, 5),
                Quality = element.Member("quality") is null ? "" : element.Member("quality")!.AsString()!,
            };
            // A quality that is given must name one of the rule qualities.
            if (species.Quality.Length > 0 && catalog.QualityIndex(species.Quality) < 0)
                throw new ConfigException(FileName, $"loài {species.Id} có phẩm lạ \"{species.Quality}\"", element.Line);
            // Defaults to the species' own id. The target is checked only after every species is
            // read, because it may refer to a later entry.
            species.SkillsFrom = element.Member("skillsFrom") is null
                ? species.Id
                : (byte)ConfigReader.ReadInt(FileName, element, "skillsFrom", "species", "", 1, 255);
            if (catalog._species.ContainsKey(species.Id)) throw new ConfigException(FileName, $"loài pet {species.Id} khai hai lần", element.Line);
            catalog._species[species.Id] = species;
            catalog._speciesOrder.Add(species);
            // Creates the empty list that later skill entries are appended to.
            catalog._bySpecies[species.Id] = [];
        }
        // The file must declare at least one species.
        if (catalog._species.Count == 0) throw new ConfigException(FileName, "\"species\" rỗng");
        // At least one species must be obtainable from random eggs.
        if (catalog.RandomEggSpecies().Count == 0) throw new ConfigException(FileName, "không loài nào ra từ trứng ngẫu nhiên");

        foreach (var element in ConfigReader.RequireArray(FileName, root, "skills").Items())
        {
            ConfigReader.RequireObjectElement(FileName, element, "skills");
            var skill = ReadSkill(element);
            if (catalog._skills.ContainsKey(skill.Id)) throw new ConfigException(FileName, $"kỹ năng pet {skill.Id} khai hai lần", element.Line);
            // A skill is attached to the species it declares, not resolved through SkillsFrom, and
            // that species must already be declared.
            if (!catalog._bySpecies.TryGetValue(skill.Species, out var list))
                throw new ConfigException(FileName, $"kỹ năng pet {skill.Id} thuộc loài {skill.Species} không có", element.Line);
            catalog._skills[skill.Id] = skill;
            list.Add(skill);
        }

        // PetSpecies.SkillsFrom phải trỏ vào một loài đang có, nếu không pet sẽ không có kỹ năng nào để dùng.
        foreach (var species in catalog._speciesOrder)
            if (!catalog._species.ContainsKey(species.SkillsFrom))
                throw new ConfigException(FileName, $"loài {species.Id} mượn kỹ năng của loài {species.SkillsFrom} không có");

        // Xếp kỹ năng riêng từng loài: THEO MỨC CẦN RỒI ĐẾN ID.
        foreach (var list in catalog._bySpecies.Values)
            list.Sort((a, b) => a.NeedLevel == b.NeedLevel ? a.Id.CompareTo(b.Id) : a.NeedLevel.CompareTo(b.NeedLevel));
        // By this point each skill list is sorted by NeedLevel, then by Id. For example,
        // (needLevel 10, id 9), (10, 7) and (20, 3) become id 7, 9, 3, which is the order SkillsOf
        // returns.
        return catalog;
    }

    private static PetRules ReadRules(JsonValue node)
    {
        // Every field is required. Each read enforces the range shown, so the int casts cannot
        // lose data.
        var rules = new PetRules
        {
            RosterSize = (int)ConfigReader.ReadInt(FileName, node, "rosterSize", "rules", "", 1, 100),
            CarrySlots = (int)ConfigReader.ReadInt(FileName, node, "carrySlots", "rules", "", 1, 4),
            HatchMinutes = (int)ConfigReader.ReadInt(FileName, node, "hatchMinutes", "rules", "", 1, 100000),
            FeedMax = (int)ConfigReader.ReadInt(FileName, node, "feedMax", "rules", "", 1, 100000),
            FeedDecayPerMinute = (int)ConfigReader.ReadInt(FileName, node, "feedDecayPerMinute", "rules", "", 0, 100000),
            HatchFeeding = (int)ConfigReader.ReadInt(FileName, node, "hatchFeeding", "rules", "", 1, 100000),
            ReviveFeeding = (int)ConfigReader.ReadInt(FileName, node, "reviveFeeding", "rules", "", 1, 100000),
            EvolveFeeding = (int)ConfigReader.ReadInt(FileName, node, "evolveFeeding", "rules", "", 1, 100000),
            GrowthPointsToEvolve = (int)ConfigReader.ReadInt(FileName, node, "growthPointsToEvolve", "rules", "", 1, 100),
            FightPointsPerEvolvePoint = (int)ConfigReader.ReadInt(FileName, node, "fightPointsPerEvolvePoint", "rules", "", 1, 100000),
            MaxEvolvePoints = (int)ConfigReader.ReadInt(FileName, node, "maxEvolvePoints", "rules", "", 0, 1000),
            HealthyAbove = (int)ConfigReader.ReadInt(FileName, node, "healthyAbove", "rules", "", 0, 100000),
            HealthyMinutesPerFightPoint = (int)ConfigReader.ReadInt(FileName, node, "healthyMinutesPerFightPoint", "rules", "", 1, 100000),
            AbilityMax = (int)ConfigReader.ReadInt(FileName, node, "abilityMax", "rules", "", 0, 100),
            RagePercent = ConfigReader.ReadNumber(FileName, node, "ragePercent", "rules", "", 0, 1000),
            WitPercent = ConfigReader.ReadNumber(FileName, node, "witPercent", "rules", "", 0, 1000),
            AgilePercent = ConfigReader.ReadNumber(FileName, node, "agilePercent", "rules", "", 0, 9),
            AttackSeconds = ConfigReader.ReadNumber(FileName, node, "attackSeconds", "rules", "", 0.2, 60),
            ReachBonus = ConfigReader.ReadNumber(FileName, node, "reachBonus", "rules", "", 0, 20),
            HealHpBelow = ConfigReader.ReadNumber(FileName, node, "healHpBelow", "rules", "", 0, 1),
            HealMpBelow = ConfigReader.ReadNumber(FileName, node, "healMpBelow", "rules", "", 0, 1),
            AreaMaxTargets = (int)ConfigReader.ReadInt(FileName, node, "areaMaxTargets", "rules", "", 1, 100),
            HealHpDivisor = ConfigReader.ReadNumber(FileName, node, "healHpDivisor", "rules", "", 1, 100000),
            HealMpDivisor = ConfigReader.ReadNumber(FileName, node, "healMpDivisor", "rules", "", 1, 100000),
        };
        // No feeding amount may exceed FeedMax. For example, hatchFeeding 120 with feedMax 100 is
        // rejected.
        if (rules.HatchFeeding > rules.FeedMax || rules.ReviveFeeding > rules.FeedMax || rules.EvolveFeeding > rules.FeedMax)
            throw new ConfigException(FileName, "hatchFeeding / reviveFeeding / evolveFeeding vượt feedMax", node.Line);

        // Hunger thresholds must be strictly decreasing: 80, 50, 20 is accepted, but 50 followed
        // by 50 or by 60 throws. Entries are kept in file order.
        var hunger = new List<KeyValuePair<int, double>>();
        foreach (var element in ConfigReader.RequireArray(FileName, node, "hunger").Items())
        {
            var above = (int)ConfigReader.ReadInt(FileName, element, "above", "hunger", "", 0, 100000);
            var factor = ConfigReader.ReadNumber(FileName, element, "factor", "hunger", "", 0, 10);
            if (hunger.Count > 0 && above >= hunger[^1].Key) throw new ConfigException(FileName, "\"hunger\" phải xếp ngưỡng giảm dần", element.Line);
            hunger.Add(new(above, factor));
        }
        rules.Hunger = hunger;

        var qualities = new List<PetQualityRule>();
        foreach (var element in ConfigReader.RequireArray(FileName, node, "qualities").Items())
        {
            var quality = ConfigReader.ReadString(FileName, element, "quality", "qualities", "");
            // Không khai thì mặc định 1, nhưng phải là số NGUYÊN hoặc lẻ 0,5.
            var speed = element.Member("levelSpeed") is null ? 1 : ConfigReader.ReadNumber(FileName, element, "levelSpeed", "qualities", quality, 1, 10);
            // Doubling must give a whole number: 1.5 gives 3 and passes, while 1.25 gives 2.5 and
            // fails.
            if (speed * 2 != Math.Floor(speed * 2))
                throw new ConfigException(FileName, $"\"levelSpeed\" của phẩm \"{quality}\" phải là số nguyên hoặc lẻ 0,5", element.Line);
            qualities.Add(new PetQualityRule
            {
                Quality = quality,
                PercentAtFirst = ConfigReader.ReadNumber(FileName, element, "percentAtFirst", "qualities", quality, 0, 1000),
                PercentAtCap = ConfigReader.ReadNumber(FileName, element, "percentAtCap", "qualities", quality, 0, 1000),
                AttributeBonus = (int)ConfigReader.ReadInt(FileName, element, "attributeBonus", "qualities", quality, 0, 100000),
                LevelSpeed = speed,
            });
        }
        // The list must be non-empty, because QualityIndex and Quality depend on it.
        if (qualities.Count == 0) throw new ConfigException(FileName, "\"qualities\" rỗng", node.Line);
        rules.Qualities = qualities;
        return rules;
    }

    /// <summary>
    /// Called only when "chaos" is present. Apart from the fields read with a default below, every
    /// field is required.
    /// </summary>
    private static ChaosRules ReadChaos(JsonValue node)
    {
        var chaos = new ChaosRules
        {
            Turns = (int)ConfigReader.ReadInt(FileName, node, "turns", "chaos", "", 0, 1_000),
            MaxBought = (int)ConfigReader.ReadInt(FileName, node, "maxBought", "chaos", "", 0, 1_000),
            BuyFirst = (int)ConfigReader.ReadInt(FileName, node, "buyFirst", "chaos", "", 0, 1_000_000),
            BuyStep = (int)ConfigReader.ReadInt(FileName, node, "buyStep", "chaos", "", 0, 1_000_000),
            GemCost = (int)ConfigReader.ReadInt(FileName, node, "gemCost", "chaos", "", 0, 1_000_000),
            GemGoldFactor = ConfigReader.ReadNumber(FileName, node, "gemGoldFactor", "chaos", "", 1, 100),
            InviteMax = (int)ConfigReader.ReadInt(FileName, node, "inviteMax", "chaos", "", 0, 10),
            InviteReceiveMax = node.Member("inviteReceiveMax") is null ? 5 : (int)ConfigReader.ReadInt(FileName, node, "inviteReceiveMax", "chaos", "", 1, 1_000),
            FragmentMin = (int)ConfigReader.ReadInt(FileName, node, "fragmentMin", "chaos", "", 1, 1_000),
            FragmentMax = (int)ConfigReader.ReadInt(FileName, node, "fragmentMax", "chaos", "", 1, 1_000),
            MinLevel = node.Member("minLevel") is null ? 1 : (int)ConfigReader.ReadInt(FileName, node, "minLevel", "chaos", "", 1, 200),
        };
        // VIP pairs of (vip, turns) are kept in file order, with no sorting.
        var vip = new List<KeyValuePair<int, int>>();
        foreach (var element in ConfigReader.RequireArray(FileName, node, "vipTurns").Items())
            vip.Add(new((int)ConfigReader.ReadInt(FileName, element, "vip", "chaos", "", 0, 100), (int)ConfigReader.ReadInt(FileName, element, "turns", "chaos", "", 0, 1_000)));
        chaos.VipTurns = vip;
        var rewards = ConfigReader.RequireField(FileName, node, "rewards");
        chaos.FragmentWeight = (int)ConfigReader.ReadInt(FileName, rewards, "fragment", "chaos", "", 0, 1_000_000);
        chaos.PetWeight = (int)ConfigReader.ReadInt(FileName, rewards, "pet", "chaos", "", 0, 1_000_000);
        chaos.EquipWeight = (int)ConfigReader.ReadInt(FileName, rewards, "equip", "chaos", "", 0, 1_000_000);
        // Each weight is 0 to 1,000,000, so the sum cannot overflow. At least one weight must be
        // positive.
        if (chaos.FragmentWeight + chaos.PetWeight + chaos.EquipWeight <= 0) throw new ConfigException(FileName, "\"chaos.rewards\" toàn số 0", rewards.Line);
        // Khoảng mảnh ngược (max < min) bị chặn ngay khi NẠP thay vì tin cấu hình.
        if (chaos.FragmentMax < chaos.FragmentMin) throw new ConfigException(FileName, "\"chaos.fragmentMax\" nhỏ hơn fragmentMin", node.Line);
        // Keys are taken as written and values come straight from AsInteger, with no range read.
        var weights = new Dictionary<string, int>();
        foreach (var member in ConfigReader.RequireField(FileName, node, "qualityWeights").Members())
            weights[member.Key] = (int)member.Value.AsInteger();
        chaos.QualityWeights = weights;
        // Bảng riêng cho việc thả pet; thiếu khóa này thì dùng CHUNG bảng qualityWeights.
        var petWeights = weights;
        if (node.Member("petQualityWeights") is not null)
        {
            petWeights = new();
            foreach (var member in ConfigReader.RequireField(FileName, node, "petQualityWeights").Members())
                petWeights[member.Key] = (int)member.Value.AsInteger();
        }
        chaos.PetQualityWeights = petWeights;
        // The fusion cost for each quality key, which FusionCost reaches through
        // Chaos.FusionCostFor.
        var fusion = new Dictionary<string, int>();
        foreach (var member in ConfigReader.RequireField(FileName, node, "fusionCost").Members())
            fusion[member.Key] = (int)member.Value.AsInteger();
        chaos.FusionCosts = fusion;
        // Equip levels are (level, weight) pairs, kept in file order.
        var levels = new List<KeyValuePair<int, int>>();
        foreach (var element in ConfigReader.RequireArray(FileName, node, "equipLevels").Items())
            levels.Add(new((int)ConfigReader.ReadInt(FileName, element, "level", "chaos", "", 1, 200), (int)ConfigReader.ReadInt(FileName, element, "weight", "chaos", "", 0, 1_000_000)));
        chaos.EquipLevels = levels;
        return chaos;
    }

    /// <summary>
    /// Cách đọc một kỹ năng: loại quyết định cả bộ chỉ số đi theo,
    /// KHÔNG phải mọi kỹ năng đều có damage.
    /// </summary>
    private static PetSkillDefinition ReadSkill(JsonValue element)
    {
        // The id text is reused as the label in every error for this skill.
        var id = ConfigReader.ReadInt(FileName, element, "id", "skills", "", 1, 65535);
        var label = id.ToString();
        var kind = ConfigReader.ReadString(FileName, element, "kind", "skills", label);
        // The kind decides which of the later fields are read; an unknown kind is reported at the
        // "kind" line.
        var skillKind = kind switch
        {
            "Physical" => PetSkillKind.Physical,
            "Magic" => PetSkillKind.Magic,
            "MagicArea" => PetSkillKind.MagicArea,
            "HealHp" => PetSkillKind.HealHp,
            "HealMp" => PetSkillKind.HealMp,
            "Passive" => PetSkillKind.Passive,
            _ => throw new ConfigException(FileName, $"kỹ năng pet {label} có kind lạ \"{kind}\"", ConfigReader.LineOf(element, "kind")),
        };
        // These fields are required for every kind; "book" defaults to false.
        var skill = new PetSkillDefinition
        {
            Id = (ushort)id,
            Name = ConfigReader.ReadString(FileName, element, "name", "skills", label),
            Species = (byte)ConfigReader.ReadInt(FileName, element, "species", "skills", label, 1, 255),
            Level = (int)ConfigReader.ReadInt(FileName, element, "level", "skills", label, 1, 100),
            NeedLevel = (int)ConfigReader.ReadInt(FileName, element, "needLevel", "skills", label, 0, 200),
            Book = element.Member("book") is not null && element.Member("book")!.AsBool(),
            Kind = skillKind,
        };
        // A passive skill reads only stat, multiply (0.1–10) and optional classStats. It returns
        // early, so it never reads cooldown, value, distance, element or radius.
        if (skillKind == PetSkillKind.Passive)
        {
            skill.Stat = ConfigReader.ReadString(FileName, element, "stat", "skills", label);
            skill.Multiply = ConfigReader.ReadNumber(FileName, element, "multiply", "skills", label, 0.1, 10);
            if (element.Member("classStats") is not null)
            {
                // Mỗi nghề gốc một chỉ số riêng; khai trùng nghề là lỗi.
                var classStats = new Dictionary<string, string>();
                foreach (var entry in ConfigReader.RequireArray(FileName, element, "classStats").Items())
                {
                    var baseClass = ConfigReader.ReadString(FileName, entry, "baseClass", "skills", label);
                    // Declaring the same base class twice throws rather than overwriting.
                    if (classStats.ContainsKey(baseClass))
                        throw new ConfigException(FileName, $"kỹ năng pet {label} khai classStats trùng nghề \"{baseClass}\"", entry.Line);
                    classStats[baseClass] = ConfigReader.ReadString(FileName, entry, "stat", "skills", label);
                }
                skill.ClassStats = classStats;
            }
            return skill;
        }
        // Every non-passive kind needs a cooldown and a value.
        skill.CooldownSeconds = ConfigReader.ReadNumber(FileName, element, "cooldown", "skills", label, 0, 100000);
        skill.Value = (int)ConfigReader.ReadInt(FileName, element, "value", "skills", label, 0, 100000);
        // Only Physical reads multiply here, with a range of 0–100 rather than the passive range
        // of 0.1–10.
        if (skillKind == PetSkillKind.Physical)
            skill.Multiply = ConfigReader.ReadNumber(FileName, element, "multiply", "skills", label, 0, 100);
        // Distance is read only when the skill's Damages property is true.
        if (skill.Damages)
            skill.Distance = ConfigReader.ReadNumber(FileName, element, "distance", "skills", label, 0, 100);
        // Nguyên tố là trường bắt buộc của mọi kỹ năng phép.
        if (skillKind == PetSkillKind.Magic || skillKind == PetSkillKind.MagicArea)
            skill.Element = ConfigReader.ReadString(FileName, element, "element", "skills", label);
        // MagicArea luôn có bán kính; Physical chỉ đọc bán kính khi có khai.
        if (skillKind == PetSkillKind.MagicArea || (skillKind == PetSkillKind.Physical && element.Member("radius") is not null))
            skill.Radius = ConfigReader.ReadNumber(FileName, element, "radius", "skills", label, 0.5, 100);
        return skill;
    }
}
