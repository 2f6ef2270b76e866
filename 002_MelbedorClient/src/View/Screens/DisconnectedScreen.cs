using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using UnityEngine;

namespace Melbedor.Client.View.Screens
{
    /// <summary>Shown when the connection to the server is lost mid-play. One acknowledgement returns
    /// the client to the login screen — there is nothing for the player to do about the cut itself.</summary>
    public sealed class DisconnectedScreen
    {
        const float Width = 420f;
        bool _acknowledged;
        GUIStyle _titleStyle;
        GUIStyle _bodyStyle;

        /// <summary>true once, after the player has acknowledged the message.</summary>
        public bool TakeAcknowledge()
        {
            // Reports the click once and then resets, so one acknowledgement leads to one return
            // to login.
            if (!_acknowledged) return false;
            _acknowledged = false;
            return true;
        }

        public void Draw(string message)
        {
            EnsureStyles();
            UiScale.Apply();
            var area = UiScale.SafeArea;
            // A fixed 168-high box, centred in the safe area.
            var box = new Rect(area.x + (area.width - Width) * 0.5f, area.y + (area.height - 168f) * 0.5f, Width, 168f);

            var save = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            // Dims the whole screen, not just the safe area.
            GUI.DrawTexture(new Rect(0f, 0f, UiScale.Width, UiScale.Height), Texture2D.whiteTexture);
            GUI.color = save;

            GUI.Box(box, GUIContent.none);
            GUI.Label(new Rect(box.x + 16f, box.y + 14f, box.width - 32f, 28f), Loc.T("Mất kết nối"), _titleStyle);
            GUI.Label(new Rect(box.x + 16f, box.y + 50f, box.width - 32f, 60f),
                string.IsNullOrEmpty(message) ? Loc.T("Mất kết nối tới máy chủ.") : message, _bodyStyle);

            if (GUI.Button(new Rect(box.x + 16f, box.yMax - 46f, box.width - 32f, 34f), Loc.T("Về màn đăng nhập"))) _acknowledged = true;
        }

        void EnsureStyles()
        {
            if (_titleStyle != null) return;
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, alignment = TextAnchor.MiddleCenter };
            _bodyStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, alignment = TextAnchor.UpperCenter };
        }

    }
}
