/*
 * Keeps the client's language choice in local player prefs and applies it. Init reads the saved
 * code at startup, while Next and Set switch it; all three go through Apply, which loads the
 * Chinese tables from Resources into Loc or falls back to Vietnamese. ApplyFonts then points the
 * UGUI skin font and the TMP fallback tables at CJK fonts, which are built once and cached in
 * static fields. Set raises Changed only after the language and fonts are in place.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.Core
{
    /// <summary>Tiếng đang dùng trong client. Nhớ ở máy, không gửi lên máy chủ.</summary>
    public static class ClientLanguage
    {
        const string PrefKey = "melbedor.language";

        /// <summary>Mã, theo thứ tự lần lượt đổi sẽ đi qua.</summary>
        public static readonly string[] Codes = { "vi", "zh" };
        static readonly string[] Names = { "Tiếng Việt", "中文" };

        /// <summary>Bắn sau khi đổi, để View dựng lại khi nó còn đang mở.</summary>
        public static event Action Changed;

        public static string Current => Loc.Language;
        /// <summary>Tên của tiếng đang dùng.</summary>
        public static string CurrentName => NameOf(Current);
        /// <summary>Tên của một mã. Mã lạ → để nguyên mã.</summary>
        public static string NameOf(string code)
        {
            int i = Array.IndexOf(Codes, code);
            // An unknown code such as "en" returns "en" itself.
            return i < 0 ? code : Names[i];
        }

        /// <summary>Đọc tiếng đã lưu, rồi nạp bảng dịch và phông lúc khởi động.</summary>
        public static void Init()
        {
            string code = "vi";
            // A saved code other than "zh" ends in Apply's else branch, so it runs as Vietnamese.
            try { code = PlayerPrefs.GetString(PrefKey, "vi"); }
            catch (Exception) { /* chưa đọc được — chạy tiếng Việt. */ }
            Apply(code);
        }

        public static void Next()
        {
            // If Current is not in Codes, i is -1 and the result is Codes[0]. From "vi" (i=0),
            // (0+1)%2=1 gives "zh", and "zh" wraps back to "vi".
            int i = Array.IndexOf(Codes, Current);
            Set(Codes[(i + 1) % Codes.Length]);
        }

        public static void Set(string code)
        {
            // Returning early skips the prefs write, the reload and the Changed event when the
            // code is unchanged.
            if (code == Current) return;
            PlayerPrefs.SetString(PrefKey, code);
            PlayerPrefs.Save();
            Apply(code);
            Changed?.Invoke();
        }

        static void Apply(string code)
        {
            if (code == "zh")
            {
                var table = new Dictionary<string, string>(StringComparer.Ordinal);
                // The non-short-circuit | loads both files even if the first fails. Both merge
                // into one dictionary, and ok is true if either loaded.
                bool ok = LoadTable("Lang/zh_data", table) | LoadTable("Lang/zh_ui", table);
                if (!ok)
                    Debug.LogError("[Melbedor] thiếu bảng dịch Resources/Lang/zh_*.json — giữ tiếng Việt");
                Loc.Use(ok ? "zh" : "vi", ok ? table : null);
            }
            else
            {
                Loc.Use("vi", null);
            }
            // This tests Loc.Language rather than code, so the fonts follow the language actually
            // applied after a fallback to Vietnamese.
            ApplyFonts(Loc.Language == "zh");
            Debug.Log("[Melbedor] ngôn ngữ: " + Loc.Language);
        }

        /// <summary>Nạp file dịch vào `into`.</summary>
        static bool LoadTable(string resource, Dictionary<string, string> into)
        {
            var ta = Resources.Load<TextAsset>(resource);
            if (ta == null) return false;
            // The finally block unloads the text asset whether parsing succeeds or throws.
            try
            {
                Loc.ParseTable(ta.text, into);
                return true;
            }
            catch (FormatException ex)
            {
                Debug.LogError($"[Melbedor] bảng dịch {resource} hỏng: {ex.Message}");
                return false;
            }
            finally { Resources.UnloadAsset(ta); }
        }

        // Nạp một lần, dùng lại cho mọi lần đổi tiếng.
        static Font _cjk, _cjkBold;
        static TMP_FontAsset _cjkAsset, _cjkBoldAsset;

        static void ApplyFonts(bool chinese)
        {
            if (chinese && _cjk == null)
            {
                _cjk = Resources.Load<Font>("Fonts/NotoSansSC-Regular");
                _cjkBold = Resources.Load<Font>("Fonts/NotoSansSC-Bold");
                if (_cjk == null) Debug.LogError("[Melbedor] thiếu Resources/Fonts/NotoSansSC-Regular — chữ Hán dùng phông hệ điều hành");
            }
            // The UGUI skin prefers the bold CJK font and takes the regular one if bold is
            // missing. Null restores the default font.
            UiSkin.SetFont(chinese ? (_cjkBold != null ? _cjkBold : _cjk) : null);
            if (chinese)
            {
                if (_cjkAsset == null && _cjk != null)
                    _cjkAsset = MakeAsset(_cjk);
                if (_cjkBoldAsset == null && _cjkBold != null)
                    _cjkBoldAsset = MakeAsset(_cjkBold);
            }
            Fallback(UiText.Regular, chinese ? _cjkAsset : null);
            // Bold text falls back to the regular CJK asset when the bold asset could not be
            // built.
            Fallback(UiText.Bold, chinese ? (_cjkBoldAsset != null ? _cjkBoldAsset : _cjkAsset) : null);
        }

        static TMP_FontAsset MakeAsset(Font font)
        {
            try {
                // TMP arguments: sampling size 60, padding 6, SDFAA rendering, a 1024×1024 dynamic
                // atlas, and multi-atlas support on.
                var asset = TMP_FontAsset.CreateFontAsset(font, 60, 6,
                    UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA,
                    1024, 1024, AtlasPopulationMode.Dynamic, true);
                if (asset != null) asset.name = font.name + " SDF";
                return asset;
            } catch (Exception e) { Debug.LogError($"[Melbedor] không dựng được phông TMP từ {font.name}: {e.Message}"); return null; }
        }

        static void Fallback(TMP_FontAsset font, TMP_FontAsset cjk)
        {
            if (font == null) return;
            var table = font.fallbackFontAssetTable ?? new List<TMP_FontAsset>();
            // Removing both cached CJK assets first keeps repeated switches from stacking
            // duplicates. Passing null for Vietnamese only removes them, while Chinese inserts at
            // index 0 so the CJK asset is tried first.
            if (_cjkAsset != null) table.Remove(_cjkAsset);
            if (_cjkBoldAsset != null) table.Remove(_cjkBoldAsset);
            if (cjk != null) table.Insert(0, cjk);
            font.fallbackFontAssetTable = table;
        }
    }
}
