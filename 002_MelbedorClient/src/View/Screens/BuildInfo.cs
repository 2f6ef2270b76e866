using System;
using UnityEngine;
using Melbedor.Client.Core;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.View.Screens
{
    /// <summary>
    /// Phiên bản, và nơi tải bản mới. Đọc Resources/Melbedor/BuildInfo.json — file do
    /// tools/build_and_serve.sh ghi mỗi lần đóng gói, nên chỉ gõ
    /// ./tools/build_and_serve.sh là bản mới nhảy lên. Không tìm thấy thì lấy
    /// Application.version; vẽ ra số đó để người chơi biết game thật sự mở.
    /// </summary>
    public static class BuildInfo
    {
        /// <summary>
        /// Field names are lowercase so they match the JSON keys that JsonUtility maps by name.
        /// </summary>
        [Serializable]
        private sealed class Data
        {
            public string version = "";
            public string url = "";
            public string authUrl = "";
        }

        private static Data _data;
        private static GUIStyle _style, _small;

        public static string Version { get { return Load().version; } }
        public static string Url { get { return Load().url; } }

        /// <summary>
        /// Máy chủ đăng nhập. Lấy từ đây, đừng gắn cứng ở chỗ khác: tên miền
        /// phải giữ chuyển được mà không giã game đã phát hành.
        /// </summary>
        public static string AuthUrl { get { return Load().authUrl.TrimEnd('/'); } }

        private static Data Load()
        {
            // The result is cached after the first call, even when loading failed, so the file is
            // read at most once per run.
            if (_data != null) return _data;
            _data = new Data();
            try
            {
                TextAsset asset = Resources.Load<TextAsset>("Melbedor/BuildInfo");
                // FromJsonOverwrite leaves keys absent from the JSON at their "" defaults.
                if (asset != null) JsonUtility.FromJsonOverwrite(asset.text, _data);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Melbedor] BuildInfo.json hỏng: " + e.Message);
            }
            if (string.IsNullOrEmpty(_data.version)) _data.version = Application.version;
            // A missing authUrl is only logged, so AuthUrl then returns "".
            if (string.IsNullOrEmpty(_data.authUrl))
                Debug.LogError("[Melbedor] Thiếu authUrl trong Resources/Melbedor/BuildInfo.json — không gọi được máy chủ đăng nhập.");
            return _data;
        }

        /// <summary>Góc trên bên phải, để không đè lên hộp đăng nhập ở giữa.</summary>
        public static void Draw(Rect safe)
        {
            // Styles are built lazily here because GUI.skin can only be used inside OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperRight, fontSize = 17, fontStyle = FontStyle.Bold };
                _style.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
                _style.hover.textColor = new Color(1f, 0.85f, 0.4f);
                _small = new GUIStyle(GUI.skin.button) { fontSize = 16 };
            }
            // A 320 px wide block, placed 12 px in from the right edge of the safe area.
            float x = safe.xMax - 320f - 12f, y = safe.y + 8f;
            GUI.Label(new Rect(x, y, 320f, 24f), Loc.T("Phiên bản ") + Version, _style);
            if (!string.IsNullOrEmpty(Url))
            {
                string pretty = Url.TrimEnd('/');
                // Shows the trimmed URL but opens the URL exactly as stored.
                if (GUI.Button(new Rect(x, y + 24f, 320f, 24f), pretty, _style)) Application.OpenURL(Url);
                y += 24f;
            }
            // Góc dưới bên phải
            if (UiButton.Danger(new Rect(safe.xMax - 118f, safe.yMax - 40f, 106f, 28f), Loc.T("Xoá dữ liệu")))
                ClearDataDialog.Open();

            // Ngay cạnh Xoá dữ liệu, bên trái. Bấm để đổi vòng lại từ tiếng Việt:
            // nút mở bản tiếng Trung mà miệng nói tiếng Việt thì bế tắc.
            string next = ClientLanguage.NameOf(NextLanguage());
            // Placed 8 px left of the clear-data button, at the same size. The label names the
            // next language, not the current one.
            if (UiButton.Plain(new Rect(safe.xMax - 118f - 8f - 106f, safe.yMax - 40f, 106f, 28f), next))
                ClientLanguage.Next();
        }

        private static string NextLanguage()
        {
            string[] codes = ClientLanguage.Codes;
            int i = Array.IndexOf(codes, ClientLanguage.Current);
            // Wraps from the last code back to the first. If Current is not in Codes, IndexOf
            // gives -1, so the first code is picked.
            return codes[(i + 1) % codes.Length];
        }
    }
}
