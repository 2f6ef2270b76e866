// Stand-in for the game's servers: the config/ files as the client's ConfigCache fetches them.
using System.Security.Cryptography;
using System.Text;
using Melbedor.Shared.Config;

namespace Melbedor.Stubs.GameServer
{
    public static class ConfigFiles
    {
        /// <summary>
        /// Every *.json of the folder, read afresh on each call. A file is served with CRLF made
        /// LF and hashed over those UTF-8 bytes, as ConfigCache.HashOf checks it; the version
        /// changes whenever any file does.
        /// </summary>
        public static (ConfigManifest manifest, Dictionary<string, byte[]> files) Read(string directory)
        {
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            var entries = new List<ConfigManifestEntry>();
            var all = new StringBuilder();
            foreach (var path in Directory.GetFiles(directory, "*.json").Order(StringComparer.Ordinal))
            {
                var name = Path.GetFileName(path);
                var bytes = Encoding.UTF8.GetBytes(File.ReadAllText(path).Replace("\r\n", "\n"));
                var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
                files[name] = bytes;
                entries.Add(new ConfigManifestEntry(name, bytes.Length, hash));
                all.Append(name).Append(' ').Append(hash).Append('\n');
            }
            var version = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(all.ToString())))[..16];
            return (new ConfigManifest(version, entries), files);
        }
    }
}
