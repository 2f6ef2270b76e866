using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Melbedor.Shared.Config;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.Config
{
    /// <summary>
    /// Keeps the game's graphics asset packs downloaded from the server and
    /// installed in persistentDataPath/MelbedorAssets/&lt;pack&gt;/.  The server's
    /// asset manifest is polled, and a pack is re-downloaded, hash-checked
    /// and swapped in when its hash changed.
    /// </summary>
    public static class AssetCache
    {
        /// <summary>Per-pack stamp: a file at the pack root holding the hash of
        /// the installed pack.  It is written before the pack is moved into
        /// place (and copied last on the fallback path), so a present stamp
        /// means the installed content is complete at that hash.</summary>
        private const string StampFile = ".pack";

        public static string CacheDirectory
            => Path.Combine(Application.persistentDataPath, "MelbedorAssets");

        /// <summary>The platform the asset query asks packs for.</summary>
        public static string Platform
            => Application.isMobilePlatform ? "mobile" : "pc";

        /// <summary>
        /// Directory parts and the extension of the entry name are dropped, so names that differ
        /// only in those share one folder.
        /// </summary>
        private static string PackDirectory(ConfigManifestEntry entry)
            => Path.Combine(CacheDirectory, Path.GetFileNameWithoutExtension(entry.Name));

        /// <summary>
        /// Any read error counts as stale, which only costs a re-download.
        /// </summary>
        private static bool IsUpToDate(ConfigManifestEntry entry)
        {
            try
            {
                string stamp = Path.Combine(PackDirectory(entry), StampFile);
                // Trim tolerates a trailing newline in the stamp. Hash case is ignored.
                return File.Exists(stamp)
                    && string.Equals(File.ReadAllText(stamp).Trim(), entry.Hash,
                        StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Ensures the cached packs match the server's asset manifest.  Packs
        /// whose stamp already matches are skipped; the others are downloaded,
        /// verified and installed off the main thread.  Problems are reported
        /// through onWarning and the packs already installed stay in use.
        /// </summary>
        public static IEnumerator Sync(string baseUrl, float timeoutSeconds,
            Action<string, int, int> onProgress, Action<string> onWarning)
        {
            ConfigManifest manifest = null;
            string query = AssetPlatform.Query(Platform);
            string manifestUrl = baseUrl.TrimEnd('/') + "/assets/manifest" + query;
            using (UnityWebRequest request = UnityWebRequest.Get(manifestUrl))
            {
                // The timeout is whole seconds, at least 1. For example, 0.3 s becomes 1 s.
                request.timeout = Mathf.Max(1, Mathf.CeilToInt(timeoutSeconds));
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    onWarning(Loc.T("Không hỏi được danh sách ảnh (") + request.error
                        + Loc.T(") — dùng bản đang có."));
                    // Leaving here keeps every installed pack as it is.
                    yield break;
                }
                try { manifest = ConfigManifest.Parse(request.downloadHandler.text); }
                catch (Exception e)
                {
                    onWarning(Loc.T("Danh sách ảnh từ server không đọc được: ") + e.Message);
                    yield break;
                }
            }

            var pending = new List<ConfigManifestEntry>();
            foreach (ConfigManifestEntry entry in manifest.Entries)
            {
                // All stamps are checked before any download, so the progress total counts only
                // stale packs.
                if (!IsUpToDate(entry)) pending.Add(entry);
            }

            for (int i = 0; i < pending.Count; i++)
            {
                ConfigManifestEntry entry = pending[i];
                onProgress(entry.Name, i + 1, pending.Count);
                string url = entry.ResolveUrl(baseUrl, "assets");
                // The platform query is added only to URLs built from the base. An explicit entry
                // Url is used as given.
                if (string.IsNullOrEmpty(entry.Url)) url += query;
                using (UnityWebRequest request = UnityWebRequest.Get(url))
                {
                    // The timeout grows by one second per 256 KiB, using integer division. For
                    // example, a 50 MiB pack allows 52428800 / 262144 = 200 s even when
                    // timeoutSeconds is 10.
                    request.timeout = Mathf.Max(Mathf.CeilToInt(timeoutSeconds), entry.Size / (256 * 1024));
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        onWarning(Loc.T("Không tải được ") + entry.Name + ": " + request.error);
                        continue;
                    }
                    byte[] bytes = request.downloadHandler.data;
                    string target = PackDirectory(entry);
                    // Written by the task and read only after it has completed.
                    string warning = null;
                    // Hashing and extraction run on a pool thread, and the coroutine polls it once
                    // per frame.
                    Task install = Task.Run(() =>
                    {
                        if (!string.Equals(AssetPack.Hash(bytes), entry.Hash, StringComparison.OrdinalIgnoreCase))
                        {
                            warning = Loc.T("Băm của ") + entry.Name + Loc.T(" không khớp — bỏ qua gói này");
                            return;
                        }
                        // A hash mismatch returns before Install, so the previous install is left
                        // untouched.
                        Install(target, entry, bytes, w => warning = w);
                    });
                    while (!install.IsCompleted) yield return null;
                    // Catches exceptions thrown outside Install's own handler, such as from
                    // hashing.
                    if (install.IsFaulted)
                        warning = Loc.T("Không cài được ") + entry.Name + ": "
                            + install.Exception.GetBaseException().Message;
                    if (warning != null) onWarning(warning);
                }
            }
        }

        /// <summary>Runs a file operation, retrying a few times with a growing
        /// pause while the file system reports it busy or locked.</summary>
        private static void Retry(Action action)
        {
            // Up to five attempts, with pauses of 50, 100, 150 and 200 ms between them. The fifth
            // failure, or any other exception type, propagates to the caller.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && attempt < 5)
                {
                    Thread.Sleep(50 * attempt);
                }
            }
        }

        /// <summary>Copies an extracted pack into place when a directory move
        /// isn't possible; the stamp goes last so an interrupted copy never
        /// looks complete.</summary>
        private static void CopyOver(string from, string to)
        {
            // The stamp is skipped in the loop and copied last.
            Directory.CreateDirectory(to);
            string stamp = Path.Combine(from, StampFile);
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                if (file == stamp) continue;
                string dest = Path.Combine(to, file.Substring(from.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                string source = file;
                Retry(() => File.Copy(source, dest, true));
            }
            Retry(() => File.Copy(stamp, Path.Combine(to, StampFile), true));
            // Removing the temp folder is best effort. A leftover is deleted at the start of the
            // next Install for that pack.
            try { Retry(() => Directory.Delete(from, true)); }
            catch (Exception) { }
        }

        /// <summary>Extracts a pack next to its target, stamps it and swaps it
        /// in for the previous install.</summary>
        private static void Install(string target, ConfigManifestEntry entry, byte[] bytes, Action<string> onWarning)
        {
            // The temp folder sits beside the target, so the move stays on the same volume.
            string temp = target + ".tmp";
            try
            {
                Retry(() => { if (Directory.Exists(temp)) Directory.Delete(temp, true); });
                AssetPack.ExtractTo(bytes, temp);
                // The stamp is written inside the temp folder before the swap, so a stamp at the
                // target always arrives together with fully extracted content.
                File.WriteAllText(Path.Combine(temp, StampFile), entry.Hash);
                // Directory.Move fails when the destination exists, so the old install goes first.
                // A stop between this line and the move leaves no stamp, and IsUpToDate then
                // reports the pack as stale.
                Retry(() => { if (Directory.Exists(target)) Directory.Delete(target, true); });
                try { Retry(() => Directory.Move(temp, target)); }
                catch (IOException) { CopyOver(temp, target); }
                catch (UnauthorizedAccessException) { CopyOver(temp, target); }
            }
            catch (Exception e)
            {
                onWarning(Loc.T("Không cài được ") + entry.Name + ": " + e.Message);
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
                catch (Exception) { }
            }
        }
    }
}
