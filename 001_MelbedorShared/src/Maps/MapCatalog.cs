/*
 * Turns map JSON into a lookup of map definitions by key plus a lookup of each faction's home map,
 * checking every field through ConfigReader and throwing ConfigException with a line number on the
 * first bad value. Parse only builds a catalog. Load parses and publishes the result as the shared
 * current catalog, and LoadFromFile reads the text from disk first. Gates are collected while the
 * maps are read and tied to their target maps in a second pass, so a gate may name a map that
 * appears later in the file. Current throws until some Load call has succeeded.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Maps
{
    // Bảng map đọc từ config/maps.json: mỗi map một mục, cổng nằm trong map của nó và trỏ tới
    // map đích bằng key. Map nào có "home": true là bản đồ gốc của phái ghi ở "faction".

    public sealed class MapCatalog
    {
        public const string FileName = "config/maps.json";

        /// <summary>
        /// Assigned only by Load. If Parse throws, the assignment never runs, so the previously
        /// loaded catalog stays current.
        /// </summary>
        private static MapCatalog _current;

        private readonly Dictionary<string, MapDefinition> _byKey;
        /// <summary>
        /// Faction key to home map. Parse lets each faction have at most one entry.
        /// </summary>
        private readonly Dictionary<string, MapDefinition> _homes;

        private MapCatalog(Dictionary<string, MapDefinition> byKey, Dictionary<string, MapDefinition> homes)
        {
            _byKey = byKey;
            _homes = homes;
        }

        public static MapCatalog Current
        {
            get
            {
                // The field is read once, so the null check and the returned value always refer to
                // the same catalog even if Load replaces it meanwhile.
                MapCatalog current = _current;
                if (current == null) throw new ConfigException(FileName, "MapCatalog chưa được nạp. Gọi MapCatalog.Load/LoadFromFile lúc khởi động.");
                return current;
            }
        }
        public static bool IsLoaded { get { return _current != null; } }

        public bool TryGet(string key, out MapDefinition map)
        {
            // Dictionary.TryGetValue throws on a null key, so null is turned into a plain miss
            // here.
            if (key == null) { map = null; return false; }
            return _byKey.TryGetValue(key, out map);
        }

        // Bản đồ gốc của phái; null nếu phái không có map nào đánh dấu "home".
        public MapDefinition HomeFor(string factionKey)
        {
            MapDefinition map;
            // Same null guard as TryGet: an unknown faction and a null faction both give null.
            if (factionKey == null) return null;
            return _homes.TryGetValue(factionKey, out map) ? map : null;
        }

        public static MapCatalog LoadFromFile(string path)
        {
            // The error names the default file name and appends the path that was actually tried.
            if (!System.IO.File.Exists(path)) throw new ConfigException(FileName, "không tìm thấy file: " + path);
            return Load(System.IO.File.ReadAllText(path));
        }

        public static MapCatalog Load(string json, string origin = null)
        {
            // Parse runs to completion before the assignment, so readers of Current never see a
            // half-built catalog.
            return _current = Parse(json, origin);
        }

        public static MapCatalog Parse(string json, string origin = null)
        {
            // origin only changes the file name shown in error messages; the JSON text is parsed
            // the same either way.
            string file = origin ?? FileName;
            JsonValue root = ConfigReader.ParseObject(file, json);

            // Ordinal comparison makes keys case-sensitive: "Town" and "town" are different maps
            // and factions.
            Dictionary<string, MapDefinition> byKey = new Dictionary<string, MapDefinition>(StringComparer.Ordinal);
            Dictionary<string, MapDefinition> homes = new Dictionary<string, MapDefinition>(StringComparer.Ordinal);
            HashSet<string> mapKeys = new HashSet<string>(StringComparer.Ordinal);
            // Gates name maps that may come later in the file, so they are resolved after every
            // map is read. The owning map and the JSON node are kept for the error message.
            List<(MapGate gate, string mapKey, JsonValue node)> pending = new List<(MapGate gate, string mapKey, JsonValue node)>();

            foreach (JsonValue m in ConfigReader.RequireArray(file, root, "maps").Items())
            {
                ConfigReader.RequireObjectElement(file, m, "maps");
                string key = ConfigReader.ReadKey(file, m, "maps", mapKeys);

                List<MapGate> gates = new List<MapGate>();
                JsonValue gatesNode = m.Member("gates");
                // "gates" may be left out: a map without exits (an instance floor, say).
                if (gatesNode != null)
                {
                    if (gatesNode.Kind != JsonKind.Array)
                        throw new ConfigException(file, "\"gates\" của map \"" + key + "\" phải là một mảng", gatesNode.Line);
                    HashSet<string> gateKeys = new HashSet<string>(StringComparer.Ordinal);
                    foreach (JsonValue g in gatesNode.Items())
                    {
                        ConfigReader.RequireObjectElement(file, g, "gates");
                        string gateKey = ConfigReader.ReadKey(file, g, "gates", gateKeys);
                        // Coordinates must lie within ±100000, radius within 0.1–1000 and
                        // needLevel within 0–1000. toMap is kept as a raw key here and only
                        // checked against the map list in the second pass.
                        MapGate gate = new MapGate(gateKey,
                            ConfigReader.ReadString(file, g, "name", "gates", gateKey),
                            ConfigReader.ReadNumber(file, g, "x", "gates", gateKey, -100000, 100000),
                            ConfigReader.ReadNumber(file, g, "y", "gates", gateKey, -100000, 100000),
                            ConfigReader.ReadNumber(file, g, "radius", "gates", gateKey, 0.1, 1000),
                            ConfigReader.ReadString(file, g, "toMap", "gates", gateKey),
                            (int)ConfigReader.ReadInt(file, g, "needLevel", "gates", gateKey, 0, 1000));
                        // Without toX/toY the player arrives at the target map's entry point.
                        if (g.Member("toX") != null || g.Member("toY") != null)
                            gate.SetArrival(ConfigReader.ReadNumber(file, g, "toX", "gates", gateKey, -100000, 100000),
                                ConfigReader.ReadNumber(file, g, "toY", "gates", gateKey, -100000, 100000));
                        if (g.Member("requiresClear") != null)
                            gate.RequiresClear = ConfigReader.ReadString(file, g, "requiresClear", "gates", gateKey);
                        gates.Add(gate);
                        // The owning map's key and the gate's JSON node are kept so a later
                        // unresolved toMap can be reported with the right map name and line.
                        pending.Add((gate, key, g));
                    }
                }

                // name, pkRule, both zone capacities (each 1–10000) and the entry point are
                // required, so leaving any of them out fails the load.
                MapDefinition map = new MapDefinition(key,
                    ConfigReader.ReadString(file, m, "name", "maps", key),
                    ReadPkRule(file, m, key),
                    (int)ConfigReader.ReadInt(file, m, "zoneCapacity", "maps", key, 1, 10000),
                    (int)ConfigReader.ReadInt(file, m, "zoneCapacityHard", "maps", key, 1, 10000),
                    ConfigReader.ReadNumber(file, m, "entryX", "maps", key, -100000, 100000),
                    ConfigReader.ReadNumber(file, m, "entryY", "maps", key, -100000, 100000),
                    gates);

                // The rest is optional; a field left out keeps MapDefinition's default.
                if (m.Member("layoutId") != null) map.LayoutId = (int)ConfigReader.ReadInt(file, m, "layoutId", "maps", key, 0, ushort.MaxValue);
                // layoutId is capped at ushort.MaxValue (65535); width and height allow 0–100000.
                if (m.Member("width") != null) map.Width = (int)ConfigReader.ReadInt(file, m, "width", "maps", key, 0, 100000);
                if (m.Member("height") != null) map.Height = (int)ConfigReader.ReadInt(file, m, "height", "maps", key, 0, 100000);
                if (m.Member("monsterMinLevel") != null) map.MonsterMinLevel = (int)ConfigReader.ReadInt(file, m, "monsterMinLevel", "maps", key, 0, 1000);
                if (m.Member("monsterMaxLevel") != null) map.MonsterMaxLevel = (int)ConfigReader.ReadInt(file, m, "monsterMaxLevel", "maps", key, 0, 1000);
                if (m.Member("contested") != null) map.Contested = ConfigReader.ReadBool(file, m, "contested", "maps", key);
                if (m.Member("instanced") != null) map.Instanced = ConfigReader.ReadBool(file, m, "instanced", "maps", key);
                if (m.Member("faction") != null) map.Faction = ConfigReader.ReadString(file, m, "faction", "maps", key);
                if (m.Member("experienceMultiplier") != null) map.ExperienceMultiplier = ConfigReader.ReadNumber(file, m, "experienceMultiplier", "maps", key, 0, 100);
                if (m.Member("respawnWhileAlive") != null) map.RespawnWhileAlive = ConfigReader.ReadString(file, m, "respawnWhileAlive", "maps", key);

                // "home": false reads the same as no "home" key, and the map is not recorded as a
                // home.
                if (m.Member("home") != null && ConfigReader.ReadBool(file, m, "home", "maps", key))
                {
                    // A home belongs to the faction written on the map, one home per faction.
                    if (map.Faction.Length == 0)
                        throw new ConfigException(file, "map \"" + key + "\" là bản đồ gốc nhưng không ghi \"faction\"", ConfigReader.LineOf(m, "home"));
                    // Example: if maps "a" and then "b" both set home for the same faction, the
                    // error is raised at "b"'s "home" line and names both maps.
                    if (homes.ContainsKey(map.Faction))
                        throw new ConfigException(file, "phái \"" + map.Faction + "\" có hai bản đồ gốc: \"" + homes[map.Faction].Key + "\" và \"" + key + "\"", ConfigReader.LineOf(m, "home"));
                    homes[map.Faction] = map;
                }

                // The map is added only after its home checks pass.
                byKey[key] = map;
            }

            // Every map is in byKey by now, so forward references resolve and a gate may lead back
            // into its own map.
            foreach ((MapGate gate, string mapKey, JsonValue node) in pending)
            {
                MapDefinition target;
                // One gate into an unknown map fails the whole load, reported at its "toMap" line.
                if (!byKey.TryGetValue(gate.ToMapKey, out target))
                    throw new ConfigException(file, "cổng \"" + gate.Key + "\" của map \"" + mapKey + "\" dẫn tới map \"" + gate.ToMapKey + "\" không có trong maps.json", ConfigReader.LineOf(node, "toMap"));
                // Links the gate to the target definition in this catalog, not to any catalog
                // loaded earlier.
                gate.Resolve(target);
            }

            // This point is reached only after every gate has resolved; any failure before it
            // throws and no catalog is built.
            return new MapCatalog(byKey, homes);
        }

        private static PkRule ReadPkRule(string file, JsonValue m, string key)
        {
            string text = ConfigReader.ReadString(file, m, "pkRule", "maps", key);
            // The match is exact and case-sensitive, so "peace" or " Peace" is rejected with the
            // list of accepted names.
            switch (text)
            {
                case "Peace": return PkRule.Peace;
                case "Territory": return PkRule.Territory;
                case "Open": return PkRule.Open;
                default:
                    throw new ConfigException(file, "\"pkRule\" của map \"" + key + "\" là \"" + text + "\" — chỉ nhận: Peace, Territory, Open", ConfigReader.LineOf(m, "pkRule"));
            }
        }
    }
}
