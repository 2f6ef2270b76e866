/*
 * Reads the quest table from JSON into an ordered list plus key and id indexes, checks each entry
 * against the NPC table and, when given, the monster table, and publishes the result as the
 * process-wide Current table. Parse walks the quests array once, building one QuestDefinition per
 * entry and then filling its optional parts (teleport, hint, spots, escort, repeat, date window,
 * rewards). It collects requires links and resolves them only after every quest exists, then
 * checks the prerequisite chains for loops. Load and LoadFromFile replace Current only when Parse
 * succeeds. Validate and ValidateMaps are later passes over a loaded table, run once the goods,
 * weapon, item, escort and map tables exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;

namespace Melbedor.Shared.Quests
{
    /// <summary>Bảng nhiệm vụ của cả game — mỗi nhiệm vụ một key, một object trong quests[] (config/quests.json).</summary>
    public sealed class QuestCatalog
    {
        /// <summary>Đường dẫn mặc định của file bảng nhiệm vụ.</summary>
        public const string FileName = "config/quests.json";

        /// <summary>Mỗi danh sách phần thưởng không quá ngần ấy món.</summary>
        public const int MaxRewardItems = 8;

        /// <summary>
        /// The shared table that Load swaps in; null until the first successful Load, and null
        /// again after ResetForTests.
        /// </summary>
        private static QuestCatalog _current;

        /// <summary>
        /// Quests in file order; All returns this list and AtNpc walks it, so both keep the file's
        /// order.
        /// </summary>
        private readonly List<QuestDefinition> _quests;
        /// <summary>
        /// Ordinal key index; Parse also uses its own copy of it to resolve requires links before
        /// the catalog is built.
        /// </summary>
        private readonly Dictionary<string, QuestDefinition> _byKey;
        /// <summary>
        /// Id index; ids come from ReadId and are narrowed to ushort in Parse.
        /// </summary>
        private readonly Dictionary<ushort, QuestDefinition> _byId;

        /// <summary>
        /// Stores the three collections Parse built as they are, with no copy.
        /// </summary>
        private QuestCatalog(List<QuestDefinition> quests, Dictionary<string, QuestDefinition> byKey, Dictionary<ushort, QuestDefinition> byId)
        {
            _quests = quests;
            _byKey = byKey;
            _byId = byId;
        }

        /// <summary>Bảng đang hiệu lực. Chưa Load ⇒ ConfigException.</summary>
        public static QuestCatalog Current
        {
            get
            {
                // The field is read once into a local, so the null check and the returned value
                // refer to the same table even if Load replaces it between them.
                var catalog = _current;
                if (catalog == null)
                {
                    throw new ConfigException(FileName, "QuestCatalog chưa được nạp. Gọi QuestCatalog.Load/LoadFromFile lúc khởi động.");
                }

                return catalog;
            }
        }

        /// <summary>true nếu đã từng gán qua Load, dù bảng có rỗng.</summary>
        public static bool IsLoaded => _current != null;

        /// <summary>Số nhiệm vụ trong bảng.</summary>
        public int Count => _quests.Count;

        /// <summary>Toàn bộ nhiệm vụ, theo đúng thứ tự trong file.</summary>
        public IReadOnlyList<QuestDefinition> All() => _quests;

        /// <summary>Tra theo key. false nếu không có.</summary>
        public bool TryGet(string key, out QuestDefinition quest)
        {
            // A null key is answered false here, because Dictionary.TryGetValue throws on a null
            // key.
            if (key == null)
            {
                quest = null;
                return false;
            }

            return _byKey.TryGetValue(key, out quest);
        }

        /// <summary>Tra theo id.</summary>
        public bool TryGetById(ushort id, out QuestDefinition quest) => _byId.TryGetValue(id, out quest);

        /// <summary>Nhiệm vụ mà một NPC có thể giao hoặc nhận — so khớp key chính xác.</summary>
        public List<QuestDefinition> AtNpc(string npcKey)
        {
            // Each call returns a new list, so the caller may change it freely; a null NPC key
            // gives back an empty list.
            var found = new List<QuestDefinition>();
            if (npcKey == null)
            {
                return found;
            }

            for (var i = 0; i < _quests.Count; i++)
            {
                var quest = _quests[i];
                // Both tests compare ordinally, so keys that differ only in case do not match; a
                // quest that the same NPC both gives and takes back is added once, since the two
                // tests are joined by or.
                if (string.Equals(quest.GiverKey, npcKey, StringComparison.Ordinal)
                    || string.Equals(quest.SubmitKey, npcKey, StringComparison.Ordinal))
                {
                    found.Add(quest);
                }
            }

            return found;
        }

        /// <summary>Đọc file. Không có file ⇒ ConfigException.</summary>
        public static QuestCatalog LoadFromFile(string path, NpcCatalog npcs, MonsterCatalog monsters = null)
        {
            // Checked first so that a missing file surfaces as a ConfigException naming the quest
            // file, not as an I/O exception from the read.
            if (!File.Exists(path))
            {
                throw new ConfigException(FileName, "không tìm thấy file: " + path);
            }

            return Load(File.ReadAllText(path), npcs, monsters);
        }

        /// <summary>Nạp bảng từ nội dung JSON và gán vào Current. Lỗi ⇒ ConfigException, bảng cũ giữ nguyên.</summary>
        public static QuestCatalog Load(string json, NpcCatalog npcs, MonsterCatalog monsters = null, string origin = null)
        {
            // Parse runs before the assignment, so when it throws the previous Current stays in
            // place; on success the new table is stored and also returned.
            return _current = Parse(json, npcs, monsters, origin);
        }

        /// <summary>Nhặt đồ và thưởng phải trỏ tới vật phẩm/goods có thật; nhặt đồ chỉ được là NhiemVu để không bán mất.</summary>
        public void Validate(GoodsCatalog goods, WeaponCatalog weapons, ItemCatalog items, ICollection<string> escortKeys = null)
        {
            // Runs over a parsed table and stops at the first broken quest with a ConfigException,
            // so quests after it are not examined.
            foreach (var quest in _quests)
            {
                // Fixed rewards and choose-one rewards pass the same existence check against the
                // catalog their kind selects.
                foreach (var rewards in new[] { quest.RewardItems, quest.ChooseItems })
                {
                    foreach (var reward in rewards)
                    {
                        if (!Exists(reward.Kind, reward.Key, goods, weapons, items))
                        {
                            throw new ConfigException(FileName, "nhiệm vụ \"" + quest.Key + "\" thưởng \"" + reward.Key + "\" không có trong bảng đồ");
                        }
                    }
                }

                // For a collect quest TargetKey holds the goods key Parse read from target.goods,
                // so it is looked up in the goods table and must also be a quest item.
                if (quest.Kind == QuestKind.Collect)
                {
                    if (!goods.TryGet(quest.TargetKey, out var definition))
                    {
                        throw new ConfigException(FileName, "nhiệm vụ \"" + quest.Key + "\" nhặt \"" + quest.TargetKey + "\" không có trong goods.json");
                    }

                    if (!definition.IsQuestItem)
                    {
                        throw new ConfigException(FileName, "vật phẩm \"" + quest.TargetKey + "\" của nhiệm vụ \"" + quest.Key + "\" phải thuộc nhóm NhiemVu (không bán, không giao dịch)");
                    }
                }

                // The escort check runs only when the caller passes escort keys; with null it is
                // skipped. Here TargetKey is the npc value Parse read from the escort target.
                if (quest.Kind == QuestKind.Escort && escortKeys != null && !escortKeys.Contains(quest.TargetKey))
                {
                    throw new ConfigException(FileName, "nhiệm vụ \"" + quest.Key + "\" hộ tống \"" + quest.TargetKey + "\" không có trong escorts.json");
                }
            }
        }

        /// <summary>Chỗ làm và bãi nhặt phải nằm trên map có thật.</summary>
        public void ValidateMaps(MapCatalog maps)
        {
            // A null or empty map key means the quest has no such place and passes; HintMap stays
            // null on a quest that never received a hint.
            void Check(QuestDefinition quest, string mapKey, string what)
            {
                if (!string.IsNullOrEmpty(mapKey) && !maps.TryGet(mapKey, out _))
                {
                    throw new ConfigException(FileName, "nhiệm vụ \"" + quest.Key + "\": " + what + " ở map \"" + mapKey + "\" không có trong maps.json");
                }
            }

            foreach (var quest in _quests)
            {
                Check(quest, quest.HintMap, Loc.T("chỗ làm"));
                Check(quest, quest.EscortMap, Loc.T("đích hộ tống"));
                Check(quest, quest.TeleportMap, Loc.T("dịch chuyển"));
                // Every pick-up spot is checked on its own, so a single bad map key in the list
                // fails the whole table.
                foreach (var spot in quest.Spots)
                {
                    Check(quest, spot.MapKey, Loc.T("chỗ nhặt"));
                }
            }
        }

        /// <summary>
        /// Weapon and Goods are looked up in their own tables; every other kind, including the
        /// Armor kind that ReadRewards gives to item entries, is looked up in the item table.
        /// </summary>
        private static bool Exists(ItemKind kind, string key, GoodsCatalog goods, WeaponCatalog weapons, ItemCatalog items)
        {
            switch (kind)
            {
                case ItemKind.Weapon:
                    return weapons.TryGet(key, out _);
                case ItemKind.Goods:
                    return goods.TryGet(key, out _);
                default:
                    return items.TryGet(key, out _);
            }
        }

        /// <summary>Parse JSON và kiểm toàn bộ: key/id trùng, vòng requires, NPC/quái không tồn tại, thời hạn không hợp.</summary>
        public static QuestCatalog Parse(string json, NpcCatalog npcs, MonsterCatalog monsters = null, string origin = null)
        {
            // The NPC table is required because giver and submitTo are always checked; the monster
            // table may be null, and then monster keys go unchecked.
            if (npcs == null)
            {
                throw new ArgumentNullException(nameof(npcs));
            }

            // origin lets error messages name a source other than the default path; with null they
            // name FileName.
            var fileName = origin ?? FileName;
            var document = ConfigReader.ParseObject(fileName, json);
            var quests = new List<QuestDefinition>();
            var byKey = new Dictionary<string, QuestDefinition>(StringComparer.Ordinal);
            var byId = new Dictionary<ushort, QuestDefinition>();
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            // Ids are tracked as long, before their narrowing to ushort.
            var seenIds = new HashSet<long>();
            // requires tham chiếu tới nhiệm vụ khác — có thể khai trước khi nó được đọc tới, nên nối sau.
            var links = new List<(QuestDefinition quest, string requires, int line)>();

            // One pass over the quests array; each element is fully read and checked before the
            // next, so the first bad field aborts the whole parse.
            foreach (var element in ConfigReader.RequireArray(fileName, document, "quests").Items())
            {
                ConfigReader.RequireObjectElement(fileName, element, "quests");
                // ReadKey and ReadId receive the seen sets so that a repeated key or id in a later
                // entry is reported; ReadId gets ushort.MaxValue as its upper limit, and the cast
                // to ushort depends on that bound.
                var key = ConfigReader.ReadKey(fileName, element, "quests", seenKeys);
                var id = (ushort)ConfigReader.ReadId(fileName, element, "quests", key, ushort.MaxValue, seenIds);
                // Both NPCs go through ReadNpc, so each must exist and offer the Quest function;
                // giver and submitTo may be the same NPC.
                var giver = ReadNpc(fileName, element, "giver", key, npcs);
                var submit = ReadNpc(fileName, element, "submitTo", key, npcs);
                // An absent kind reads as Kill and an absent category as Main.
                var kind = ReadEnum(fileName, element, "kind", key, QuestKind.Kill);
                var category = ReadEnum(fileName, element, "category", key, QuestCategory.Main);
                // monster becomes the definition's TargetKey: a monster key for Kill, a goods key
                // for Collect, an NPC key for Escort, and empty for Explore and Talk.
                var monster = string.Empty;
                var target = string.Empty;
                int count = 0;
                var drops = new List<QuestDrop>();
                var spots = new List<QuestSpot>();

                // A Talk quest may omit target; then this value is whatever Member returns for a
                // missing field, and the later hint read guards against null.
                var targetElement = element.Member("target");
                if (kind != QuestKind.Talk)
                {
                    targetElement = ConfigReader.RequireField(fileName, element, "target");
                    if (targetElement.Kind != JsonKind.Object)
                    {
                        throw new ConfigException(fileName, "\"target\" của nhiệm vụ \"" + key + "\" phải là một object", targetElement.Line);
                    }

                    target = ConfigReader.ReadString(fileName, targetElement, "name", "quests", key);
                }

                switch (kind)
                {
                    case QuestKind.Kill:
                        // Kill: the monster must exist when a monster table was given, and count
                        // must lie in 1..65535.
                        monster = ConfigReader.ReadString(fileName, targetElement, "monster", "quests", key);
                        RequireMonster(fileName, monsters, monster, key, ConfigReader.LineOf(targetElement, "monster"));
                        count = (int)ConfigReader.ReadInt(fileName, targetElement, "count", "quests", key, 1, ushort.MaxValue);
                        break;
                    case QuestKind.Collect:
                        // Collect: the goods key goes into monster, and therefore into TargetKey,
                        // which Validate later checks against goods.json.
                        monster = ConfigReader.ReadString(fileName, targetElement, "goods", "quests", key);
                        count = (int)ConfigReader.ReadInt(fileName, targetElement, "count", "quests", key, 1, ushort.MaxValue);
                        var dropsElement = targetElement.Member("drops");
                        // drops is optional; when it is present it must be an array whose elements
                        // are objects.
                        if (dropsElement != null && dropsElement.Kind != JsonKind.Missing)
                        {
                            foreach (var dropElement in ConfigReader.RequireArray(fileName, targetElement, "drops").Items())
                            {
                                ConfigReader.RequireObjectElement(fileName, dropElement, "drops");
                                var killKey = ConfigReader.ReadString(fileName, dropElement, "monster", "quests", key);
                                RequireMonster(fileName, monsters, killKey, key, dropElement.Line);
                                // odds must lie between 0.0001 and 1.0, so a drop with zero chance
                                // is refused.
                                drops.Add(new QuestDrop(killKey, ConfigReader.ReadNumber(fileName, dropElement, "odds", "quests", key, 0.0001, 1.0)));
                            }
                        }

                        spots = ReadSpots(fileName, targetElement, key);
                        // A collect quest needs at least one source of the item: a monster that
                        // drops it, a spot to pick it up, or both.
                        if (drops.Count == 0 && spots.Count == 0)
                        {
                            throw new ConfigException(fileName, "nhiệm vụ nhặt đồ \"" + key + "\" không có quái nào rơi, cũng không có chỗ nhặt", targetElement.Line);
                        }

                        break;
                    case QuestKind.Escort:
                        // Escort: the guest's NPC key becomes TargetKey, and one delivery
                        // completes it.
                        monster = ConfigReader.ReadString(fileName, targetElement, "npc", "quests", key);
                        count = 1;
                        break;
                    case QuestKind.Explore:
                        // Đi tới một chỗ.
                        count = 1;
                        break;
                }

                // text must be an object with offer, progress and done; all three strings are
                // required.
                var text = ConfigReader.RequireField(fileName, element, "text");
                if (text.Kind != JsonKind.Object)
                {
                    throw new ConfigException(fileName, "\"text\" của nhiệm vụ \"" + key + "\" phải là một object { offer, progress, done }", text.Line);
                }

                // needLevel must lie in 1..200, rewardExp in 0..int.MaxValue and rewardGold in
                // 0..long.MaxValue.
                var definition = new QuestDefinition(
                    key,
                    id,
                    ConfigReader.ReadString(fileName, element, "name", "quests", key),
                    (int)ConfigReader.ReadInt(fileName, element, "needLevel", "quests", key, 1, 200),
                    giver,
                    submit,
                    monster,
                    target,
                    count,
                    (int)ConfigReader.ReadInt(fileName, element, "rewardExp", "quests", key, 0, int.MaxValue),
                    ConfigReader.ReadInt(fileName, element, "rewardGold", "quests", key, 0, long.MaxValue),
                    ConfigReader.ReadString(fileName, text, "offer", "quests", key),
                    ConfigReader.ReadString(fileName, text, "progress", "quests", key),
                    ConfigReader.ReadString(fileName, text, "done", "quests", key));

                // faction is optional; without it the definition keeps its empty default.
                if (element.Member("faction") != null)
                {
                    definition.Faction = ConfigReader.ReadString(fileName, element, "faction", "quests", key);
                }

                var teleport = element.Member("teleport");
                // teleport is read only when it is present as an object; a value of any other kind
                // leaves the quest without a teleport.
                if (teleport != null && teleport.Kind == JsonKind.Object)
                {
                    definition.TeleportMap = ConfigReader.ReadString(fileName, teleport, "map", "quests", key);
                    definition.TeleportX = ConfigReader.ReadNumber(fileName, teleport, "x", "quests", key, -100000, 100000);
                    definition.TeleportY = ConfigReader.ReadNumber(fileName, teleport, "y", "quests", key, -100000, 100000);
                }

                // Tùy chọn — tọa độ gợi ý chỗ làm.
                var hintAt = targetElement != null ? targetElement.Member("at") : null;
                // Hint priority, in the order these blocks run: an explicit target.at is set
                // first; spots give a hint only when none is set; an Explore quest then always
                // overwrites the hint with its target map and x, y; SetEscort fills the hint from
                // the escort destination only if it is still empty. An escort with target.at keeps
                // that point, and one without it points at the escort destination.
                if (hintAt != null && hintAt.Kind == JsonKind.Object)
                {
                    definition.SetHint(
                        ConfigReader.ReadString(fileName, hintAt, "map", "quests", key),
                        ConfigReader.ReadNumber(fileName, hintAt, "x", "quests", key, -100000, 100000),
                        ConfigReader.ReadNumber(fileName, hintAt, "y", "quests", key, -100000, 100000));
                }

                // Có chỗ nhặt: đọc thời gian hồi, hình; chưa có gợi ý thì lấy chỗ nhặt đầu tiên.
                if (spots.Count > 0)
                {
                    definition.Spots = spots;
                    // Once spots exist, respawnSeconds is required in 1..3600; imageId is optional
                    // in 0..100000 and otherwise stays 0.
                    definition.SpotRespawnSeconds = (int)ConfigReader.ReadInt(fileName, targetElement, "respawnSeconds", "quests", key, 1, 3600);
                    if (targetElement.Member("imageId") != null)
                    {
                        definition.SpotImageId = (int)ConfigReader.ReadInt(fileName, targetElement, "imageId", "quests", key, 0, 100000);
                    }

                    if (!definition.HasHint)
                    {
                        definition.SetHint(spots[0].MapKey, spots[0].X, spots[0].Y);
                    }
                }

                // Nhiệm vụ dò — tọa độ nằm ở target.
                if (kind == QuestKind.Explore)
                {
                    // Explore needs map, x and y on target itself, plus a radius of 0.5..1000 that
                    // counts as arriving.
                    definition.SetHint(
                        ConfigReader.ReadString(fileName, targetElement, "map", "quests", key),
                        ConfigReader.ReadNumber(fileName, targetElement, "x", "quests", key, -100000, 100000),
                        ConfigReader.ReadNumber(fileName, targetElement, "y", "quests", key, -100000, 100000));
                    definition.ExploreRadius = ConfigReader.ReadNumber(fileName, targetElement, "radius", "quests", key, 0.5, 1000);
                }

                // startNpc trên nhiệm vụ hộ tống: NPC giao khác NPC nhận dẫn đi — sổ phải chỉ người khách trước.
                if (kind == QuestKind.Escort && targetElement.Member("startNpc") != null)
                {
                    // startNpc goes through ReadNpcAny, so the NPC must exist but need not offer
                    // the Quest function.
                    definition.EscortStartNpc = ReadNpcAny(fileName, targetElement, "startNpc", key, npcs);
                }

                // Hộ tống — khách ở chỗ đáp, đến nơi trong giờ thì xong. Thời hạn tính bằng phút.
                if (kind == QuestKind.Escort)
                {
                    // minutes must lie in 1..180 and range in 0.5..1000; coordinates in ±100000.
                    definition.SetEscort(
                        (int)ConfigReader.ReadInt(fileName, targetElement, "minutes", "quests", key, 1, 180),
                        ConfigReader.ReadString(fileName, targetElement, "map", "quests", key),
                        ConfigReader.ReadNumber(fileName, targetElement, "x", "quests", key, -100000, 100000),
                        ConfigReader.ReadNumber(fileName, targetElement, "y", "quests", key, -100000, 100000),
                        ConfigReader.ReadNumber(fileName, targetElement, "range", "quests", key, 0.5, 1000));
                }

                // perDay stays 0 for a one-off quest; the definition's Repeatable is true only
                // when this is above 0.
                var perDay = 0;
                var repeat = element.Member("repeat");
                if (repeat != null && repeat.Kind != JsonKind.Missing)
                {
                    if (repeat.Kind != JsonKind.Object)
                    {
                        throw new ConfigException(fileName, "\"repeat\" của nhiệm vụ \"" + key + "\" phải là { perDay }", repeat.Line);
                    }

                    // A repeatable quest may be done between 1 and 100 times a day.
                    perDay = (int)ConfigReader.ReadInt(fileName, repeat, "perDay", "quests", key, 1, 100);
                }

                // Zero for both bounds means no date window; OpenOn treats a 0 bound as open.
                var from = 0;
                var to = 0;
                var window = element.Member("window");
                if (window != null && window.Kind != JsonKind.Missing)
                {
                    if (window.Kind != JsonKind.Object)
                    {
                        throw new ConfigException(fileName, "\"window\" của nhiệm vụ \"" + key + "\" phải là { from, to }", window.Line);
                    }

                    // ReadDate returns year*10000+month*100+day, which is never 0 for a parsed
                    // date, so from and to stay 0 only when window is absent; the Event check
                    // below relies on that.
                    from = ReadDate(fileName, window, "from", key);
                    to = ReadDate(fileName, window, "to", key);
                    // Equal bounds are allowed and give a one-day window.
                    if (to < from)
                    {
                        throw new ConfigException(fileName, "\"window\" của nhiệm vụ \"" + key + "\" kết thúc trước khi bắt đầu", window.Line);
                    }
                }

                // Sự kiện mà không có khung ngày thì sẽ chạy mãi mãi — đúng ý nhiệm vụ thường, nhưng không phải sự kiện.
                if (category == QuestCategory.Event && from == 0 && to == 0)
                {
                    throw new ConfigException(fileName, "nhiệm vụ sự kiện \"" + key + "\" phải có \"window\"", element.Line);
                }

                // SetExtras must run before the requires links are resolved, because that step
                // reads Repeatable, which comes from the RepeatPerDay set here.
                definition.SetExtras(kind, category, perDay, from, to,
                    drops, ReadRewards(fileName, element, "rewardItems", key), ReadRewards(fileName, element, "chooseItems", key));

                var requires = element.Member("requires");
                if (requires != null && requires.Kind != JsonKind.Missing)
                {
                    if (requires.Kind != JsonKind.String)
                    {
                        throw new ConfigException(fileName, "\"requires\" của nhiệm vụ \"" + key + "\" phải là key của một nhiệm vụ khác", requires.Line);
                    }

                    // Only the key string and its line are kept; the target may appear later in
                    // the file, so it is looked up after the loop.
                    links.Add((definition, requires.AsString(), requires.Line));
                }

                quests.Add(definition);
                // Duplicates were already refused by ReadKey and ReadId, so these writes never
                // replace an earlier quest.
                byKey[key] = definition;
                byId[id] = definition;
            }

            // Resolves each deferred link against the full key index; the target must exist, be a
            // different quest and not be repeatable.
            foreach (var (quest, requires, line) in links)
            {
                if (!byKey.TryGetValue(requires, out var first))
                {
                    throw new ConfigException(fileName, "nhiệm vụ \"" + quest.Key + "\" đòi xong \"" + requires + "\" trước, mà không có nhiệm vụ ấy", line);
                }

                if (ReferenceEquals(first, quest))
                {
                    throw new ConfigException(fileName, "nhiệm vụ \"" + quest.Key + "\" đòi xong chính nó", line);
                }

                // Nhiệm vụ lặp lại xong rồi vẫn "xong" — nhận lại vô hạn. Không đòi được gì từ nó.
                if (first.Repeatable)
                {
                    throw new ConfigException(fileName, "nhiệm vụ \"" + quest.Key + "\" đòi xong \"" + requires + "\" — mà nhiệm vụ lặp lại thì không bao giờ \"xong\"", line);
                }

                // A quest has at most one direct prerequisite; longer chains come from following
                // Requires repeatedly.
                quest.Requires = first;
            }

            // Vòng A→B→A sẽ khiến cả hai không bao giờ nhận được. Đi tối đa Count bước là đủ để thấy vòng.
            foreach (var quest in quests)
            {
                // Walks the chain from each quest's prerequisite. The walk ends at a quest with no
                // prerequisite, throws when it returns to the starting quest, and throws after
                // more than Count steps, which also catches a chain that runs into a loop without
                // this quest. With A requiring B and B requiring A, the walk from A visits B, then
                // A, and throws naming A.
                var steps = 0;
                for (var step = quest.Requires; step != null; step = step.Requires)
                {
                    if (!ReferenceEquals(step, quest) && ++steps <= quests.Count)
                    {
                        continue;
                    }

                    throw new ConfigException(fileName, "chuỗi \"requires\" đi qua nhiệm vụ \"" + quest.Key + "\" tạo thành vòng");
                }
            }

            // The new table is not yet Current; only Load publishes it.
            return new QuestCatalog(quests, byKey, byId);
        }

        /// <summary>
        /// Returns an empty list when spots is absent; otherwise every element must be an object
        /// with map, x and y in range.
        /// </summary>
        private static List<QuestSpot> ReadSpots(string fileName, JsonValue target, string key)
        {
            var spots = new List<QuestSpot>();
            var spotsElement = target.Member("spots");
            if (spotsElement == null || spotsElement.Kind == JsonKind.Missing)
            {
                return spots;
            }

            foreach (var element in ConfigReader.RequireArray(fileName, target, "spots").Items())
            {
                ConfigReader.RequireObjectElement(fileName, element, "spots");
                spots.Add(new QuestSpot(
                    ConfigReader.ReadString(fileName, element, "map", "quests", key),
                    ConfigReader.ReadNumber(fileName, element, "x", "quests", key, -100000, 100000),
                    ConfigReader.ReadNumber(fileName, element, "y", "quests", key, -100000, 100000)));
            }

            // The 255 limit is checked after every spot is read, so an oversized list fails on the
            // array's line.
            if (spots.Count > 255)
            {
                throw new ConfigException(fileName, "nhiệm vụ \"" + key + "\" có quá " + 255 + " chỗ nhặt", spotsElement.Line);
            }

            return spots;
        }

        // Chỉ đòi NPC có trong bảng, không đòi chức năng Quest.
        private static string ReadNpcAny(string fileName, JsonValue element, string field, string key, NpcCatalog npcs)
        {
            // Unlike ReadNpc, this only requires that the NPC exists in the table.
            var value = ConfigReader.ReadString(fileName, element, field, "quests", key);
            if (!npcs.TryGet(value, out _))
            {
                throw new ConfigException(fileName, "nhiệm vụ \"" + key + "\": \"" + field + "\" = \"" + value + "\" không có trong bảng NPC", ConfigReader.LineOf(element, field));
            }

            return value;
        }

        /// <summary>
        /// Takes the line from the caller, because a kill target and a drop entry report different
        /// positions.
        /// </summary>
        private static void RequireMonster(string fileName, MonsterCatalog monsters, string monsterKey, string questKey, int line)
        {
            // monsters == null: bỏ qua đối chiếu với bảng quái.
            if (monsters != null && !monsters.TryGet(monsterKey, out _))
            {
                throw new ConfigException(fileName, "nhiệm vụ \"" + questKey + "\" nhắc tới quái \"" + monsterKey + "\" không có trong bảng quái", line);
            }
        }

        /// <summary>
        /// Returns the fallback only when the field is absent. Enum.TryParse here is case-sensitive
        /// and also accepts numeric strings, so the IsDefined check rejects a number that names no
        /// member.
        /// </summary>
        private static T ReadEnum<T>(string fileName, JsonValue element, string field, string key, T fallback) where T : struct
        {
            var value = element.Member(field);
            if (value == null || value.Kind == JsonKind.Missing)
            {
                return fallback;
            }

            if (value.Kind != JsonKind.String || !Enum.TryParse<T>(value.AsString(), false, out var result) || !Enum.IsDefined(typeof(T), result))
            {
                // A value that is not a string is reported as "?" instead of its content.
                throw new ConfigException(fileName, "\"" + field + "\" của nhiệm vụ \"" + key + "\" không hợp lệ: " + (value.Kind == JsonKind.String ? value.AsString() : "?"), value.Line);
            }

            return result;
        }

        /// <summary>yyyy-MM-dd thành số dạng yyyyMMdd.</summary>
        private static int ReadDate(string fileName, JsonValue element, string field, string key)
        {
            // The exact yyyy-MM-dd format under the invariant culture: other separators, missing
            // leading zeros and dates that do not exist on the calendar are refused.
            if (!DateTime.TryParseExact(ConfigReader.ReadString(fileName, element, field, "quests", key), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                throw new ConfigException(fileName, "\"" + field + "\" của nhiệm vụ \"" + key + "\" phải có dạng yyyy-MM-dd", ConfigReader.LineOf(element, field));
            }

            return DayNumber(date);
        }

        /// <summary>
        /// Packs a date into one integer whose order matches calendar order: the last day of a year
        /// packs below the first day of the next, because the year term dominates. The method is
        /// public so callers can build today's number the same way for OpenOn.
        /// </summary>
        public static int DayNumber(DateTime date) => date.Year * 10000 + date.Month * 100 + date.Day;

        /// <summary>
        /// An absent field gives an empty list; a present one must be an array of objects, each
        /// naming exactly what it rewards.
        /// </summary>
        private static List<QuestRewardItem> ReadRewards(string fileName, JsonValue element, string field, string key)
        {
            var list = new List<QuestRewardItem>();
            var value = element.Member(field);
            if (value == null || value.Kind == JsonKind.Missing)
            {
                return list;
            }

            if (value.Kind != JsonKind.Array)
            {
                throw new ConfigException(fileName, "\"" + field + "\" của nhiệm vụ \"" + key + "\" phải là mảng", value.Line);
            }

            foreach (var entry in value.Items())
            {
                ConfigReader.RequireObjectElement(fileName, entry, field);
                ItemKind kind;
                string entryKey;
                // The first of goods, weapon, item present wins, so an entry naming two of them is
                // read as the earlier one; item entries get the Armor kind.
                if (entry.Member("goods") != null) { kind = ItemKind.Goods; entryKey = entry.Member("goods").AsString(); }
                else if (entry.Member("weapon") != null) { kind = ItemKind.Weapon; entryKey = entry.Member("weapon").AsString(); }
                else if (entry.Member("item") != null) { kind = ItemKind.Armor;  entryKey = entry.Member("item").AsString(); }
                else throw new ConfigException(fileName, "mỗi mục \"" + field + "\" của nhiệm vụ \"" + key + "\" phải có \"goods\", \"weapon\" hoặc \"item\"", entry.Line);

                // count defaults to 1 when absent and must lie in 1..9999 when given.
                var count = entry.Member("count") == null ? 1 : (int)ConfigReader.ReadInt(fileName, entry, "count", "quests", key, 1, 9999);
                // Weapons and items are granted one instance per entry, so only goods may stack;
                // giving two of the same equipment needs two entries.
                if (kind != ItemKind.Goods && count != 1)
                {
                    throw new ConfigException(fileName, "trang bị thưởng của nhiệm vụ \"" + key + "\" chỉ được count = 1 (mỗi món một cá thể)", entry.Line);
                }

                list.Add(new QuestRewardItem(kind, entryKey, count));
            }

            // The limit is checked after the whole array is read, so a ninth entry fails on the
            // array's line, not its own.
            if (list.Count > MaxRewardItems)
            {
                throw new ConfigException(fileName, "\"" + field + "\" của nhiệm vụ \"" + key + "\" quá " + MaxRewardItems + " món", value.Line);
            }

            return list;
        }

        /// <summary>
        /// Used for giver and submitTo: the NPC must exist and also offer the Quest function, with
        /// each failure reported at the field's line.
        /// </summary>
        private static string ReadNpc(string fileName, JsonValue element, string field, string key, NpcCatalog npcs)
        {
            var value = ConfigReader.ReadString(fileName, element, field, "quests", key);
            if (!npcs.TryGet(value, out var npc))
            {
                throw new ConfigException(fileName, "nhiệm vụ \"" + key + "\" trỏ \"" + field + "\" tới NPC \"" + value + "\" không có trong bảng NPC", ConfigReader.LineOf(element, field));
            }

            if (!npc.Offers(NpcFunction.Quest))
            {
                throw new ConfigException(fileName, "NPC \"" + value + "\" của nhiệm vụ \"" + key + "\" không có chức năng Quest trong bảng NPC", ConfigReader.LineOf(element, field));
            }

            return value;
        }

        /// <summary>
        /// Clears Current so that IsLoaded reads false again and tests can start from an empty
        /// state.
        /// </summary>
        internal static void ResetForTests() => _current = null;
    }
}
