/*
 * Loads the world map configuration: a ticket key and a list of realms, each with an image and
 * nodes that place game maps at pixel positions. Parse reads the JSON through ConfigReader, checks
 * every node's map key against a MapCatalog when one is given, and builds read-only realm and node
 * objects. Load also stores the result as the static Current catalog, which RealmOf and NodeAt
 * callers reach through Current.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Maps
{
    // Bản đồ thế giới hai tầng: mỗi realm một ảnh, trên đó là các nút
    // bản đồ với toạ độ pixel trong ảnh.

    public sealed class WorldMapNode
    {
        public string MapKey { get; private set; }
        public string DisplayName { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }

        /// <summary>
        /// X and Y are pixel positions within the realm image, taken from the node's "x" and "y".
        /// </summary>
        internal WorldMapNode(string mapKey, string displayName, int x, int y)
        {
            MapKey = mapKey;
            DisplayName = displayName;
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Nodes holds the list Parse built, exposed read-only; Width and Height come from the realm's
    /// "width" and "height".
    /// </summary>
    public sealed class WorldMapRealm
    {
        public string Key { get; private set; }
        public string DisplayName { get; private set; }
        public string Png { get; private set; }
        public string Anu { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public IReadOnlyList<WorldMapNode> Nodes { get; private set; }

        internal WorldMapRealm(string key, string displayName, string png, string anu, int width, int height,
            List<WorldMapNode> nodes)
        {
            Key = key;
            DisplayName = displayName;
            Png = png;
            Anu = anu;
            Width = width;
            Height = height;
            Nodes = nodes;
        }
    }

    public sealed class WorldMapCatalog
    {
        public const string FileName = "config/worldmap.json";

        /// <summary>
        /// Set only by Load; calling Parse alone leaves it untouched.
        /// </summary>
        private static WorldMapCatalog _current;

        public string TicketKey { get; private set; }
        private readonly List<WorldMapRealm> _realms;
        public IReadOnlyList<WorldMapRealm> Realms { get { return _realms; } }

        private WorldMapCatalog(string ticket, List<WorldMapRealm> realms)
        {
            TicketKey = ticket;
            _realms = realms;
        }

        public static WorldMapCatalog Current
        {
            get
            {
                // Reading Current before any Load throws instead of returning null; IsLoaded lets
                // callers check first.
                if (_current == null) throw new ConfigException(FileName, "WorldMapCatalog chưa được nạp.");
                return _current;
            }
        }
        public static bool IsLoaded { get { return _current != null; } }

        // Chỉ số realm chứa map, -1 nếu không có.
        public int RealmOf(string mapKey)
        {
            // Linear scan over every realm's nodes; if a map appears in several realms, the first
            // realm wins.
            for (int r = 0; r < _realms.Count; r++)
                foreach (WorldMapNode node in _realms[r].Nodes)
                    if (string.Equals(node.MapKey, mapKey, StringComparison.Ordinal)) return r;
            return -1;
        }

        public WorldMapNode NodeAt(int realm, int index)
        {
            // A realm or node index out of range returns null rather than throwing.
            if (realm < 0 || realm >= _realms.Count) return null;
            IReadOnlyList<WorldMapNode> nodes = _realms[realm].Nodes;
            return index >= 0 && index < nodes.Count ? nodes[index] : null;
        }

        // maps = null thì không kiểm map key; truyền MapCatalog để bắt nút trỏ
        // tới map không tồn tại ngay lúc nạp.
        public static WorldMapCatalog LoadFromFile(string path, MapCatalog maps)
        {
            // A missing file is reported as a ConfigException that names the catalog file.
            if (!System.IO.File.Exists(path)) throw new ConfigException(FileName, "không tìm thấy file: " + path);
            return Load(System.IO.File.ReadAllText(path), maps);
        }

        public static WorldMapCatalog Load(string json, MapCatalog maps, string origin = null)
        {
            // The assignment runs only after Parse succeeds, so a failed load keeps the previous
            // catalog.
            return _current = Parse(json, maps, origin);
        }

        public static WorldMapCatalog Parse(string json, MapCatalog maps, string origin = null)
        {
            // When origin is given, it replaces the default file name in error messages.
            string file = origin ?? FileName;
            JsonValue root = ConfigReader.ParseObject(file, json);

            string ticket = ConfigReader.ReadString(file, root, "ticket", "worldmap", "ticket");
            List<WorldMapRealm> realms = new List<WorldMapRealm>();
            foreach (JsonValue r in ConfigReader.RequireArray(file, root, "realms").Items())
            {
                string realmKey = ConfigReader.ReadString(file, r, "key", "realms", "?");
                List<WorldMapNode> nodes = new List<WorldMapNode>();
                foreach (JsonValue n in ConfigReader.RequireArray(file, r, "nodes").Items())
                {
                    string mapKey = ConfigReader.ReadString(file, n, "map", "nodes", realmKey);
                    MapDefinition check;
                    // With a MapCatalog, an unknown map key fails the whole load at the node's
                    // line; with null, keys are taken as written.
                    if (maps != null && !maps.TryGet(mapKey, out check))
                        throw new ConfigException(file,
                            "bản đồ thế giới: nút trỏ tới map \"" + mapKey + "\" không có trong maps.json", n.Line);
                    // x and y are read with the limits 0 and 10000 and cast to int.
                    nodes.Add(new WorldMapNode(mapKey,
                        ConfigReader.ReadString(file, n, "name", "nodes", realmKey),
                        (int)ConfigReader.ReadInt(file, n, "x", "nodes", realmKey, 0, 10000),
                        (int)ConfigReader.ReadInt(file, n, "y", "nodes", realmKey, 0, 10000)));
                }
                // width and height are read with the limits 1 and 10000.
                realms.Add(new WorldMapRealm(realmKey,
                    ConfigReader.ReadString(file, r, "name", "realms", realmKey),
                    ConfigReader.ReadString(file, r, "png", "realms", realmKey),
                    ConfigReader.ReadString(file, r, "anu", "realms", realmKey),
                    (int)ConfigReader.ReadInt(file, r, "width", "realms", realmKey, 1, 10000),
                    (int)ConfigReader.ReadInt(file, r, "height", "realms", realmKey, 1, 10000),
                    nodes));
            }
            // The catalog is built only after every realm has parsed, so a config error leaves no
            // partial catalog.
            return new WorldMapCatalog(ticket, realms);
        }
    }
}
