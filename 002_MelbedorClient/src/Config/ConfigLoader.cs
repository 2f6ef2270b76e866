using System;
using System.Collections;
using System.IO;
using UnityEngine;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Skills;

namespace Melbedor.Client.Config
{
    /// <summary>
    /// None means no usable cache, so every load reports a missing file.
    /// </summary>
    public enum ConfigSource { None, Cache }

    /// <summary>
    /// Enumerator-based loader for config tables held in the on-device
    /// cache.  A missing file or a parse failure is reported through
    /// onError; onLoaded runs only after a successful parse.
    /// </summary>
    public static class ConfigLoader
    {
        /// <summary>
        /// Where loaders may read config files from.  Set from the config
        /// sync outcome; only Cache lets a file be read.
        /// </summary>
        public static ConfigSource Source { get; set; } = ConfigSource.None;

        public static IEnumerator LoadIdCatalog(Action onLoaded, Action<string> onError)
        {
            yield return LoadJson(
                fileName: "roles.json",
                parse: text => IdCatalog.Load(text),
                onLoaded: onLoaded,
                onError: onError);
        }

        public static IEnumerator LoadItemCatalog(Action onLoaded, Action<string> onError)
        {
            yield return LoadJson(
                fileName: "items.json",
                parse: text => ItemCatalog.Load(text, "items.json"),
                onLoaded: onLoaded,
                onError: onError);
        }

        /// <summary>
        /// Parses a cached config file (File.ReadAllText -> Loc.Json ->
        /// parse); a missing file is an error, never an embedded-asset
        /// fallback.
        /// </summary>
        public static IEnumerator LoadFile(string fileName, Action<string> parse,
            Action onLoaded, Action<string> onError)
        {
            yield return LoadJson(fileName, parse, onLoaded, onError);
        }

        private static IEnumerator LoadJson(string fileName, Action<string> parse, Action onLoaded, Action<string> onError)
        {
            // Only the Cache source reads files. With None, every table fails with the
            // missing-file message.
            string cachedPath = Source == ConfigSource.Cache ? ConfigCache.CachedFilePath(fileName) : null;
            if (cachedPath == null)
            {
                onError(Loc.T("chưa có ") + fileName + Loc.T(" trên máy — cần tải được dữ liệu từ máy chủ một lần"));
                yield break;
            }

            // Loc.Json runs on the raw text before parsing. Any exception from reading or parsing
            // goes to onError and skips onLoaded.
            try { parse(Loc.Json(File.ReadAllText(cachedPath))); }
            catch (Exception e) { onError(e.Message); yield break; }

            onLoaded();
            yield break;
        }
    }

    /// <summary>
    /// Static-entry-point registry for the skill and effect catalogs: the
    /// caller invokes one Load* method, the catalog is available via the
    /// matching property for the rest of the session.
    ///
    /// Monster and scripture skills and scripture effects are applied on top
    /// of the base file, so the base sources are kept and the catalog is
    /// re-parsed whenever an overlay arrives.  Overlays arriving before the
    /// base file are ignored.
    /// </summary>
    public static class SkillCatalogs
    {
        /// <summary>
        /// Raw sources are kept so every overlay can be re-parsed on top of the base file.
        /// </summary>
        private static string _skillsJson, _monsterJson, _scriptureSkillsJson, _effectsJson;
        private static IdCatalog _ids;

        public static SkillCatalog Skills { get; private set; }
        public static EffectCatalog Effects { get; private set; }

        public static bool IsLoaded => Skills != null;

        /// <summary>
        /// Parses the base skills file and keeps it with the id catalog so
        /// later overlays can be reapplied; earlier overlays are dropped.
        /// </summary>
        public static void LoadSkills(string json, IdCatalog ids)
        {
            // A new base file drops both skill overlays. Effects are left as they are.
            _skillsJson = json;
            _monsterJson = null;
            _scriptureSkillsJson = null;
            _ids = ids;
            Skills = SkillCatalog.Parse(json, ids, null, null);
        }

        public static void LoadMonsterSkills(string json)
        {
            // An overlay that arrives before the base is dropped, not queued. It must be loaded
            // again after LoadSkills.
            if (_skillsJson == null || _ids == null) return;
            _monsterJson = json;
            // Both overlays are passed on each re-parse, so monster and scripture skills may
            // arrive in either order.
            Skills = SkillCatalog.Parse(_skillsJson, _ids, _monsterJson, _scriptureSkillsJson);
        }

        public static void LoadScriptureSkills(string json)
        {
            if (_skillsJson == null || _ids == null) return;
            _scriptureSkillsJson = json;
            Skills = SkillCatalog.Parse(_skillsJson, _ids, _monsterJson, _scriptureSkillsJson);
        }

        public static void LoadEffects(string json)
        {
            _effectsJson = json;
            // The scripture effects overlay is not kept, so a later LoadEffects drops it.
            Effects = EffectCatalog.Parse(json, null);
        }

        public static void LoadScriptureEffects(string json)
        {
            if (_effectsJson == null) return;
            // Each call replaces the previous scripture overlay rather than adding to it.
            Effects = EffectCatalog.Parse(_effectsJson, json);
        }

        /// <summary>Releases the parsed catalogs; IsLoaded reports false
        /// afterwards.</summary>
        public static void Forget()
        {
            // Raw sources and ids are kept, so an overlay loaded after Forget re-parses and makes
            // IsLoaded true again.
            Skills = null;
            Effects = null;
        }
    }
}
