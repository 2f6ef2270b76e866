/*
 * Holds the server's list of data files, each with a size, a SHA-256 hash and an optional download
 * URL. Parse reads "version" and the "files" array through ConfigReader, rejects repeated names
 * and names carrying any path part, and keeps entries in file order. The constructor indexes those
 * entries by exact name for TryGet. ToJson writes the same order back out, and each entry's
 * ResolveUrl picks either its own URL or one built from a base URL, a route and its name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Config
{
    public sealed class ConfigManifestEntry
    {
        public string Name { get; private set; }
        public int Size { get; private set; }
        public string Hash { get; private set; }

        /// <summary>Nơi tải file này. Nếu bỏ trống, dùng URL gốc + "/" + route + "/" + tên file.</summary>
        public string Url { get; private set; }

        public ConfigManifestEntry(string name, int size, string hash, string url = null)
        {
            Name = name;
            Size = size;
            Hash = hash;
            // A null url is stored as "", so ResolveUrl and ToJson only need an emptiness check to
            // tell "no own URL" apart.
            Url = url ?? "";
        }

        public string ResolveUrl(string fallbackBaseUrl)
        {
            // Uses "config" as the route for callers that pass none.
            return ResolveUrl(fallbackBaseUrl, "config");
        }

        public string ResolveUrl(string fallbackBaseUrl, string route)
        {
            if (!string.IsNullOrEmpty(Url)) return Url;
            // Trailing slashes are trimmed so the join adds exactly one. For example, base "cdn/",
            // route "config" and name "items.json" give "cdn/config/items.json". A null base gives
            // "/config/items.json".
            string baseUrl = (fallbackBaseUrl ?? "").TrimEnd('/');
            return baseUrl + "/" + route + "/" + Name;
        }

        public override string ToString() { return Name; }
    }

    /// <summary>Danh sách file data + hash SHA256, nguồn sự thật phía server.</summary>
    public sealed class ConfigManifest
    {
        public const string FileName = "manifest.json";

        private readonly List<ConfigManifestEntry> _entries;                    // giữ nguyên thứ tự trong file
        private readonly Dictionary<string, ConfigManifestEntry> _byName;

        public ConfigManifest(string version, List<ConfigManifestEntry> entries)
        {
            Version = version;
            _entries = entries ?? new List<ConfigManifestEntry>();
            _byName = new Dictionary<string, ConfigManifestEntry>(StringComparer.Ordinal);
            // If a name repeats in a list handed straight to this constructor, the list keeps both
            // entries and the index keeps the last. Parse never builds such a list.
            foreach (ConfigManifestEntry e in _entries) _byName[e.Name] = e;
        }

        public string Version { get; private set; }
        public IReadOnlyList<ConfigManifestEntry> Entries { get { return _entries; } }

        public bool TryGet(string name, out ConfigManifestEntry entry)
        {
            // Dictionary lookups throw on a null key, so null is answered as "not found" here.
            if (name == null) { entry = null; return false; }
            return _byName.TryGetValue(name, out entry);
        }

        public static ConfigManifest Parse(string json)
        {
            JsonValue root = ConfigReader.ParseObject(FileName, json);
            string version = ConfigReader.ReadString(FileName, root, "version", "manifest", "manifest");

            List<ConfigManifestEntry> entries = new List<ConfigManifestEntry>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonValue el in ConfigReader.RequireArray(FileName, root, "files").Items())
            {
                ConfigReader.RequireObjectElement(FileName, el, "files");
                string name = ConfigReader.ReadString(FileName, el, "name", "files", "files");
                // The repeat check runs before the bare-name check below. A name that is both
                // repeated and invalid is reported as repeated. The error carries the element's
                // line.
                if (!seen.Add(name)) throw new ConfigException(FileName, "file \"" + name + "\" khai hai lần", el.Line);
                // Không "path" — tên phải là tên trần.
                if (name.Length == 0 || name.IndexOf("..", StringComparison.Ordinal) >= 0 ||
                    name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0)
                    throw new ConfigException(FileName, "tên file \"" + name + "\" không hợp lệ — chỉ được là tên trần, không có đường dẫn", el.Line);
                // "url" is optional. When it is absent, null is passed and the entry stores "".
                JsonValue urlValue = el.Member("url");
                // The size is read with bounds 0 to int.MaxValue before the cast to int. The hash
                // is read as a plain string.
                entries.Add(new ConfigManifestEntry(
                    name,
                    (int)ConfigReader.ReadInt(FileName, el, "size", "files", name, 0, int.MaxValue),
                    ConfigReader.ReadString(FileName, el, "hash", "files", name),
                    urlValue == null ? null : urlValue.AsString()));
            }
            return new ConfigManifest(version, entries);
        }

        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            // The JSON is assembled by hand, two-space indented, with one line per file.
            sb.Append("{\n  \"version\": \"").Append(Version).Append("\",\n  \"files\": [\n");
            for (int i = 0; i < _entries.Count; i++)
            {
                ConfigManifestEntry e = _entries[i];
                sb.Append("    { \"name\": \"").Append(e.Name).Append("\", \"size\": ").Append(e.Size)
                  .Append(", \"hash\": \"").Append(e.Hash).Append('"');
                // An entry without its own URL writes no "url" key, so Parse reads it back as
                // absent.
                if (!string.IsNullOrEmpty(e.Url)) sb.Append(", \"url\": \"").Append(e.Url).Append('"');
                sb.Append(" }");
                // Adds a comma after every entry except the last, which keeps the array valid
                // JSON.
                if (i < _entries.Count - 1) sb.Append(',');
                sb.Append('\n');
            }
            sb.Append("  ]\n}\n");
            return sb.ToString();
        }
    }
}
