/*
 * Shows a modal confirmation whose state lives in static flags. Open raises it, and each Draw
 * call, once per OnGUI pass, paints it over the whole screen until one of its two buttons closes
 * it. The caller polls TakeConfirmed, which reports a confirm once and then clears it. Cancelling
 * only closes the dialog and signals nothing.
 */
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using UnityEngine;

namespace Melbedor.Client.View.Screens
{
    /// <summary>The confirmation before clearing the downloaded data: it causes a full relogin, so it is
    /// asked before the player has lost anything.</summary>
    public static class ClearDataDialog
    {
        static bool _open, _confirmed;
        static GUIStyle _body;

        public static bool IsOpen => _open;
        public static void Open() { _open = true; }
        /// <summary>
        /// Read-and-clear: after a confirm this returns true exactly once, so the caller acts on it
        /// a single time even though it polls every frame.
        /// </summary>
        public static bool TakeConfirmed()
        {
            bool wasConfirmed = _confirmed;
            _confirmed = false;
            return wasConfirmed;
        }

        public static void Draw()
        {
            if (!_open) return;

            // GUI.skin can only be read inside OnGUI, so the body style is built on the first Draw
            // rather than in a static initialiser.
            if (_body == null)
            {
                _body = new GUIStyle(GUI.skin.label)
                {
                    wordWrap = true,
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 15,
                };
                _body.normal.textColor = new Color(1f, 0.93f, 0.78f);
            }

            UiScale.Apply();
            var bounds = UiScale.SafeArea;
            UiShape.Rounded(new Rect(0, 0, UiScale.Width, UiScale.Height), new Color(0f, 0f, 0f, 0.6f), Vector4.zero);
            string text = Loc.T("Xoá bảng dữ liệu, gói hình ảnh và nền thành trì đã lưu trên máy. Bạn sẽ thoát khỏi game và tải lại từ đầu. Tài khoản, nhân vật không mất.");
            const float width = 364f;
            float height = Mathf.Max(44f, _body.CalcHeight(new GUIContent(text), width));
            // Frame height is the 59 header plus the wrapped body plus the 56 footer, with the
            // body never below 44. If the text wraps to 80, the frame is 59 + 80 + 56 = 195,
            // centred vertically on the safe area.
            float frameHeight = 59f + height + 56f;

            var rect = new Rect(bounds.center.x - 200f, bounds.center.y - frameHeight * 0.5f, 400f, frameHeight);
            UiFrame.PaintDark(rect, Loc.T("Xoá dữ liệu đã tải về?"), 56f);

            var body = UiFrame.Body(rect, 56f);
            GUI.Label(new Rect(body.x + 6f, body.y, body.width - 12f, body.height), text, _body);

            var footer = UiFrame.Footer(rect, 56f);
            float buttonY = footer.y + 11f;
            // Confirming closes the dialog and raises the one-shot flag in the same click, so the
            // dialog is already gone when the caller reacts.
            if (UiButton.Danger(new Rect(footer.center.x - 150f - 8f, buttonY, 150f, 34f), Loc.T("Xoá & tải lại")))
            {
                _open = false;
                _confirmed = true;
            }
            if (UiButton.Draw(new Rect(footer.center.x + 8f, buttonY, 150f, 34f), Loc.T("Thôi")))
                _open = false;

            // An invisible full-screen button, drawn after the dialog's own buttons, takes the
            // clicks they did not use.
            GUI.Button(new Rect(0, 0, UiScale.Width, UiScale.Height), GUIContent.none, GUIStyle.none);
        }

    }
}
