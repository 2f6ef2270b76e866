using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Melbedor.Shared.Config;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.Config
{
    /// <summary>
    /// On-device cache of server-pushed config tables.  The server is the
    /// source of truth: each launch asks it for <c>/config/manifest</c>,
    /// downloads whichever files the device doesn't already hold at the
    /// right hash, and loads from this cache thereafter.  When the server
    /// is down but a previous sync left a cache, that cache keeps the game
    /// loading.
    /// </summary>
    public static class ConfigCache
    {
        public static string CacheDirectory
            => Path.Combine(Application.persistentDataPath, "MelbedorConfig");

        private static string ManifestPath
            => Path.Combine(CacheDirectory, "manifest.json");

        /// <summary>
        /// The cached manifest, or null when it is missing or can't be read
        /// (which means: treat the device as holding no usable cache).
        /// </summary>
        public static ConfigManifest CachedManifest()
        {
            try
            {
                if (!File.Exists(ManifestPath)) return null;
                ConfigManifest manifest = ConfigManifest.Parse(File.ReadAllText(ManifestPath));
                return manifest;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Bumped whenever a downloaded file replaces a cached
        /// one.</summary>
        public static int Revision { get; private set; }

        /// <summary>
        /// Ensures the cache matches the server's manifest.  Hash-matching
        /// files cost nothing beyond the manifest request; mismatched ones
        /// are downloaded, verified, and written atomically before the
        /// manifest itself is updated.  Never throws for connectivity
        /// problems — the caller decides what a missing or stale cache means.
        /// </summary>
        public static IEnumerator Sync(string baseUrl, float timeoutSeconds,
            Action<ConfigSource> onDone, Action<string> onWarning)
        {
            // Read before the request, so a failed request can still report Cache.
            ConfigManifest cached = CachedManifest();
            string manifestUrl = baseUrl.TrimEnd('/') + "/config/manifest";
            ConfigManifest remote = null;
            using (UnityWebRequest request = UnityWebRequest.Get(manifestUrl))
            {
                request.timeout = Mathf.Max(1, Mathf.CeilToInt(timeoutSeconds));
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                {
                    try { remote = ConfigManifest.Parse(request.downloadHandler.text); }
                    catch (Exception e) { onWarning(Loc.T("Manifest từ server không đọc được: ") + e.Message); }
                }
                else onWarning(Loc.T("Không hỏi được manifest (") + request.error + ")");
            }

            if (remote == null)
            {
                // Without a readable server manifest, the result is Cache if an earlier sync left
                // a manifest, otherwise None.
                onDone(cached != null ? ConfigSource.Cache : ConfigSource.None);
                yield break;
            }

            // Same version and every file present: no file is hashed on this path, only checked
            // for existence.
            if (cached != null && string.Equals(cached.Version, remote.Version, StringComparison.Ordinal)
                && AllCachedFilesPresent(remote))
            {
                onDone(ConfigSource.Cache);
                yield break;
            }

            Directory.CreateDirectory(CacheDirectory);
            var downloaded = new List<string>();
            bool complete = true;
            foreach (ConfigManifestEntry entry in remote.Entries)
            {
                // Every listed file is re-read and re-hashed, so an unchanged file costs a disk
                // read but no download.
                if (IsUpToDate(entry)) continue;

                string url = entry.ResolveUrl(baseUrl);
                bool ok = false;
                using (UnityWebRequest request = UnityWebRequest.Get(url))
                {
                    request.timeout = Mathf.Max(1, Mathf.CeilToInt(timeoutSeconds));
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                        onWarning(Loc.T("Không tải được ") + entry.Name + ": " + request.error);
                    else
                    {
                        string text = request.downloadHandler.text;
                        // The hash is taken over the downloaded text after CRLF normalization. A
                        // mismatch skips the file and marks the sync incomplete.
                        if (!string.Equals(HashOf(text), entry.Hash, StringComparison.OrdinalIgnoreCase))
                            onWarning(Loc.T("Băm của ") + entry.Name + Loc.T(" không khớp manifest — bỏ qua file này"));
                        else
                        {
                            ok = WriteAtomically(entry.Name, text, onWarning);
                        }
                    }
                }
                // Counts every file written in this sync, whether new or replacing one.
                if (ok) { downloaded.Add(entry.Name); Revision++; }
                else complete = false;
            }

            if (complete)
            {
                // Manifest last: a crash mid-download leaves the next
                // launch without a matching version, so it re-checks the
                // whole set instead of trusting a half-synced cache.
                WriteAtomically("manifest.json", remote.ToJson(), onWarning);
                if (downloaded.Count > 0)
                    Debug.Log("[Melbedor] Đã cập nhật " + downloaded.Count + " bảng dữ liệu: " + string.Join(", ", downloaded));
                onDone(ConfigSource.Cache);
            }
            else
            {
                onWarning(Loc.T("Đồng bộ dữ liệu chưa xong — dùng bản đang có."));
                // Files already written stay in place, but the manifest keeps its old version, so
                // the next launch runs the full check again.
                onDone(cached != null ? ConfigSource.Cache : ConfigSource.None);
            }
        }

        /// <summary>
        /// Path of a cached file by its manifest name, or null when it
        /// isn't cached yet.
        /// </summary>
        public static string CachedFilePath(string name)
        {
            string path = Path.Combine(CacheDirectory, name);
            return File.Exists(path) ? path : null;
        }

        private static bool AllCachedFilesPresent(ConfigManifest manifest)
        {
            foreach (ConfigManifestEntry entry in manifest.Entries)
                if (!File.Exists(Path.Combine(CacheDirectory, entry.Name))) return false;
            return true;
        }

        private static bool IsUpToDate(ConfigManifestEntry entry)
        {
            try
            {
                string path = Path.Combine(CacheDirectory, entry.Name);
                if (!File.Exists(path)) return false;
                return string.Equals(HashOf(File.ReadAllText(path)), entry.Hash, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        private static bool WriteAtomically(string name, string content, Action<string> onWarning)
        {
            string path = Path.Combine(CacheDirectory, name);
            // The temp file sits beside the target in the cache folder.
            string temp = path + ".tmp";
            try
            {
                // Written as UTF-8 without a BOM.
                File.WriteAllText(temp, content, new UTF8Encoding(false));
                // File.Move here cannot overwrite, so the old file is deleted first. A stop
                // between the two steps leaves only the .tmp, and the name then reads as not
                // cached.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                return true;
            }
            catch (Exception e)
            {
                onWarning(Loc.T("Không ghi được ") + name + Loc.T(" vào cache: ") + e.Message);
                // Best-effort cleanup. Returning false marks the whole sync incomplete.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>
        /// SHA-256 (lowercase hex) over the UTF-8 bytes of the text with CRLF
        /// normalized to LF, so a file hashes the same whichever line endings
        /// it was saved with.
        /// </summary>
        public static string HashOf(string text)
        {
            // "a\r\nb" and "a\nb" hash the same. A lone '\r' is left as it is.
            string normalized = text.Replace("\r\n", "\n");
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                var sb = new StringBuilder(hash.Length * 2);
                // Two hex digits per byte, so the 32-byte digest gives a 64-character string.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
