/*
 * Loads the shard list from servers.json into a ServerCatalog that keeps file order for display
 * and an index by server id. Parse requires a "servers" array of objects and reads each one's key,
 * name, region, host, port, player cap, version and status. It accepts only four status words and
 * refuses two shards sharing one host:port. LoadFromDirectory only locates and reads the file,
 * then hands the text to Parse, which builds the ServerDefinition objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Data
{
    /// <summary>Một dòng trong servers.json.</summary>
    public sealed class ServerDefinition
    {
        public string ServerId { get; private set; }
        public string DisplayName { get; private set; }
        public string Region { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }
        public int MaxPlayers { get; private set; }

        /// <summary>Trạng thái khi vừa đọc file.</summary>
        public ServerStatus InitialStatus { get; private set; }
        /// <summary>
        /// The version string as written in the file for this shard.
        /// </summary>
        public string Version { get; private set; }

        /// <summary>Endpoint hiển thị ("quic://host:port").</summary>
        public string Endpoint { get { return "quic://" + Host + ":" + Port; } }

        /// <summary>
        /// Internal constructor, so outside this assembly definitions only come from Parse.
        /// </summary>
        internal ServerDefinition(string serverId, string displayName, string region,
            string host, int port, int maxPlayers, ServerStatus initialStatus, string version)
        {
            ServerId = serverId;
            DisplayName = displayName;
            Region = region;
            Host = host;
            Port = port;
            MaxPlayers = maxPlayers;
            InitialStatus = initialStatus;
            Version = version;
        }

        public override string ToString() { return ServerId; }
    }

    /// <summary>Danh sách shard (config/servers.json). Thứ tự trong file là thứ tự hiển thị.</summary>
    public sealed class ServerCatalog
    {
        public const string FileName = "config/servers.json";

        private readonly List<ServerDefinition> _ordered;
        private readonly Dictionary<string, ServerDefinition> _byId;

        private ServerCatalog(List<ServerDefinition> ordered)
        {
            _ordered = ordered;
            _byId = new Dictionary<string, ServerDefinition>(ordered.Count, StringComparer.Ordinal);
            // The index holds the same objects as the ordered list, so both views stay consistent.
            foreach (ServerDefinition d in ordered) _byId[d.ServerId] = d;
        }

        public int Count { get { return _ordered.Count; } }

        public IReadOnlyList<ServerDefinition> All() { return _ordered; }

        public bool TryGet(string serverId, out ServerDefinition definition)
        {
            // Guards the null key, which the dictionary would reject with an exception.
            if (serverId == null) { definition = null; return false; }
            return _byId.TryGetValue(serverId, out definition);
        }

        public static ServerCatalog LoadFromDirectory(string configDirectory)
        {
            // The file is looked up as servers.json inside the given directory. Errors are still
            // labelled with the constant FileName, because origin is passed as null.
            string path = Path.Combine(configDirectory, "servers.json");
            if (!File.Exists(path)) throw new ConfigException(FileName, "không tìm thấy file: " + path);
            return Parse(File.ReadAllText(path), null);
        }

        public static ServerCatalog Parse(string json, string origin = null)
        {
            // origin only changes the file name shown in errors. This lets text from another
            // source report its own label.
            string fn = origin ?? FileName;
            JsonValue root = ConfigReader.ParseObject(fn, json);

            JsonValue servers = ConfigReader.RequireArray(fn, root, "servers");
            List<ServerDefinition> ordered = new List<ServerDefinition>(servers.Count);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Maps "host:port" to the key of the first shard that claimed it, so a clash can name
            // both shards.
            Dictionary<string, string> endpoints = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (JsonValue el in servers.Items())
            {
                ConfigReader.RequireObjectElement(fn, el, "servers");
                // The shared seen set goes to ReadKey for every element of the array.
                string key = ConfigReader.ReadKey(fn, el, "servers", seen);
                string displayName = ConfigReader.ReadString(fn, el, "name", "servers", key);
                string region = ConfigReader.ReadString(fn, el, "region", "servers", key);
                string host = ConfigReader.ReadString(fn, el, "host", "servers", key);
                // The port is bounded to 1..65535 and the player cap to at least 1 before the
                // casts to int.
                int port = (int)ConfigReader.ReadInt(fn, el, "port", "servers", key, 1, 65535);
                int maxPlayers = (int)ConfigReader.ReadInt(fn, el, "maxPlayers", "servers", key, 1, int.MaxValue);
                string version = ConfigReader.ReadString(fn, el, "version", "servers", key);
                string statusText = ConfigReader.ReadString(fn, el, "status", "servers", key);

                ServerStatus initial;
                // When the status is not recognised, the error points at the line of the "status"
                // member.
                if (!TryParseStatus(statusText, out initial))
                    throw new ConfigException(fn, "\"status\" của \"" + key + "\" là \"" + statusText + "\"; chỉ nhận offline/online/full/maintenance", ConfigReader.LineOf(el, "status"));

                // Hai shard cùng port trên một host là lỗi cấu hình.
                string endpoint = host + ":" + port;
                string other;
                // For example, shard "a" at h:7000 followed by shard "b" at h:7000 throws an error
                // naming "b" and "a". Hosts are compared ordinally, so "H" and "h" count as
                // different hosts.
                if (endpoints.TryGetValue(endpoint, out other))
                    throw new ConfigException(fn, "\"" + key + "\" dùng chung địa chỉ " + endpoint + " với \"" + other + "\"", ConfigReader.LineOf(el, "port"));
                endpoints[endpoint] = key;

                ordered.Add(new ServerDefinition(key, displayName, region, host, port, maxPlayers, initial, version));
            }

            return new ServerCatalog(ordered);
        }

        private static bool TryParseStatus(string text, out ServerStatus status)
        {
            // Matching is done on the lower-cased text, so "Online" and "ONLINE" are accepted. The
            // Offline value in the default branch only fills the out parameter, and the caller
            // throws on false.
            switch (text.ToLowerInvariant())
            {
                case "offline": status = ServerStatus.Offline; return true;
                case "online": status = ServerStatus.Online; return true;
                case "full": status = ServerStatus.Full; return true;
                case "maintenance": status = ServerStatus.Maintenance; return true;
                default: status = ServerStatus.Offline; return false;
            }
        }
    }
}
