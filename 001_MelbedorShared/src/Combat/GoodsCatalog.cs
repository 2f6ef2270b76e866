/*
 * Builds the shared goods catalog from one JSON text: categories first, then goods checked against
 * those categories and against five fixed qualities. Each good may also carry a use block, a book
 * block and an icon id. The private constructor indexes the goods by key and by id, then derives
 * mount and title tables from the use blocks and rejects cards that disagree about the same mount
 * or title. Load and LoadFromFile publish the parsed catalog as Current, which throws until one of
 * them has run; Parse alone returns a catalog without publishing it. Every validation failure
 * surfaces as a ConfigException with the file label and, where known, a line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// The item catalogue the whole game agrees on: categories, qualities, and goods.
    ///
    /// It is loaded once at boot and read thereafter — it holds no per-player state, so it is a
    /// static and never "reset". Client and server read the same <c>config/goods.json</c>, which
    /// is the whole reason goods live in shared/: an item name, a price and a quality colour
    /// cannot be allowed to drift between the two sides.
    /// </summary>
    public sealed class GoodsCatalog
    {
        public const string FileName = "config/goods.json";

        /// <summary>
        /// Set only by Load; Current throws while it is null.
        /// </summary>
        private static GoodsCatalog? _current;

        private readonly List<GoodsCategory> _categories;
        private readonly Dictionary<string, GoodsCategory> _categoriesByKey;
        /// <summary>
        /// _goods keeps file order; _byKey and _byId point at the same definition objects.
        /// </summary>
        private readonly List<GoodsDefinition> _goods;
        private readonly Dictionary<string, GoodsDefinition> _byKey;
        private readonly Dictionary<ushort, GoodsDefinition> _byId;
        /// <summary>
        /// The mount tables are keyed by sprite id and filled once in the constructor from every
        /// Mount use; several cards may name the same sprite.
        /// </summary>
        private readonly Dictionary<ushort, string> _mountNames = new Dictionary<ushort, string>();
        private readonly Dictionary<ushort, int> _mountFragments = new Dictionary<ushort, int>();
        private readonly Dictionary<ushort, double> _mountSpeeds = new Dictionary<ushort, double>();
        private readonly HashSet<ushort> _mountWings = new HashSet<ushort>();
        private readonly Dictionary<ushort, Melbedor.Shared.Titles.GoodsTitleUse> _titles =
            new Dictionary<ushort, Melbedor.Shared.Titles.GoodsTitleUse>();
        /// <summary>
        /// Holds the highest line count that any card of the sprite reaches.
        /// </summary>
        private readonly Dictionary<ushort, int> _mountLines = new Dictionary<ushort, int>();
        /// <summary>
        /// Each sprite appears once, in the order its first card is listed.
        /// </summary>
        private readonly List<ushort> _mountOrder = new List<ushort>();

        private GoodsCatalog(List<GoodsCategory> categories,
                              Dictionary<string, GoodsCategory> categoriesByKey,
                              List<GoodsDefinition> goods,
                              Dictionary<string, GoodsDefinition> byKey)
        {
            _categories = categories;
            _categoriesByKey = categoriesByKey;
            _goods = goods;
            _byKey = byKey;

            // A later good with the same id would overwrite the earlier entry here.
            _byId = new Dictionary<ushort, GoodsDefinition>(goods.Count);
            for (int i = 0; i < goods.Count; i++)
            {
                _byId[goods[i].Id] = goods[i];
            }

            for (int i = 0; i < goods.Count; i++)
            {
                GoodsUse? use = goods[i].Use;
                // Only Mount uses feed the mount tables.
                if (use == null || use.Kind != GoodsUseKind.Mount) { continue; }
                // Every card for a sprite must give the same display name; the name from the first
                // card is the one later cards are compared with.
                if (_mountNames.TryGetValue(use.MountSprite, out string? seen)
                    && seen != use.MountName)
                {
                    throw new ConfigException(FileName,
                        $"thẻ \"{goods[i].Key}\" gọi thú {use.MountSprite} là \"{use.MountName}\", thẻ khác gọi là \"{seen}\"");
                }

                // Checked before the name is stored, so a sprite enters _mountOrder only on its
                // first card.
                if (!_mountNames.ContainsKey(use.MountSprite))
                {
                    _mountOrder.Add(use.MountSprite);
                }

                _mountNames[use.MountSprite] = use.MountName;
                // Only cards with a positive fragments count take part; cards without one neither
                // set the value nor contradict it.
                if (use.MountFragments > 0)
                {
                    if (_mountFragments.TryGetValue(use.MountSprite, out int had)
                        && had != use.MountFragments)
                    {
                        throw new ConfigException(FileName,
                            $"thẻ \"{goods[i].Key}\" ghép thú {use.MountSprite} bằng {use.MountFragments} mảnh, thẻ khác ghi {had}");
                    }

                    _mountFragments[use.MountSprite] = use.MountFragments;
                }

                // The first card for a sprite sets both speed and wings, and every later card must
                // match both; an absent speed is stored as 0 and has to match too.
                bool haveSpeed = _mountSpeeds.TryGetValue(use.MountSprite, out double seenSpeed);
                if (haveSpeed && seenSpeed != use.MountSpeed)
                {
                    throw new ConfigException(FileName,
                        $"thẻ \"{goods[i].Key}\" cho thú {use.MountSprite} \"speed\" {use.MountSpeed}, thẻ khác ghi {seenSpeed}");
                }
                if (haveSpeed && _mountWings.Contains(use.MountSprite) != use.MountWings)
                {
                    throw new ConfigException(FileName,
                        $"thẻ \"{goods[i].Key}\" ghi \"wings\" khác các thẻ khác của thú {use.MountSprite}");
                }
                _mountSpeeds[use.MountSprite] = use.MountSpeed;
                if (use.MountWings) { _mountWings.Add(use.MountSprite); }

                // An explicit lines value wins; otherwise MountRefine.LinesFor derives one from
                // the card's quality index. Two cards for one sprite giving 3 and 5 lines leave 5
                // in the table.
                int gotLines = use.MountLines > 0
                    ? use.MountLines
                    : Mounts.MountRefine.LinesFor(goods[i].Quality.Index);
                if (!_mountLines.TryGetValue(use.MountSprite, out int hadLines) || gotLines > hadLines)
                {
                    _mountLines[use.MountSprite] = gotLines;
                }
            }
            // Second pass, for title cards; each title is stamped with its card's quality index
            // before it is compared.
            for (int i = 0; i < goods.Count; i++)
            {
                GoodsUse? use = goods[i].Use;
                if (use == null || use.Kind != GoodsUseKind.Title || use.Title == null) { continue; }
                // Writes the quality onto the GoodsTitleUse object itself, so the stored title
                // definition carries it.
                use.Title.QualityIndex = goods[i].Quality.Index;
                if (_titles.TryGetValue(use.Title.Id, out Melbedor.Shared.Titles.GoodsTitleUse? seen))
                {
                    // Cards sharing a title id must agree under SameDefinition, otherwise loading
                    // fails.
                    if (!seen.SameDefinition(use.Title))
                    {
                        throw new ConfigException(FileName,
                            $"thẻ \"{goods[i].Key}\" ghi danh hiệu {use.Title.Id} khác tên / chỉ số với thẻ khác của nó");
                    }
                    /* two item qualities, one title: the higher quality wins */
                    if (use.Title.QualityIndex > seen.QualityIndex)
                    {
                        _titles[use.Title.Id] = use.Title;
                    }
                }
                else
                {
                    _titles[use.Title.Id] = use.Title;
                }
            }
            // A fragment recipe needs a good keyed ManhToaKy; the check uses the key map, so it
            // runs after all goods are indexed.
            if (_mountFragments.Count > 0 && !byKey.ContainsKey("ManhToaKy"))
            {
                throw new ConfigException(FileName,
                    "có thẻ toạ kỵ ghi \"fragments\" nhưng không có món \"ManhToaKy\"");
            }
        }

        /// <summary>How many ManhToaKy make mount <paramref name="mountSprite"/>. False if no card
        /// for that mount offers the path.</summary>
        public bool TryGetMountFragments(ushort mountSprite, out int fragments)
        {
            return _mountFragments.TryGetValue(mountSprite, out fragments);
        }

        /// <summary>The carrier graphic's own speed. 1.5 when no card ever gave a positive one.</summary>
        public double MountSpeedFactor(ushort mountSprite)
        {
            return _mountSpeeds.TryGetValue(mountSprite, out double speed) && speed > 0
                ? speed
                : 1.5;
        }

        /// <summary>The widest this mount's card can go; 3 when no card names the mount.</summary>
        public int MountLines(ushort mountSprite)
        {
            return _mountLines.TryGetValue(mountSprite, out int lines) ? lines : 3;
        }

        /// <summary>The definition of a title item's title, if <paramref name="title"/> is one of
        /// ours.</summary>
        public bool TryGetTitle(ushort title, out Melbedor.Shared.Titles.GoodsTitleUse? definition)
        {
            return _titles.TryGetValue(title, out definition);
        }

        public bool IsMountWings(ushort mountSprite)
        {
            // Because every card of a sprite must agree on wings, one card with wings set means
            // they all have it.
            return _mountWings.Contains(mountSprite);
        }

        /// <summary>The sprite ids the cards in this catalogue name, in first-listed order.</summary>
        public IReadOnlyList<ushort> MountSprites()
        {
            return _mountOrder;
        }

        public bool TryGetMountName(ushort mountSprite, out string name)
        {
            // Names come only from Mount cards; a sprite no card names returns false.
            return _mountNames.TryGetValue(mountSprite, out name);
        }

        public static GoodsCatalog Current
        {
            get
            {
                // Throws rather than returning null; callers that may run before loading can test
                // IsLoaded first.
                return _current
                    ?? throw new ConfigException(FileName,
                        "GoodsCatalog chưa được nạp. Gọi GoodsCatalog.Load/LoadFromFile lúc khởi động.");
            }
        }

        public static bool IsLoaded { get { return _current != null; } }

        /// <summary>
        /// Counts goods, not categories.
        /// </summary>
        public int Count { get { return _goods.Count; } }

        public IReadOnlyList<GoodsCategory> Categories() { return _categories; }

        public IReadOnlyList<GoodsDefinition> All() { return _goods; }

        public bool TryGet(string key, out GoodsDefinition? goods)
        {
            // A null key returns false instead of reaching the dictionary, which would throw on
            // null; lookups are ordinal and case-sensitive.
            if (key == null) { goods = null; return false; }
            return _byKey.TryGetValue(key, out goods);
        }

        public bool TryGetById(ushort id, out GoodsDefinition? goods)
        {
            return _byId.TryGetValue(id, out goods);
        }

        public bool TryGetCategory(string key, out GoodsCategory? category)
        {
            if (key == null) { category = null; return false; }
            return _categoriesByKey.TryGetValue(key, out category);
        }

        /// <summary>The goods filed under one category, in the order the file lists them.</summary>
        public List<GoodsDefinition> InCategory(string categoryKey)
        {
            // Scans every good and returns a new list on each call; an unknown category key gives
            // an empty list.
            var result = new List<GoodsDefinition>();
            foreach (GoodsDefinition goods in _goods)
            {
                if (string.Equals(goods.Category.Key, categoryKey, StringComparison.Ordinal))
                {
                    result.Add(goods);
                }
            }
            return result;
        }

        public static GoodsCatalog LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                // Checked first so a missing file is reported through ConfigException.
                throw new ConfigException(FileName, $"không tìm thấy file: {path}");
            }
            return Load(File.ReadAllText(path));
        }

        public static GoodsCatalog Load(string json)
        {
            // Parse completes before the assignment, so a failing parse leaves the previous
            // catalog as Current.
            _current = Parse(json);
            return _current;
        }

        public static GoodsCatalog Parse(string json)
        {
            JsonValue root = ConfigReader.ParseObject(FileName, json);

            /* categories — declared first so every item can be checked against them */
            var categories = new List<GoodsCategory>();
            // A category's Index is its position in file order.
            var categoriesByKey = new Dictionary<string, GoodsCategory>(StringComparer.Ordinal);
            var categoryKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonValue element in ConfigReader.RequireArray(FileName, root, "categories").Items())
            {
                ConfigReader.RequireObjectElement(FileName, element, "categories");
                string key = ConfigReader.ReadKey(FileName, element, "categories", categoryKeys);
                var category = new GoodsCategory(
                    key,
                    ConfigReader.ReadString(FileName, element, "name", "categories", key),
                    categories.Count);
                categories.Add(category);
                categoriesByKey[key] = category;
            }

            /* qualities */
            Dictionary<string, ItemQuality> qualities = StandardQualities();

            /* goods */
            var goods = new List<GoodsDefinition>();
            var byKey = new Dictionary<string, GoodsDefinition>(StringComparer.Ordinal);
            var goodsKeys = new HashSet<string>(StringComparer.Ordinal);
            var goodsIds = new HashSet<long>();
            foreach (JsonValue element in ConfigReader.RequireArray(FileName, root, "goods").Items())
            {
                ConfigReader.RequireObjectElement(FileName, element, "goods");
                string key = ConfigReader.ReadKey(FileName, element, "goods", goodsKeys);
                // The id limit of 65535 makes the later cast to ushort lossless.
                long id = ConfigReader.ReadId(FileName, element, "goods", key, 65535, goodsIds);

                string category = ConfigReader.ReadString(FileName, element, "category", "goods", key);
                // The category must be one declared in the categories array above, matched
                // ordinally.
                if (!categoriesByKey.TryGetValue(category, out GoodsCategory? categoryValue))
                {
                    throw new ConfigException(FileName,
                        $"món \"{key}\" thuộc nhóm \"{category}\" không có trong bảng \"categories\"",
                        ConfigReader.LineOf(element, "category"));
                }

                string qualityKey = ConfigReader.ReadString(FileName, element, "quality", "goods", key);
                // The quality must be one of the five keys from StandardQualities, spelled
                // exactly.
                if (!qualities.TryGetValue(qualityKey, out ItemQuality? quality))
                {
                    throw new ConfigException(FileName,
                        $"món \"{key}\" có phẩm chất \"{qualityKey}\" không hợp lệ",
                        ConfigReader.LineOf(element, "quality"));
                }

                // The description is optional; when absent it becomes an empty string.
                JsonValue? descriptionNode = element.Member("description");
                var definition = new GoodsDefinition(
                    key,
                    (ushort)id,
                    ConfigReader.ReadString(FileName, element, "name", "goods", key),
                    categoryValue,
                    quality,
                    (int)ConfigReader.ReadInt(FileName, element, "stackSize", "goods", key, 1, 100000),
                    (int)ConfigReader.ReadInt(FileName, element, "price", "goods", key, 0, 1000000000),
                    ReadBool(element, "exchangeable", key),
                    descriptionNode == null ? "" : descriptionNode.AsString());
                // IconId is set only when the field is present, within 0..100000.
                if (element.Member("iconId") != null)
                {
                    definition.IconId = (int)ConfigReader.ReadInt(FileName, element, "iconId",
                        "goods", key, 0, 100000);
                }

                JsonValue? useNode = element.Member("use");
                // A JSON null use is treated the same as an absent one; book below follows the
                // same rule.
                if (useNode != null && useNode.Kind != JsonKind.Null)
                {
                    definition.Use = ReadUse(useNode, key);
                }
                JsonValue? bookNode = element.Member("book");
                if (bookNode != null && bookNode.Kind != JsonKind.Null)
                {
                    if (bookNode.Kind != JsonKind.Object)
                    {
                        throw new ConfigException(FileName,
                            $"\"book\" của \"{key}\" phải là một object", bookNode.Line);
                    }
                    // points is required within 1..1000; setBonus defaults to 0.
                    definition.Book = new GoodsBook(
                        (int)ConfigReader.ReadInt(FileName, bookNode, "points", "goods", key, 1, 1000),
                        OptionalInt(bookNode, "setBonus", key, 0, 1000, 0));
                }

                goods.Add(definition);
                // Indexed by key only once every check for this good has passed.
                byKey[key] = definition;
            }

            return new GoodsCatalog(categories, categoriesByKey, goods, byKey);
        }

        // ------------------------------------------------------------------
        // readers for the nested bits
        // ------------------------------------------------------------------

        private static GoodsUse ReadUse(JsonValue node, string key)
        {
            // The use block must be an object with a required kind, matched case-sensitively; the
            // other fields are optional with fallbacks and are then checked against the kind.
            if (node.Kind != JsonKind.Object)
            {
                throw new ConfigException(FileName,
                    $"\"use\" của \"{key}\" phải là một object", node.Line);
            }

            string kindText = ConfigReader.ReadString(FileName, node, "kind", "goods", key);
            GoodsUseKind kind;
            switch (kindText)
            {
                case "Heal": kind = GoodsUseKind.Heal; break;
                case "Speaker": kind = GoodsUseKind.Speaker; break;
                case "Chest": kind = GoodsUseKind.Chest; break;
                case "Exp": kind = GoodsUseKind.Exp; break;
                case "Choice": kind = GoodsUseKind.Choice; break;
                case "EventBox": kind = GoodsUseKind.EventBox; break;
                case "LootBox": kind = GoodsUseKind.LootBox; break;
                case "ExpBoost": kind = GoodsUseKind.ExpBoost; break;
                case "Mount": kind = GoodsUseKind.Mount; break;
                case "Rename": kind = GoodsUseKind.Rename; break;
                case "ClassChange": kind = GoodsUseKind.ClassChange; break;
                case "Title": kind = GoodsUseKind.Title; break;
                default:
                    throw new ConfigException(FileName,
                        $"\"use.kind\" của \"{key}\" phải là Heal / Speaker / Chest / Exp / Choice / EventBox / LootBox / ExpBoost / Mount / Rename / ClassChange / Title, không phải \"{kindText}\"",
                        ConfigReader.LineOf(node, "kind"));
            }

            // Fallbacks: needLevel and expLevel 1, the rest 0; minutes may reach 10080, one week
            // of minutes.
            int needLevel = OptionalInt(node, "needLevel", key, 1, 200, 1);
            int hp = OptionalInt(node, "hp", key, 0, 10000000, 0);
            int mp = OptionalInt(node, "mp", key, 0, 10000000, 0);
            int gemsMin = OptionalInt(node, "gemsMin", key, 0, 1000000, 0);
            int gemsMax = OptionalInt(node, "gemsMax", key, 0, 1000000, 0);
            int expPercent = OptionalInt(node, "expPercent", key, 0, 100, 0);
            int expLevel = OptionalInt(node, "expLevel", key, 1, 200, 1);
            int minutes = OptionalInt(node, "minutes", key, 0, 1440 * 7, 0);
            JsonValue? groupNode = node.Member("cooldownGroup");
            string cooldownGroup = groupNode == null ? "" : groupNode.AsString();
            // cooldown is optional, defaults to 0 and is bounded by 86400 (24 × 3600).
            double cooldown = node.Member("cooldown") == null
                ? 0
                : ConfigReader.ReadNumber(FileName, node, "cooldown", "goods", key, 0, 24 * 3600);

            // Kind-specific minimums: a Heal must restore hp or mp, a Chest's gem range must not
            // be inverted, and an ExpBoost needs a non-zero duration.
            if (kind == GoodsUseKind.Heal && hp == 0 && mp == 0)
            {
                throw new ConfigException(FileName,
                    $"bình \"{key}\" không hồi gì cả (hp = mp = 0)", node.Line);
            }
            if (kind == GoodsUseKind.Chest && gemsMax < gemsMin)
            {
                throw new ConfigException(FileName,
                    $"rương \"{key}\" có gemsMax < gemsMin", node.Line);
            }
            if (kind == GoodsUseKind.ExpBoost && minutes == 0)
            {
                throw new ConfigException(FileName,
                    $"bình kinh nghiệm \"{key}\" thiếu \"minutes\"", node.Line);
            }
            bool targetExperience = false;
            JsonValue? targetNode = node.Member("target");
            if (targetNode != null)
            {
                string targetText = targetNode.AsString();
                // Only an ExpBoost may carry a target, and only as Damage or Experience; anything
                // else throws.
                if (kind != GoodsUseKind.ExpBoost || (targetText != "Damage" && targetText != "Experience"))
                {
                    throw new ConfigException(FileName,
                        $"\"target\" của \"{key}\" chỉ dùng cho bình nhân (kind ExpBoost) và phải là Experience hoặc Damage",
                        targetNode.Line);
                }
                targetExperience = targetText == "Damage";
            }
            bool resetSkills = false;
            JsonValue? resetNode = node.Member("resetSkills");
            if (resetNode != null)
            {
                resetSkills = resetNode.AsBool();
                // resetSkills set to true is allowed only on a Chest that yields no gems.
                if (resetSkills && (kind != GoodsUseKind.Chest || gemsMin != 0 || gemsMax != 0))
                {
                    throw new ConfigException(FileName,
                        $"\"resetSkills\" của \"{key}\" chỉ đi với kind Chest không ra ngọc (gemsMin = gemsMax = 0)",
                        resetNode.Line);
                }
            }
            Pets.GoodsPetUse? goodsPet = null;
            JsonValue? petNode = node.Member("pet");
            if (petNode != null)
            {
                // pet, resetSkills and petExp exclude one another, and each requires a Chest with
                // gemsMin and gemsMax both 0.
                if (kind != GoodsUseKind.Chest || gemsMin != 0 || gemsMax != 0 || resetSkills)
                {
                    throw new ConfigException(FileName,
                        $"\"pet\" của \"{key}\" chỉ đi với kind Chest không ra ngọc (gemsMin = gemsMax = 0)",
                        petNode.Line);
                }
                goodsPet = Pets.GoodsPetUse.Read(FileName, petNode, key);
            }
            int petExpAmount = OptionalInt(node, "petExp", key, 0, 1000000, 0);
            if (petExpAmount > 0)
            {
                if (kind != GoodsUseKind.Chest || gemsMin != 0 || gemsMax != 0
                    || resetSkills || goodsPet != null)
                {
                    throw new ConfigException(FileName,
                        $"\"petExp\" của \"{key}\" chỉ đi với kind Chest không ra ngọc, không kèm \"pet\"",
                        node.Line);
                }
                // A positive petExp builds its own GoodsPetUse and takes the slot that pet would
                // otherwise fill.
                goodsPet = Pets.GoodsPetUse.OfExp(petExpAmount);
            }
            if (kind == GoodsUseKind.Exp && expPercent == 0)
            {
                throw new ConfigException(FileName,
                    $"đan \"{key}\" không cộng kinh nghiệm (expPercent = 0)", node.Line);
            }
            JsonValue? choicesNode = node.Member("choices");
            // choices and loot are each allowed only on their own kind, and are required there
            // because ReadChoices and ReadLoot use RequireArray.
            if (choicesNode != null && kind != GoodsUseKind.Choice)
            {
                throw new ConfigException(FileName,
                    $"\"choices\" của \"{key}\" chỉ dùng cho rương tự chọn (kind Choice)",
                    choicesNode.Line);
            }
            List<GoodsChoice>? choices = kind == GoodsUseKind.Choice ? ReadChoices(node, key) : null;
            JsonValue? lootNode = node.Member("loot");
            if (lootNode != null && kind != GoodsUseKind.LootBox)
            {
                throw new ConfigException(FileName,
                    $"\"loot\" của \"{key}\" chỉ dùng cho hộp quà quay thưởng (kind LootBox)",
                    lootNode.Line);
            }
            List<GoodsLootRow>? loot = kind == GoodsUseKind.LootBox ? ReadLoot(node, key) : null;

            ushort mountSprite = 0;
            string mountName = "";
            int mountDays = 0;
            int mountFragments = 0;
            bool mountWings = false;
            double mountSpeed = 0;
            if (kind == GoodsUseKind.Mount)
            {
                if (node.Member("wings") != null)
                {
                    mountWings = ReadBool(node, "wings", key);
                }
                /* the carrier graphic's own speed; absent = 0, which MountSpeedFactor reads as 1.5 */
                if (node.Member("speed") != null)
                {
                    // speed, when given, lies within 1..3.
                    mountSpeed = ConfigReader.ReadNumber(FileName, node, "speed", "goods", key, 1, 3);
                }
                // The sprite id and mountName are required on every Mount card, and days within
                // 0..3650 is read the same way.
                mountSprite = (ushort)ConfigReader.ReadInt(FileName, node, "mount", "goods", key, 1, 65535);
                mountName = ConfigReader.ReadString(FileName, node, "mountName", "goods", key);
                /* 0 = a lifetime card */
                mountDays = (int)ConfigReader.ReadInt(FileName, node, "days", "goods", key, 0, 3650);
                // A name made only of whitespace counts as empty.
                if (mountName.Trim().Length == 0)
                {
                    throw new ConfigException(FileName,
                        $"thẻ toạ kỵ \"{key}\" có \"mountName\" rỗng",
                        ConfigReader.LineOf(node, "mountName"));
                }
                /* fragments only on lifetime cards */
                if (node.Member("fragments") != null)
                {
                    mountFragments = (int)ConfigReader.ReadInt(FileName, node, "fragments", "goods", key, 1, 100000);
                    // Example: fragments 50 with days 0 is accepted, while fragments 50 with days
                    // 30 throws.
                    if (mountDays != 0)
                    {
                        throw new ConfigException(FileName,
                            $"\"fragments\" của \"{key}\" chỉ ghi trên thẻ vĩnh viễn (days = 0) — ghép bằng mảnh ra con vĩnh viễn",
                            ConfigReader.LineOf(node, "fragments"));
                    }
                }
            }
            else if (node.Member("mount") != null || node.Member("mountName") != null
                     || node.Member("fragments") != null || node.Member("wings") != null
                     || node.Member("speed") != null || node.Member("lines") != null)
            {
                // Every mount-only field, lines included, is rejected on any other kind.
                throw new ConfigException(FileName,
                    $"\"mount\" / \"mountName\" / \"fragments\" / \"wings\" / \"speed\" / \"lines\" của \"{key}\" chỉ dùng cho thẻ toạ kỵ (kind Mount)",
                    node.Line);
            }

            /* how many lines this carrier's card can go; 0 = capped by the card's own quality */
            int mountLines = kind == GoodsUseKind.Mount && node.Member("lines") != null
                ? (int)ConfigReader.ReadInt(FileName, node, "lines", "goods", key, 1, 8)
                : 0;

            Melbedor.Shared.Titles.GoodsTitleUse? title = null;
            if (kind == GoodsUseKind.Title)
            {
                title = Melbedor.Shared.Titles.GoodsTitleUse.Read(FileName, node, key);
            }
            else if (node.Member("title") != null || node.Member("titleName") != null
                     || node.Member("stats") != null)
            {
                // The title fields are rejected on any kind other than Title.
                throw new ConfigException(FileName,
                    $"\"title\" / \"titleName\" / \"stats\" của \"{key}\" chỉ dùng cho thẻ danh hiệu (kind Title)",
                    node.Line);
            }

            /* every title card carries days: 0 is forever, which must be filed on purpose */
            if (kind == GoodsUseKind.Title && node.Member("days") == null)
            {
                // Presence is what is required, so a title card that means 0 still has to write
                // it.
                throw new ConfigException(FileName,
                    $"thẻ danh hiệu \"{key}\" thiếu \"days\" (0 = vĩnh viễn)", node.Line);
            }
            // minutes is kept only for ExpBoost, so other kinds get 0 even if they set it.
            // expireDays defaults to 0 on any kind, and ByLevel is true only on a Choice that sets
            // byLevel to true.
            return new GoodsUse(kind, needLevel, hp, mp, cooldownGroup, cooldown, gemsMin, gemsMax,
                expPercent, expLevel, choices, loot, kind == GoodsUseKind.ExpBoost ? minutes : 0,
                targetExperience, resetSkills, mountSprite, mountName, mountDays, mountFragments,
                mountWings, mountSpeed)
            {
                Pet = goodsPet,
                MountLines = mountLines,
                Title = title,
                ExpireDays = OptionalInt(node, "expireDays", key, 0, 3650, 0),
                ByLevel = kind == GoodsUseKind.Choice
                    && node.Member("byLevel") != null && ReadBool(node, "byLevel", key)
            };
        }

        /// <summary>The loot-roll table of a quà hộp. Every row weighs at least 1 and settles at
        /// least one reward — a row that adds up to nothing is a hole in the table, not a prize.</summary>
        private static List<GoodsLootRow> ReadLoot(JsonValue use, string key)
        {
            // loot is required here. Each row needs a weight of 1..1000000, and gold, gems and
            // potions are optional but must be at least 1 when present.
            JsonValue loot = ConfigReader.RequireArray(FileName, use, "loot");
            var rows = new List<GoodsLootRow>();
            foreach (JsonValue row in loot.Items())
            {
                if (row.Kind != JsonKind.Object)
                {
                    throw new ConfigException(FileName,
                        $"dòng thưởng của hộp \"{key}\" phải là một object", row.Line);
                }
                int weight = (int)ConfigReader.ReadInt(FileName, row, "weight", "goods", key, 1, 1000000);
                long gold = row.Member("gold") == null ? 0
                    : ConfigReader.ReadInt(FileName, row, "gold", "goods", key, 1, 1000000000);
                int gems = OptionalInt(row, "gems", key, 1, 1000000, 0);
                int potions = OptionalInt(row, "potions", key, 1, 9999, 0);
                var rowItems = new List<GoodsChoiceItem>();
                if (row.Member("items") != null)
                {
                    foreach (JsonValue item in ConfigReader.RequireArray(FileName, row, "items").Items())
                    {
                        if (item.Kind != JsonKind.Object)
                        {
                            throw new ConfigException(FileName,
                                $"món trong hộp \"{key}\" phải là một object", item.Line);
                        }
                        string itemKey = ConfigReader.ReadString(FileName, item, "key", "goods", key);
                        // Each item needs a non-empty key that differs from the box's own key;
                        // keys are not checked against the catalog here.
                        if (itemKey.Length == 0 || string.Equals(itemKey, key, StringComparison.Ordinal))
                        {
                            throw new ConfigException(FileName,
                                $"hộp \"{key}\" có món thiếu key hoặc chứa chính nó", item.Line);
                        }
                        rowItems.Add(new GoodsChoiceItem(itemKey,
                            (int)ConfigReader.ReadInt(FileName, item, "count", "goods", key, 1, 9999), null));
                    }
                }
                // The 8-item cap is checked after the whole row has been read.
                if (rowItems.Count > 8)
                {
                    throw new ConfigException(FileName,
                        $"mỗi dòng thưởng của hộp \"{key}\" tối đa {8} món", row.Line);
                }
                // A row with no items and no gold, gems or potions is rejected; since any amount
                // that is present is at least 1, one of them is enough.
                if (rowItems.Count == 0 && gold == 0 && gems == 0 && potions == 0)
                {
                    throw new ConfigException(FileName,
                        $"hộp \"{key}\" có một dòng thưởng rỗng", row.Line);
                }
                rows.Add(new GoodsLootRow(weight, rowItems, gold, gems, potions));
            }
            // An empty loot array is rejected.
            if (rows.Count == 0)
            {
                throw new ConfigException(FileName,
                    $"hộp \"{key}\" phải có ít nhất một dòng thưởng", loot.Line);
            }
            return rows;
        }

        /// <summary>
        /// Read a rương tự chọn's choice list: 1–8 choices of 1–8 items each, none of them the
        /// chest itself.
        /// </summary>
        private static List<GoodsChoice> ReadChoices(JsonValue use, string key)
        {
            JsonValue choices = ConfigReader.RequireArray(FileName, use, "choices");
            var result = new List<GoodsChoice>();
            foreach (JsonValue choice in choices.Items())
            {
                if (choice.Kind != JsonKind.Object)
                {
                    throw new ConfigException(FileName,
                        $"lựa chọn của rương \"{key}\" phải là một object", choice.Line);
                }
                JsonValue? nameNode = choice.Member("name");
                // A choice's name is optional and defaults to an empty string.
                string name = nameNode == null ? "" : nameNode.AsString();
                var items = new List<GoodsChoiceItem>();
                foreach (JsonValue item in ConfigReader.RequireArray(FileName, choice, "items").Items())
                {
                    if (item.Kind != JsonKind.Object)
                    {
                        throw new ConfigException(FileName,
                            $"món trong rương \"{key}\" phải là một object", item.Line);
                    }
                    string itemKey = ConfigReader.ReadString(FileName, item, "key", "goods", key);
                    if (itemKey.Length == 0)
                    {
                        throw new ConfigException(FileName,
                            $"rương \"{key}\" có món thiếu key", item.Line);
                    }
                    if (string.Equals(itemKey, key, StringComparison.Ordinal))
                    {
                        throw new ConfigException(FileName,
                            $"rương \"{key}\" chứa chính nó", item.Line);
                    }
                    long count = ConfigReader.ReadInt(FileName, item, "count", "goods", key, 1, 9999);
                    // holes is optional per item; GoodsChoiceItem turns null into an empty array.
                    sbyte[]? holes = ReadHoles(item, key);
                    items.Add(new GoodsChoiceItem(itemKey, (int)count, holes));
                }
                // Each choice needs 1..8 items, and the chest as a whole needs 1..8 choices,
                // checked after the loop.
                if (items.Count == 0 || items.Count > 8)
                {
                    throw new ConfigException(FileName,
                        $"mỗi lựa chọn của rương \"{key}\" phải có 1–{8} món", choice.Line);
                }
                /* absent means 0 */
                int minLevel = choice.Member("minLevel") != null ? (int)ConfigReader.ReadInt(
                    FileName, choice, "minLevel", "goods", key, 0, 1000) : 0;
                // minLevel defaults to 0 when absent and is read within 0..1000.
                result.Add(new GoodsChoice(name, items, minLevel));
            }
            if (result.Count == 0 || result.Count > 8)
            {
                throw new ConfigException(FileName,
                    $"rương \"{key}\" phải có 1–{8} lựa chọn", choices.Line);
            }
            return result;
        }

        /// <summary>
        /// An item's slots as a string of 1–12 digits 0–3 (0 rỗng, 1 nứt, 2 thành, 3 lấp lánh),
        /// one per slot, in order. Absent means null.
        /// </summary>
        private static sbyte[]? ReadHoles(JsonValue item, string chestKey)
        {
            JsonValue? holes = item.Member("holes");
            if (holes == null) { return null; }
            // A non-string holes value becomes null and fails the empty check below, so it throws
            // with the same message.
            string text = holes.Kind == JsonKind.String ? holes.AsString() : null!;
            // Example: "0312" gives slots [0, 3, 1, 2], one digit per slot; an empty string or one
            // of 13 characters throws.
            if (string.IsNullOrEmpty(text) || text.Length > 12)
            {
                throw new ConfigException(FileName,
                    $"\"holes\" trong rương \"{chestKey}\" phải là chuỗi 1–12 chữ số 0–3",
                    holes.Line);
            }
            var result = new sbyte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] < '0' || text[i] > '3')
                {
                    throw new ConfigException(FileName,
                        $"\"holes\" trong rương \"{chestKey}\" chỉ nhận chữ số 0–3 (0 rỗng, 1 nứt, 2 thành, 3 lấp lánh)",
                        holes.Line);
                }
                result[i] = (sbyte)(text[i] - '0');
            }
            return result;
        }

        private static int OptionalInt(JsonValue node, string field, string key,
                                       int min, int max, int fallback)
        {
            // An absent field returns the fallback without a range check, while a present one must
            // lie within min..max; so the fallback 0 for gems, whose min is 1, can only come from
            // absence.
            return node.Member(field) == null
                ? fallback
                : (int)ConfigReader.ReadInt(FileName, node, field, "goods", key, min, max);
        }

        private static bool ReadBool(JsonValue element, string field, string key)
        {
            // The field is required and must be a JSON Bool, so a string such as "true" is
            // rejected.
            JsonValue node = ConfigReader.RequireField(FileName, element, field);
            if (node.Kind != JsonKind.Bool)
            {
                throw new ConfigException(FileName,
                    $"\"{field}\" của \"{key}\" phải là true hoặc false", node.Line);
            }
            return node.AsBool();
        }

        /// <summary>
        /// The stock qualities, and nothing else.
        /// </summary>
        internal static Dictionary<string, ItemQuality> StandardQualities()
        {
            // Builds a new dictionary on each call. The display names go through Loc.T, and the
            // trailing index is what MountRefine.LinesFor receives and what decides which card
            // wins when two title cards share a title.
            return new Dictionary<string, ItemQuality>(StringComparer.Ordinal)
            {
                ["PhoThong"] = new ItemQuality("PhoThong", Loc.T("Phổ Thông"), "#808080", 0),
                ["UuTu"] = new ItemQuality("UuTu", Loc.T("Ưu Tú"), "#09830C", 1),
                ["TinhXao"] = new ItemQuality("TinhXao", Loc.T("Tinh Xảo"), "#0070C0", 2),
                ["SuThi"] = new ItemQuality("SuThi", Loc.T("Sử Thi"), "#C800C8", 3),
                ["TruyenThuyet"] = new ItemQuality("TruyenThuyet", Loc.T("Truyền Thuyết"), "#D30E17", 4),
            };
        }

        /// <summary>Reset for tests.</summary>
        internal static void ResetForTests()
        {
            // Clears only the published slot, so Current throws again until the next Load.
            _current = null;
        }
    }
}
