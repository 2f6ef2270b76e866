/*
 * Turns the text of an npcs.json file into a read-only list of NPCs and installs it as the realm's
 * catalog. Parse reads each element of the "npcs" array into an NpcDefinition, checks its map key
 * against a MapCatalog, and checks its function names against a fixed set, throwing
 * ConfigException for the problems it finds itself. Load stores what Parse returns in the static
 * slot that Current reads, and LoadFromFile reads a file from disk before calling Load. Current
 * throws until a Load has succeeded. TryGet, OnMap and NearestOffering then answer lookups by key,
 * by map and by distance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Protocol;

namespace Melbedor.Shared.Npcs
{
    /// <summary>
    /// One NPC standing on a map: where he is, the words a player first
    /// hears, and the functions he offers. An NPC that offers nothing is
    /// refused when the catalog is loaded.
    /// </summary>
    public sealed class NpcDefinition
    {
        /// <summary>
        /// Filled by ReadFunctions during Parse, so it is never empty and never holds the same
        /// function twice.
        /// </summary>
        private readonly List<NpcFunction> _functions;

        public string Key { get; private set; }

        public string DisplayName { get; private set; }

        public string MapKey { get; private set; }

        public double X { get; private set; }

        public double Y { get; private set; }

        public string Hello { get; private set; }

        /// <summary>
        /// SpriteId, AnimId, Exchange and Storage have internal setters because Parse assigns them
        /// after construction, and only when the JSON element has that member; otherwise they stay
        /// at 0 or false.
        /// </summary>
        public int SpriteId { get; internal set; }

        public int AnimId { get; internal set; }

        public bool Exchange { get; internal set; }

        public bool Storage { get; internal set; }

        internal NpcDefinition(string key, string displayName, string mapKey,
            double x, double y, string hello, List<NpcFunction> functions)
        {
            this.Key = key;
            this.DisplayName = displayName;
            this.MapKey = mapKey;
            this.X = x;
            this.Y = y;
            this.Hello = hello;
            this._functions = functions;
        }

        /// <summary>The functions he offers, in catalog order.</summary>
        public IReadOnlyList<NpcFunction> Functions()
        {
            return this._functions;
        }

        public bool Offers(NpcFunction function)
        {
            // A linear Contains, which is enough for a list of at most six distinct functions.
            return this._functions.Contains(function);
        }

        /// <summary>Squared pixels from his feet.</summary>
        public double DistanceSquaredTo(double x, double y)
        {
            // The square root is skipped because callers only compare results. For an NPC at (10,
            // 20) and a point at (13, 24): 3 squared plus 4 squared gives 25, which is 5 pixels.
            double dx = x - this.X;
            double dy = y - this.Y;
            return dx * dx + dy * dy;
        }

        public override string ToString()
        {
            return Key;
        }
    }

    /// <summary>
    /// The realm's NPCs, loaded once, read-only.
    /// </summary>
    public sealed class NpcCatalog
    {
        /// <summary>The catalog file's path inside the content folder.</summary>
        public const string FileName = "config/npcs.json";

        /// <summary>
        /// Set only by Load and cleared only by ResetForTests; a parse that throws never reaches
        /// the assignment.
        /// </summary>
        private static NpcCatalog _current;
        private readonly List<NpcDefinition> _npcs;
        /// <summary>
        /// Uses an ordinal comparer, so keys match case-sensitively. It is built in the same loop
        /// as _npcs.
        /// </summary>
        private readonly Dictionary<string, NpcDefinition> _byKey;

        private NpcCatalog(List<NpcDefinition> npcs,
            Dictionary<string, NpcDefinition> byKey)
        {
            this._npcs = npcs;
            this._byKey = byKey;
        }

        public static NpcCatalog Current
        {
            get
            {
                // Reading the static field once into a local means the null test and the return
                // see the same reference.
                NpcCatalog current = _current;
                if (current == null)
                {
                    // The message says the catalog has not been loaded and that Load or
                    // LoadFromFile must be called at startup.
                    throw new ConfigException(NpcCatalog.FileName,
                        "NpcCatalog chưa được nạp. "
                        + "Gọi NpcCatalog.Load/LoadFromFile lúc khởi động.");
                }
                return current;
            }
        }

        public static bool IsLoaded
        {
            get
            {
                return NpcCatalog._current != null;
            }
        }

        public int Count
        {
            get
            {
                return this._npcs.Count;
            }
        }

        public IReadOnlyList<NpcDefinition> All()
        {
            return this._npcs;
        }

        public bool TryGet(string key, out NpcDefinition npc)
        {
            // Dictionary.TryGetValue throws on a null key, so null is answered as "not found" here
            // instead.
            if (key == null)
            {
                npc = null;
                return false;
            }
            return this._byKey.TryGetValue(key, out npc);
        }

        /// <summary>
        /// Everyone standing on one map, in catalog order.
        /// </summary>
        public List<NpcDefinition> OnMap(string mapKey)
        {
            var on = new List<NpcDefinition>();
            for (int i = 0; i < this._npcs.Count; i++)
            {
                // An ordinal comparison, so a map key differing only in case does not match.
                if (string.Equals(this._npcs[i].MapKey, mapKey,
                    StringComparison.Ordinal))
                {
                    on.Add(this._npcs[i]);
                }
            }
            return on;
        }

        /// <summary>
        /// The nearest NPC on a map that offers a function and is
        /// within range, or null.
        /// </summary>
        public NpcDefinition NearestOffering(string mapKey, double x, double y,
            NpcFunction function, double range)
        {
            NpcDefinition nearest = null;
            // Seeding the best distance with range squared means NPCs beyond the range are never
            // picked. Because the test below rejects only d greater than the best, an equal
            // distance replaces the current pick. With range 3 (9 squared), two offering NPCs at
            // squared distance 4 both pass, and the later one in catalog order is returned.
            double bestSquared = range * range;
            for (int i = 0; i < this._npcs.Count; i++)
            {
                NpcDefinition npc = this._npcs[i];
                if (!string.Equals(npc.MapKey, mapKey, StringComparison.Ordinal)
                    || !npc.Offers(function))
                {
                    continue;
                }
                double d = npc.DistanceSquaredTo(x, y);
                if (d > bestSquared)
                {
                    continue;
                }
                nearest = npc;
                bestSquared = d;
            }
            return nearest;
        }

        /// <summary>
        /// Reads the catalog file at path; throws ConfigException
        /// whatever is wrong with it, including an NPC standing on a map
        /// the catalog does not know.
        /// </summary>
        public static NpcCatalog LoadFromFile(string path, MapCatalog maps)
        {
            // Checking first gives a ConfigException that names the catalog file and the path, in
            // place of a file-system exception.
            if (!File.Exists(path))
            {
                throw new ConfigException(NpcCatalog.FileName,
                    "không tìm thấy file: " + path);
            }
            return NpcCatalog.Load(File.ReadAllText(path), maps);
        }

        /// <summary>
        /// Parses and installs as the realm's list; a bad file installs
        /// nothing and throws ConfigException.
        /// </summary>
        public static NpcCatalog Load(string json, MapCatalog maps,
            string origin = null)
        {
            // Parse runs before the assignment, so if it throws, the previously installed catalog
            // stays current.
            return NpcCatalog._current = NpcCatalog.Parse(json, maps, origin);
        }

        /// <summary>
        /// Builds a NpcCatalog from npcs.json's text without touching the
        /// installed one; maps is what each NPC's map key is checked
        /// against.
        /// </summary>
        public static NpcCatalog Parse(string json, MapCatalog maps,
            string origin = null)
        {
            if (maps == null)
            {
                // Checked before any parsing, because every NPC's map key is looked up in maps.
                throw new ArgumentNullException("maps");
            }
            // origin only changes the name that error messages report; it defaults to FileName.
            string fileName = origin ?? NpcCatalog.FileName;
            JsonValue root = ConfigReader.ParseObject(fileName, json);
            JsonValue npcsArray = ConfigReader.RequireArray(fileName, root, "npcs");

            var npcs = new List<NpcDefinition>();
            var byKey = new Dictionary<string, NpcDefinition>(StringComparer.Ordinal);
            var keys = new HashSet<string>(StringComparer.Ordinal);
            // Each element becomes one NpcDefinition, and the two collections are filled in array
            // order. The keys set is passed to ReadKey so each key can be checked against the ones
            // read before it.
            foreach (JsonValue element in npcsArray.Items())
            {
                ConfigReader.RequireObjectElement(fileName, element, "npcs");
                string key = ConfigReader.ReadKey(fileName, element, "npcs",
                    keys);
                string mapKey = ConfigReader.ReadString(fileName, element,
                    "map", "npcs", key);
                MapDefinition map;
                // An unknown map stops the load with the line of the element's "map" member. The
                // message says the NPC stands on a map that is not in the map table.
                if (!maps.TryGet(mapKey, out map))
                {
                    throw new ConfigException(fileName, "NPC \"" + key
                        + "\" đứng trên map \"" + mapKey
                        + "\" không có trong bảng map",
                        ConfigReader.LineOf(element, "map"));
                }
                // Arguments are evaluated left to right, so name, x, y, hello and then functions
                // are read and checked in that order. X and y must lie between -100000 and 100000.
                NpcDefinition npc = new NpcDefinition(key,
                    ConfigReader.ReadString(fileName, element, "name",
                        "npcs", key),
                    mapKey,
                    ConfigReader.ReadNumber(fileName, element, "x",
                        "npcs", key, -100000, 100000),
                    ConfigReader.ReadNumber(fileName, element, "y",
                        "npcs", key, -100000, 100000),
                    ConfigReader.ReadString(fileName, element, "hello",
                        "npcs", key),
                    NpcCatalog.ReadFunctions(fileName, element, key));
                if (element.Member("spriteId") != null)
                {
                    // The optional ids are limited to 0 through 65535 and then cast to int.
                    npc.SpriteId = (int)ConfigReader.ReadInt(fileName, element,
                        "spriteId", "npcs", key, 0, ushort.MaxValue);
                }
                if (element.Member("animId") != null)
                {
                    npc.AnimId = (int)ConfigReader.ReadInt(fileName, element,
                        "animId", "npcs", key, 0, ushort.MaxValue);
                }
                if (element.Member("exchange") != null)
                {
                    // Exchange and storage are set only when the member is present.
                    npc.Exchange = element.Member("exchange").AsBool();
                }
                if (element.Member("storage") != null)
                {
                    npc.Storage = element.Member("storage").AsBool();
                }
                npcs.Add(npc);
                byKey[key] = npc;
            }

            return new NpcCatalog(npcs, byKey);
        }

        private static List<NpcFunction> ReadFunctions(string fileName,
            JsonValue element, string key)
        {
            JsonValue value = ConfigReader.RequireField(fileName, element,
                "functions");
            // A missing-items array and a non-array are rejected alike. The message says an NPC
            // that can do nothing would open a dead-end dialog.
            if (value.Kind != JsonKind.Array || value.Count == 0)
            {
                throw new ConfigException(fileName, "\"functions\" của NPC \""
                    + key + "\" phải là một mảng không rỗng — NPC không "
                    + "làm được gì thì bấm vào nó chỉ ra một hộp thoại cụt",
                    value.Line);
            }
            var functions = new List<NpcFunction>();
            foreach (JsonValue item in value.Items())
            {
                // The message says each entry of "functions" must be a string.
                if (item.Kind != JsonKind.String)
                {
                    throw new ConfigException(fileName, "mỗi mục trong "
                        + "\"functions\" của NPC \"" + key + "\" phải là chuỗi",
                        item.Line);
                }
                string name = item.AsString();
                NpcFunction function;
                if (!NpcCatalog.TryParseFunction(name, out function))
                {
                    // The error lists the accepted names from KnownFunctionNames, so that list has
                    // to name the same functions as the switch in TryParseFunction.
                    throw new ConfigException(fileName, "NPC \"" + key
                        + "\" có chức năng \"" + name + "\" không ai biết — "
                        + "chỉ nhận: " + string.Join(", ",
                            NpcCatalog.KnownFunctionNames()),
                        item.Line);
                }
                // A function listed twice is rejected, which keeps Functions free of duplicates.
                if (functions.Contains(function))
                {
                    throw new ConfigException(fileName, "NPC \"" + key
                        + "\" khai chức năng \"" + name + "\" hai lần", item.Line);
                }
                functions.Add(function);
            }
            return functions;
        }

        private static bool TryParseFunction(string text, out NpcFunction function)
        {
            // The names must match exactly and are case-sensitive, so "shop" is refused. The
            // default case still assigns None because the out parameter must be set.
            switch (text)
            {
                case "ClassAdvance": function = NpcFunction.ClassAdvance; return true;
                case "Shop": function = NpcFunction.Shop; return true;
                case "Blacksmith": function = NpcFunction.Blacksmith; return true;
                case "Quest": function = NpcFunction.Quest; return true;
                case "Dungeon": function = NpcFunction.Dungeon; return true;
                case "Quiz": function = NpcFunction.Quiz; return true;
                default: function = NpcFunction.None; return false;
            }
        }

        private static string[] KnownFunctionNames()
        {
            return new[] { "ClassAdvance", "Shop", "Blacksmith", "Quest",
                "Dungeon", "Quiz" };
        }

        /// <summary>Tests only: back to "not loaded". Production code never needs this.</summary>
        internal static void ResetForTests()
        {
            // Clearing the slot makes IsLoaded false again and makes Current throw until the next
            // Load.
            NpcCatalog._current = null;
        }
    }
}
