using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melbedor.Client.View.Ugui.Framework
{
    /// <summary>
    /// Font TextMeshPro Unity — distance field, nét ở mọi cỡ, vẽ qua UGUI batch như
    /// Text bình thường. Hai trọng lượng: Noto Sans Regular
    /// (nội dung) và Noto Sans Bold (đầu dòng, nhấn) — asset + atlas dựng sẵn bởi
    /// UguiFontBuilder và đọc từ Resources/Fonts.
    /// </summary>
    public static class UiText
    {
        static TMP_FontAsset _regular;
        static TMP_FontAsset _bold;

        /// <summary>
        /// Bộ tranh emote cho chat, đọc một lần từ Resources/Fonts/ChatEmotes.
        /// </summary>
        public static TMP_SpriteAsset Emotes
        {
            get
            {
                // Unity's overloaded == treats a never-loaded or destroyed asset as null, so the
                // load runs again on the next access.
                if (_emotes == null)
                {
                    _emotes = Resources.Load<TMP_SpriteAsset>("Fonts/ChatEmotes");
                }
                return _emotes;
            }
        }
        static TMP_SpriteAsset _emotes;

        public static TMP_FontAsset Regular
        {
            // A failed load leaves the field null, so every access repeats the load and the error
            // log until the asset exists.
            get { return _regular != null ? _regular : _regular = Load("NotoSans-Regular SDF"); }
        }

        public static TMP_FontAsset Bold
        {
            get { return _bold != null ? _bold : _bold = Load("NotoSans-Bold SDF"); }
        }

        static TMP_FontAsset Load(string name)
        {
            var asset = Resources.Load<TMP_FontAsset>("Fonts/" + name);
            if (asset == null)
            {
                Debug.LogError("[Melbedor] thiếu font asset Fonts/" + name + " — chạy UguiFontBuilder");
                return null;
            }

            // Fallbacks are attached only after a successful load, so once per cached font.
            AttachSystemFallbacks(asset);
            return asset;
        }

        /// <summary>
        /// Đuôi chuỗi fallback: sau phông Noto của game là phông của
        /// <i>chính hệ điều hành</i>. Danh sách asset dự phòng chỉ dựng một lần rồi
        /// dùng chung cho mọi font; family nào không có trên máy thì bỏ qua.
        /// </summary>
        static void AttachSystemFallbacks(TMP_FontAsset font)
        {
            // Built on the first font load and shared after that. A family missing on this machine
            // adds nothing, so the list can be empty.
            if (_systemFallbacks == null)
            {
                _systemFallbacks = new List<TMP_FontAsset>();
                foreach (var family in SystemFallbacks)
                {
                    TMP_FontAsset fallback = null;
                    // Creates a dynamic asset from an installed OS font, sampled at 90 points. It
                    // may return null or throw when the family is missing.
                    try { fallback = TMP_FontAsset.CreateFontAsset(family, "Regular", 90); }
                    catch (Exception) { /* mỗi family một asset — một lỗi không huỷ cả danh sách */ }
                    if (fallback != null)
                    {
                        _systemFallbacks.Add(fallback);
                    }
                }

                Debug.Log("[Melbedor] phông dự phòng của hệ điều hành: " + _systemFallbacks.Count
                          + " (" + string.Join(", ", _systemFallbacks.ConvertAll(f => f.faceInfo.familyName).ToArray()) + ")");
            }

            // Each font gets its own copy of the list, replacing any earlier table. The fallback
            // assets inside it are shared.
            font.fallbackFontAssetTable = new List<TMP_FontAsset>(_systemFallbacks);
        }

        static readonly string[] SystemFallbacks =
        {
            // ký hiệu và emoji
            "Segoe UI Symbol", "Segoe UI Emoji",
            // chữ Hán
            "Microsoft YaHei",
            // Nhật, Hàn, CJK và ký hiệu
            "Yu Gothic", "Malgun Gothic", "Noto Sans CJK JP", "Noto Sans CJK SC",
            "Noto Sans Symbols", "Noto Sans Symbols 2",
            // phông của macOS/iOS
            "PingFang SC", "Apple Symbols", "Hiragino Sans"
        };
        static List<TMP_FontAsset> _systemFallbacks;

        public static TextMeshProUGUI Make(Transform parent, string name, float size, Color color,
                                           TextAlignmentOptions align = TextAlignmentOptions.Center, bool bold = true)
        {
            var text = UiPlace.Child(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = bold ? Bold : Regular;
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            // Keeps the label on one line and draws past the rect edge instead of wrapping or
            // cutting it.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            // Nhãn không chặn chạm/nhấp — nhường cho Toggle/Button cha.
            text.raycastTarget = false;
            return text;
        }

        public static void Set(TextMeshProUGUI text, string value)
        {
            // Skipping the assignment when the value is unchanged stops TextMeshPro from
            // regenerating the label.
            if (!string.Equals(text.text, value))
            {
                text.text = value;
            }
        }

        /// <summary>
        /// Dựng trước glyph chữ Việt, số và dấu câu thường dùng vào atlas của cả hai font.
        /// </summary>
        public static void WarmUp()
        {
            const string vietnamese =
                "aàảãáạăằẳẵắặâầẩẫấậbcdđeèẻẽéẹêềểễếệghiìỉĩíịklmnoòỏõóọôồổỗốộơờởỡớợpqrstuùủũúụưừửữứựvxyỳỷỹýỵ"
                + "AÀẢÃÁẠĂẰẲẴẮẶÂẦẨẪẤẬBCDĐEÈẺẼÉẸÊỀỂỄẾỆGHIÌỈĨÍỊKLMNOÒỎÕÓỌÔỒỔỖỐỘƠỜỞỠỚỢPQRSTUÙỦŨÚỤƯỪỬỮỨỰVXYỲỶỸÝỴ"
                + "fjwzFJWZ0123456789 .,:;!?%/()[]+-×—–…'\"";
            // Either font may be null after a failed load. Adding the glyphs now means they are
            // already in the atlas the first time they show.
            if (Regular != null) Regular.TryAddCharacters(vietnamese, false);
            if (Bold != null) Bold.TryAddCharacters(vietnamese, false);
        }
    }
}
