/*
 * Loads the dungeon list from dungeons.json and checks it against already-loaded map and NPC
 * catalogs. Each dungeon's floors must exist and be instanced and belong to no earlier dungeon.
 * Its NPCs must offer the Dungeon function, and its return and revive maps must be ordinary maps.
 * A finished catalog indexes dungeons by id and by floor map. Load publishes it as the static
 * Current, which the map and NPC lookups of other code can then query. Parse alone builds a
 * catalog without publishing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;

namespace Melbedor.Shared.Dungeons
{
    /// <summary>Một phó bản (config/dungeons.json). Dựng xong thì coi như bất biến; Maps /
    /// Npcs /  Hard trả tham chiếu tới bộ nhớ trong — KHÔNG sửa.</summary>
    public sealed class DungeonDefinition
    {
        /// <summary>
        /// Maps a normal monster key to its hard variant. It is empty when the dungeon has no
        /// "hard" block.
        /// </summary>
        private readonly Dictionary<string, string> _hard;   // thường -> quái Hard

        public string Key { get; private set; }
        public ushort Id { get; private set; }
        public string DisplayName { get; private set; }
        public int NeedLevel { get; private set; }
        public int MaxPlayers { get; private set; }

        /// <summary>Các tầng, theo thứ tự. [0] là tầng vào.</summary>
        public IReadOnlyList<string> Maps { get; private set; }
        /// <summary>
        /// Parse rejects dungeons with no floors, so index 0 exists for every parsed definition.
        /// </summary>
        public string EntranceMap { get { return Maps[0]; } }

        /// <summary>NPC hỏi đường vào phó bản. Key NPC; mỗi NPC phải có chức năng Dungeon.</summary>
        public IReadOnlyList<string> Npcs { get; private set; }

        /// <summary>Map thường để ra khi thoát, và map người chết hồi về.</summary>
        public string ReturnMap { get; private set; }
        public string ReviveMap { get; private set; }

        public bool HasHard { get { return _hard.Count > 0; } }

        /// <summary>quáiThường -> quáiKhó. Tên thường nếu không cấu hình (phó bản Normal).</summary>
        public string HardMonster(string monsterKey)
        {
            string k;
            // Falls back to the input. For example, with {"wolf":"wolf_hard"}, "wolf" gives
            // "wolf_hard", "bat" gives "bat", and null gives null.
            return monsterKey != null && _hard.TryGetValue(monsterKey, out k) ? k : monsterKey;
        }

        /// <summary>
        /// Exposes the internal dictionary itself, not a copy.
        /// </summary>
        public IReadOnlyDictionary<string, string> HardMonsters { get { return _hard; } }

        /// <summary>
        /// Keeps references to the lists and dictionary it is given, so later changes to them show
        /// through.
        /// </summary>
        internal DungeonDefinition(string key, ushort id, string displayName,
            int needLevel, int maxPlayers, List<string> maps, List<string> npcs,
            string returnMap, string reviveMap, Dictionary<string, string> hard)
        {
            Key = key;
            Id = id;
            DisplayName = displayName;
            NeedLevel = needLevel;
            MaxPlayers = maxPlayers;
            this.Maps = maps;
            this.Npcs = npcs;
            this.ReturnMap = returnMap;
            this.ReviveMap = reviveMap;
            _hard = hard;
        }

        public override string ToString() { return Key; }
    }

    public sealed class DungeonCatalog
    {
        public const string FileName = "config/dungeons.json";

        /// <summary>
        /// Set only by Load. It stays null until the first successful load, or after ResetForTests.
        /// </summary>
        private static DungeonCatalog _current;

        private readonly List<DungeonDefinition> _all;
        private readonly Dictionary<ushort, DungeonDefinition> _byId;
        private readonly Dictionary<string, DungeonDefinition> _byMap;

        private DungeonCatalog(List<DungeonDefinition> all,
            Dictionary<ushort, DungeonDefinition> byId, Dictionary<string, DungeonDefinition> byMap)
        {
            _all = all;
            _byId = byId;
            _byMap = byMap;
        }

        public static DungeonCatalog Current
        {
            get
            {
                // Reads the static field once, so the null check and the returned value see the
                // same catalog.
                DungeonCatalog c = _current;
                if (c == null) throw new ConfigException(FileName, "DungeonCatalog chưa được nạp.");
                return c;
            }
        }

        public static bool IsLoaded { get { return _current != null; } }
        public int Count { get { return _all.Count; } }

        public IReadOnlyList<DungeonDefinition> All() { return _all; }

        public bool TryGetById(ushort id, out DungeonDefinition dungeon)
        {
            return _byId.TryGetValue(id, out dungeon);
        }

        /// <summary>Map thuộc phó bản nào (null nếu không).</summary>
        public bool TryGetByMap(string mapKey, out DungeonDefinition dungeon)
        {
            // Null is answered as "no dungeon" instead of reaching the dictionary.
            if (mapKey == null) { dungeon = null; return false; }
            return _byMap.TryGetValue(mapKey, out dungeon);
        }

        /// <summary>Các phó bản nhắc tới NPC này (có thể rỗng).</summary>
        public List<DungeonDefinition> AtNpc(string npcKey)
        {
            // Scans every dungeon's NPC list. The break stops at the first match, so a dungeon
            // listing the same NPC twice is returned once.
            List<DungeonDefinition> found = new List<DungeonDefinition>();
            foreach (DungeonDefinition d in _all)
                foreach (string k in d.Npcs)
                    if (string.Equals(k, npcKey, StringComparison.Ordinal)) { found.Add(d); break; }
            return found;
        }

        public static DungeonCatalog LoadFromFile(string path, MapCatalog maps, NpcCatalog npcs)
        {
            if (!File.Exists(path)) throw new ConfigException(FileName, "không tìm thấy file: " + path);
            return Load(File.ReadAllText(path), maps, npcs, null);
        }

        public static DungeonCatalog Load(string json, MapCatalog maps, NpcCatalog npcs, string origin = null)
        {
            // The assignment happens only after Parse returns. A file that fails any check throws
            // and leaves the previously loaded catalog in place.
            return _current = Parse(json, maps, npcs, origin);
        }

        public static DungeonCatalog Parse(string json, MapCatalog maps, NpcCatalog npcs, string origin = null)
        {
            // Both catalogs are needed because every floor, exit map and NPC is validated against
            // them.
            if (maps == null) throw new ArgumentNullException("maps");
            if (npcs == null) throw new ArgumentNullException("npcs");
            string fn = origin ?? FileName;
            JsonValue root = ConfigReader.ParseObject(fn, json);

            List<DungeonDefinition> all = new List<DungeonDefinition>();
            Dictionary<ushort, DungeonDefinition> byId = new Dictionary<ushort, DungeonDefinition>();
            Dictionary<string, DungeonDefinition> byMap = new Dictionary<string, DungeonDefinition>(StringComparer.Ordinal);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // The id set holds long values and is passed to ReadId together with ushort.MaxValue
            // as the upper bound. That is why the cast to ushort on the next line follows.
            HashSet<long> seenIds = new HashSet<long>();

            foreach (JsonValue el in ConfigReader.RequireArray(fn, root, "dungeons").Items())
            {
                ConfigReader.RequireObjectElement(fn, el, "dungeons");
                // The same seen set is shared across all elements and passed to ReadKey for each
                // one.
                string key = ConfigReader.ReadKey(fn, el, "dungeons", seen);
                ushort id = (ushort)ConfigReader.ReadId(fn, el, "dungeons", key, ushort.MaxValue, seenIds);

                // Tầng: phải có, và MỌI tầng phải là instanced. Kiểm ở đây vì chỉ catalog
                // biết map nào instanced.
                List<string> openMaps = ReadKeys(fn, el, "maps", key);
                // An empty "maps" array is rejected. "npcs" has no such check, so a dungeon may
                // list no NPCs.
                if (openMaps.Count == 0)
                    throw new ConfigException(fn, "phó bản \"" + key + "\" không có tầng nào", el.Line);
                // The byMap check only sees earlier dungeons, because this dungeon's floors are
                // added to byMap only after all of its checks pass.
                foreach (string map in openMaps)
                {
                    MapDefinition mapDef;
                    if (!maps.TryGet(map, out mapDef))
                        throw new ConfigException(fn, "phó bản \"" + key + "\": tầng \"" + map + "\" không có trong maps.json", el.Line);
                    if (!mapDef.Instanced)
                        throw new ConfigException(fn, "phó bản \"" + key + "\": map \"" + map + "\" phải có \"instanced\": true", el.Line);
                    // Một map chỉ thuộc một phó bản.
                    if (byMap.ContainsKey(map))
                        throw new ConfigException(fn, "map \"" + map + "\" thuộc hai phó bản", el.Line);
                }

                List<string> npcKeys = ReadKeys(fn, el, "npcs", key);
                foreach (string npc in npcKeys)
                {
                    NpcDefinition npcDef;
                    if (!npcs.TryGet(npc, out npcDef))
                        throw new ConfigException(fn, "phó bản \"" + key + "\": NPC \"" + npc + "\" không có trong npcs.json", el.Line);
                    // Both a missing NPC and one lacking the Dungeon function abort the whole
                    // file.
                    if (!npcDef.Offers(NpcFunction.Dungeon))
                        throw new ConfigException(fn, "phó bản \"" + key + "\": NPC \"" + npc + "\" thiếu chức năng Dungeon", el.Line);
                }

                // Map ra/chết là map THƯỜNG, không phải tầng phó bản.
                string returnMap = ReadOutsideMap(fn, el, "returnMap", key, maps);
                // Both exit maps must exist and be non-instanced, so players never leave into
                // another dungeon's floor.
                string reviveMap = ReadOutsideMap(fn, el, "reviveMap", key, maps);

                Dictionary<string, string> hard = new Dictionary<string, string>(StringComparer.Ordinal);
                JsonValue h = el.Member("hard");
                // "hard" is optional. Missing or JSON null leaves the dictionary empty and HasHard
                // false. Any other non-object kind throws.
                if (h != null && h.Kind != JsonKind.Null)
                {
                    if (h.Kind != JsonKind.Object)
                        throw new ConfigException(fn, "\"hard\" của phó bản \"" + key + "\" phải là { quáiThường: quáiKhó }", h.Line);
                    // Each member's value is taken as a string. A repeated member name keeps the
                    // last value.
                    foreach (KeyValuePair<string, JsonValue> kv in h.Members())
                        hard[kv.Key] = kv.Value.AsString();
                }

                // Name, needLevel (1..200) and maxPlayers (1..100) are read after the lists.
                // Errors in those fields therefore surface only once the floors, NPCs and exit
                // maps have passed.
                DungeonDefinition def = new DungeonDefinition(key, id,
                    ConfigReader.ReadString(fn, el, "name", "dungeons", key),
                    (int)ConfigReader.ReadInt(fn, el, "needLevel", "dungeons", key, 1, 200),
                    (int)ConfigReader.ReadInt(fn, el, "maxPlayers", "dungeons", key, 1, 100),
                    openMaps, npcKeys, returnMap, reviveMap, hard);

                // A dungeon is registered in all three collections only after every check on it
                // passed.
                all.Add(def);
                byId[id] = def;
                foreach (string map in openMaps) byMap[map] = def;
            }

            return new DungeonCatalog(all, byId, byMap);
        }

        private static List<string> ReadKeys(string fileName, JsonValue element, string field, string key)
        {
            List<string> list = new List<string>();
            // Each item of the array must be a JSON string. Otherwise the error points at that
            // item's line.
            foreach (JsonValue v in ConfigReader.RequireArray(fileName, element, field).Items())
            {
                if (v.Kind != JsonKind.String)
                    throw new ConfigException(fileName, "\"" + field + "\" của phó bản \"" + key + "\" phải là mảng key", v.Line);
                list.Add(v.AsString());
            }
            return list;
        }

        private static string ReadOutsideMap(string fileName, JsonValue element, string field, string key, MapCatalog maps)
        {
            string name = ConfigReader.ReadString(fileName, element, field, "dungeons", key);
            MapDefinition def;
            // The field's value must name a map in the map catalog and that map must be
            // non-instanced. Otherwise the error uses the element's line.
            if (!maps.TryGet(name, out def))
                throw new ConfigException(fileName, "phó bản \"" + key + "\": " + field + " \"" + name + "\" không có trong maps.json", element.Line);
            if (def.Instanced)
                throw new ConfigException(fileName, "phó bản \"" + key + "\": " + field + " phải là map thường, không phải tầng phó bản", element.Line);
            return name;
        }

        /// <summary>Chỉ cho test.</summary>
        internal static void ResetForTests() { _current = null; }

        /// <summary>
        /// Not assigned to Current, so using it leaves IsLoaded false.
        /// </summary>
        public static readonly DungeonCatalog Empty = new DungeonCatalog(
            new List<DungeonDefinition>(), new Dictionary<ushort, DungeonDefinition>(),
            new Dictionary<string, DungeonDefinition>(StringComparer.Ordinal));
    }
}
