/*
 * Builds the monster table from config/monsters.json. It holds a list of tiers carrying hp, mp,
 * attack and experience factors, then monsters that each name a tier and carry stats, attack
 * timing, respawn time, an optional drop table and optional display and scaling fields. Parse
 * reads the tiers first, because each monster resolves its tier through the dictionary that pass
 * fills. It returns a catalog indexed by key and id without touching global state. Load runs Parse
 * and publishes the result as Current, which throws until then. Helpers decide what counts as
 * absent: booleans default to false, the drop table to null and optional integers to 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Combat
{
    /// <summary>
    /// Catalogue ROM quái vật, nạp từ <c>config/monsters.json</c>. id của
    /// quái là 16-bit thuần (không tách pha như item), khoá là key ổn định.
    /// <para>
    /// <see cref="Load"/>/<see cref="LoadFromFile"/> đặt catalogue toàn cục
    /// <see cref="Current"/>.
    /// </para>
    /// </summary>
    public sealed class MonsterCatalog
    {
        /// <summary>File nạp mặc định.</summary>
        public const string FileName = "config/monsters.json";

        /// <summary>
        /// The catalog published by Load. It is null until a Load call returns, and ResetForTests
        /// clears it again.
        /// </summary>
        private static MonsterCatalog? _current;

        private readonly List<EntityTier> _tiers;
        private readonly Dictionary<string, EntityTier> _tiersByKey;
        private readonly List<MonsterDefinition> _monsters;
        private readonly Dictionary<string, MonsterDefinition> _byKey;
        private readonly Dictionary<ushort, MonsterDefinition> _byId;

        private MonsterCatalog(List<EntityTier> tiers,
                               Dictionary<string, EntityTier> tiersByKey,
                               List<MonsterDefinition> monsters,
                               Dictionary<string, MonsterDefinition> byKey,
                               Dictionary<ushort, MonsterDefinition> byId)
        {
            _tiers = tiers;
            _tiersByKey = tiersByKey;
            _monsters = monsters;
            _byKey = byKey;
            _byId = byId;
        }

        /// <summary>Catalogue đang nạp; ném nếu chưa gọi <see cref="Load"/>.</summary>
        public static MonsterCatalog Current
        {
            get
            {
                // The field is read once, so the check and the return see the same reference.
                MonsterCatalog? current = _current;
                if (current == null)
                    throw new ConfigException(FileName, "MonsterCatalog chưa được nạp. Gọi MonsterCatalog.Load/LoadFromFile lúc khởi động.");
                return current;
            }
        }

        /// <summary>Đã nạp catalogue hay chưa (không ném).</summary>
        public static bool IsLoaded => _current != null;

        /// <summary>Số quái vật.</summary>
        public int Count => _monsters.Count;

        /// <summary>Số bậc quái.</summary>
        public int TierCount => _tiers.Count;

        /// <summary>Toàn bộ quái vật, theo thứ tự khai trong JSON (ổn định).</summary>
        public IReadOnlyList<MonsterDefinition> All()
        {
            return _monsters;
        }

        /// <summary>Toàn bộ bậc quái.</summary>
        public IReadOnlyList<EntityTier> Tiers()
        {
            return _tiers;
        }

        /// <summary>Tra quái theo key ổn định.</summary>
        public bool TryGet(string key, out MonsterDefinition? monster)
        {
            if (key == null)
            {
                monster = null;
                return false;
            }
            // The null guard avoids the exception Dictionary.TryGetValue raises on a null key. The
            // lookup itself is ordinal and case-sensitive.
            return _byKey.TryGetValue(key, out monster);
        }

        /// <summary>Tra quái theo id ROM (16-bit).</summary>
        public bool TryGetById(ushort id, out MonsterDefinition? monster)
        {
            return _byId.TryGetValue(id, out monster);
        }

        /// <summary>Tra bậc quái theo key ổn định.</summary>
        public bool TryGetTier(string key, out EntityTier? tier)
        {
            if (key == null)
            {
                tier = null;
                return false;
            }
            // Tier keys use the same ordinal, case-sensitive comparison as monster keys.
            return _tiersByKey.TryGetValue(key, out tier);
        }

        /// <summary>Đọc file và nạp; không tồn tại là lỗi.</summary>
        public static MonsterCatalog LoadFromFile(string path)
        {
            // A missing file becomes a ConfigException naming monsters.json. The origin passed on
            // is null, so parse errors use that name too.
            if (!File.Exists(path))
                throw new ConfigException(FileName, "không tìm thấy file: " + path);
            return Load(File.ReadAllText(path), null);
        }

        /// <summary>Nạp catalogue từ nội dung JSON và đặt làm <see cref="Current"/>. Trả về nó.</summary>
        public static MonsterCatalog Load(string json, string? origin = null)
        {
            // Parse finishes before the assignment, so a failed parse throws and keeps the
            // previous Current.
            return _current = Parse(json, origin);
        }

        /// <summary>Phân tích JSON thành catalogue (không chạm trạng thái toàn cục).</summary>
        public static MonsterCatalog Parse(string json, string? origin = null)
        {
            // origin changes only the file name shown in error messages.
            string fileName = origin ?? FileName;
            JsonValue root = ConfigReader.ParseObject(fileName, json);

            // ------------------------ bậc quái ------------------------
            var tiers = new List<EntityTier>();
            var tiersByKey = new Dictionary<string, EntityTier>(StringComparer.Ordinal);
            var tierKeys = new HashSet<string>(StringComparer.Ordinal);
            // An empty tiers array is accepted here, but then every monster's tier lookup below
            // fails. So any file with monsters needs at least one tier.
            foreach (JsonValue element in ConfigReader.RequireArray(fileName, root, "tiers").Items())
            {
                ConfigReader.RequireObjectElement(fileName, element, "tiers");
                string key = ConfigReader.ReadKey(fileName, element, "tiers", tierKeys);
                // Each factor must lie between 0.01 and 10,000, which excludes zero and negatives.
                var tier = new EntityTier(key,
                                          ConfigReader.ReadString(fileName, element, "name", "tiers", key),
                                          ConfigReader.ReadNumber(fileName, element, "hpFactor", "tiers", key, 0.01, 10_000),
                                          ConfigReader.ReadNumber(fileName, element, "mpFactor", "tiers", key, 0.01, 10_000),
                                          ConfigReader.ReadNumber(fileName, element, "attackFactor", "tiers", key, 0.01, 10_000),
                                          ConfigReader.ReadNumber(fileName, element, "experienceFactor", "tiers", key, 0.01, 10_000));
                tiers.Add(tier);
                tiersByKey[key] = tier;
            }

            // ------------------------ quái vật ------------------------
            var monsters = new List<MonsterDefinition>();
            var monstersByKey = new Dictionary<string, MonsterDefinition>(StringComparer.Ordinal);
            var monstersById = new Dictionary<ushort, MonsterDefinition>();
            var monsterKeys = new HashSet<string>(StringComparer.Ordinal);
            var ids = new HashSet<long>();
            foreach (JsonValue element in ConfigReader.RequireArray(fileName, root, "monsters").Items())
            {
                ConfigReader.RequireObjectElement(fileName, element, "monsters");
                string key = ConfigReader.ReadKey(fileName, element, "monsters", monsterKeys);
                // The upper bound ushort.MaxValue matches the (ushort) cast when the definition is
                // built. The shared set tracks ids already read in this file.
                long id = ConfigReader.ReadId(fileName, element, "monsters", key, ushort.MaxValue, ids);
                string name = ConfigReader.ReadString(fileName, element, "name", "monsters", key);
                // Monster level must be 1 to 1000.
                int level = (int)ConfigReader.ReadInt(fileName, element, "level", "monsters", key, 1, 1000);

                string tierKey = ConfigReader.ReadString(fileName, element, "tier", "monsters", key);
                // The tier must be declared in this file's "tiers" array. An unknown key throws,
                // pointing at the "tier" line.
                if (!tiersByKey.TryGetValue(tierKey, out EntityTier? tier))
                    throw new ConfigException(fileName, "quái \"" + key + "\" thuộc bậc \"" + tierKey + "\" không có trong bảng \"tiers\"", ConfigReader.LineOf(element, "tier"));

                string behaviorText = ConfigReader.ReadString(fileName, element, "behavior", "monsters", key);
                // The behavior text must match exactly, including case, so "aggressive" is
                // rejected.
                if (!TryParseBehavior(behaviorText, out MonsterBehavior behavior))
                    throw new ConfigException(fileName, "quái \"" + key + "\" có behavior \"" + behaviorText + "\"; chỉ nhận Passive/Aggressive", ConfigReader.LineOf(element, "behavior"));

                // Stamina has a lower bound of 1, while the other five stats may be 0.
                var attributes = new Attributes((int)ConfigReader.ReadInt(fileName, element, "strength", "monsters", key, 0, 1_000_000),
                                                (int)ConfigReader.ReadInt(fileName, element, "agility", "monsters", key, 0, 1_000_000),
                                                (int)ConfigReader.ReadInt(fileName, element, "stamina", "monsters", key, 1, 1_000_000),
                                                (int)ConfigReader.ReadInt(fileName, element, "intellect", "monsters", key, 0, 1_000_000),
                                                (int)ConfigReader.ReadInt(fileName, element, "spirit", "monsters", key, 0, 1_000_000),
                                                (int)ConfigReader.ReadInt(fileName, element, "lucky", "monsters", key, 0, 1_000_000));
                int defense = (int)ConfigReader.ReadInt(fileName, element, "defense", "monsters", key, 0, 10_000_000);
                int magicResist = (int)ConfigReader.ReadInt(fileName, element, "magicResist", "monsters", key, 0, 10_000_000);
                int minAttack = (int)ConfigReader.ReadInt(fileName, element, "minAttack", "monsters", key, 0, 10_000_000);
                int maxAttack = (int)ConfigReader.ReadInt(fileName, element, "maxAttack", "monsters", key, 0, 10_000_000);
                // Equal values are allowed and give a fixed attack. Min above max, for example 12
                // and 8, is rejected at the minAttack line.
                if (minAttack > maxAttack)
                    throw new ConfigException(fileName, "quái \"" + key + "\" có minAttack " + minAttack + " lớn hơn maxAttack " + maxAttack, ConfigReader.LineOf(element, "minAttack"));

                // Ranges enforced: money 0 to 100,000,000, attackRange 0.1 to 1000, attackInterval
                // 0.1 to 600 seconds, respawnSeconds 0 to 86,400. The drop roll counts are
                // optional and default to 0.
                var monster = new MonsterDefinition(key, (ushort)id, name, level, tier, behavior,
                                                    ReadBool(fileName, element, "boss", key),
                                                    (int)ConfigReader.ReadInt(fileName, element, "money", "monsters", key, 0, 100_000_000),
                                                    attributes, defense, magicResist, minAttack, maxAttack,
                                                    ConfigReader.ReadNumber(fileName, element, "attackRange", "monsters", key, 0.1, 1_000),
                                                    ConfigReader.ReadNumber(fileName, element, "attackInterval", "monsters", key, 0.1, 600),
                                                    ConfigReader.ReadNumber(fileName, element, "respawnSeconds", "monsters", key, 0, 86_400),
                                                    ReadDropTable(fileName, element, key),
                                                    ReadOptionalInt(element, "dropRollsMin"),
                                                    ReadOptionalInt(element, "dropRollsMax"));
                // Sprite and animation ids go through ReadOptionalInt and are then cast to ushort;
                // an absent or non-number field gives 0.
                monster.SpriteId = (ushort)ReadOptionalInt(element, "spriteId");
                monster.AnimId = (ushort)ReadOptionalInt(element, "animId");
                // scalePercent is read only when present and must be 25 to 400. Otherwise the
                // property keeps whatever the MonsterDefinition constructor set.
                if (element.Member("scalePercent") != null)
                    monster.ScalePercent = (int)ConfigReader.ReadInt(fileName, element, "scalePercent", "monsters", key, 25, 400);
                // These flags are optional and false when absent; a non-boolean value throws.
                monster.KillerLoots = ReadBool(fileName, element, "killerLoots", key);
                monster.FieldSpawn = ReadBool(fileName, element, "fieldSpawn", key);
                monster.UnboxDrops = ReadBool(fileName, element, "unboxDrops", key);
                monster.GuaranteeLegendary = ReadBool(fileName, element, "guaranteeLegendary", key);
                // SkillId is 0 when the "skill" field is absent or not a number.
                monster.SkillId = ReadOptionalInt(element, "skill");
                // The three scale fields are guarded like scalePercent, so an absent field leaves
                // the constructor's value in place. A present one must be 0.01 to 1000.
                if (element.Member("hpScale") != null)
                    monster.HpScale = ConfigReader.ReadNumber(fileName, element, "hpScale", "monsters", key, 0.01, 1_000);
                if (element.Member("experienceScale") != null)
                    monster.ExperienceScale = ConfigReader.ReadNumber(fileName, element, "experienceScale", "monsters", key, 0.01, 1_000);
                if (element.Member("damageScale") != null)
                    monster.DamageScale = ConfigReader.ReadNumber(fileName, element, "damageScale", "monsters", key, 0.01, 1_000);
                monsters.Add(monster);
                monstersByKey[key] = monster;
                monstersById[monster.Id] = monster;
            }

            return new MonsterCatalog(tiers, tiersByKey, monsters, monstersByKey, monstersById);
        }

        private static bool TryParseBehavior(string text, out MonsterBehavior behavior)
        {
            // A switch on a string compares ordinally, so only these two exact spellings succeed.
            switch (text)
            {
                case "Passive":
                    behavior = MonsterBehavior.Passive;
                    return true;
                case "Aggressive":
                    behavior = MonsterBehavior.Aggressive;
                    return true;
                default:
                    // Passive is assigned only because an out parameter must be set. The false
                    // return makes Parse throw, so this value is never stored.
                    behavior = MonsterBehavior.Passive;
                    return false;
            }
        }

        private static bool ReadBool(string fileName, JsonValue element, string field, string key)
        {
            JsonValue? value = element.Member(field);
            // An absent flag counts as false.
            if (value == null)
                return false;
            // Only JSON true or false is accepted; values such as 1 or "yes" throw at their own
            // line.
            if (value.Kind != JsonKind.Bool)
                throw new ConfigException(fileName, "\"" + field + "\" của \"" + key + "\" phải là true/false", value.Line);
            return value.AsBool();
        }

        private static List<MonsterDrop>? ReadDropTable(string fileName, JsonValue element, string key)
        {
            JsonValue? table = element.Member("dropTable");
            // An absent table gives null, while an explicit [] gives an empty list, so callers can
            // tell the two apart.
            if (table == null)
                return null;
            if (table.Kind != JsonKind.Array)
                throw new ConfigException(fileName, "\"dropTable\" của \"" + key + "\" phải là một mảng", table.Line);
            var drops = new List<MonsterDrop>();
            foreach (JsonValue drop in table.Items())
            {
                if (drop.Kind != JsonKind.Object)
                    throw new ConfigException(fileName, "mỗi dòng trong \"dropTable\" của \"" + key + "\" phải là một object", drop.Line);
                // Each drop needs odds from 0 to 1000, an item key string, and max from 1 to
                // 10,000. Entries keep their JSON order.
                double odds = ConfigReader.ReadNumber(fileName, drop, "odds", "dropTable", key, 0, 1000);
                string item = ConfigReader.ReadString(fileName, drop, "item", "dropTable", key);
                int max = (int)ConfigReader.ReadInt(fileName, drop, "max", "dropTable", key, 1, 10_000);
                drops.Add(new MonsterDrop(item, odds, max));
            }
            return drops;
        }

        private static int ReadOptionalInt(JsonValue element, string field)
        {
            JsonValue? value = element.Member(field);
            // Unlike the item reader, a value of the wrong kind is silently 0 rather than an
            // error. For example, "spriteId": "12" gives 0, and 7.9 is truncated to 7.
            return value != null && value.Kind == JsonKind.Number ? (int)value.AsNumber() : 0;
        }

        internal static void ResetForTests()
        {
            // Clearing the field makes IsLoaded false and makes Current throw until the next Load.
            _current = null;
        }
    }
}
