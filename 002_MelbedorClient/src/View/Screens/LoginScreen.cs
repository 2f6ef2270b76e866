/*
 * Draws the sign-in form every OnGUI pass and reports what the player did through one-shot flags.
 * Each Take method returns a flag once and then clears it. The screen shows either the remembered
 * account with a confirm button or the full username and password form. A locally raised notice,
 * such as the forgotten-password text, takes precedence over the caller's message. A caller
 * message the player has acknowledged stays hidden until the caller passes an empty one. While
 * Busy is set, the controls are disabled and a spinner overlay covers the screen.
 */
using System;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Maps;
using UnityEngine;

namespace Melbedor.Client.View.Screens
{
    /// <summary>Account and password fields against the login art. Failure comes back as a message to
    /// show in a dialog.</summary>
    public sealed class LoginScreen
    {
        const float Width = 560f;
        const float Row = 32f;
        const float Pad = 20f;   // shared left margin: texts and inputs must sit on one line
        const float LabelWidth = 150f;
        const float InputScale = 1.5f;     // fields, toggles and both buttons are one size
        const float InputRow = 48f;
        const float SubmitRow = 44f;
        const float OutsideRow = 40f;
        const float OutsideWidth = 170f;
        const float OutsideGap = 10f;

        /// <summary>
        /// These names are given to GUI.SetNextControlName and to FieldFocus, so both must use the
        /// same strings.
        /// </summary>
        const string UsernameField = "Username";
        const string PasswordField = "Password";

        /// <summary>
        /// A message raised by this screen itself. It replaces the caller's message until the
        /// player dismisses it.
        /// </summary>
        string _notice = "";
        string _username = "";
        string _password = "";

        /// <summary>The account the client remembers — shown alone, so signing in is one button.</summary>
        public string SavedAccount { get; set; } = "";

        /// <summary>The one server this client serves — named so the choice is visible for what it is.</summary>
        public string ServerName { get; set; } = "";
        /// <summary>
        /// Set while drawing and cleared by the matching Take method, so each action is reported
        /// once.
        /// </summary>
        bool _submitted;
        bool _registerRequested;
        bool _changeServer;
        bool _confirmSaved;
        bool _switchAccount;
        readonly FieldFocus _focus = new FieldFocus(UsernameField, PasswordField);

        // The message the player already acknowledged; it is not shown again until the message clears.
        string _dismissed = "";
        GUIStyle _titleStyle;
        GUIStyle _errorStyle;

        static readonly Color ErrorOnDark = new Color(1f, 0.55f, 0.5f);
        static string ForgotNotice => Loc.T("Chưa lấy lại mật khẩu trong game được. Hãy liên hệ hỗ trợ để được đặt lại mật khẩu.");

        /// <summary>
        /// Same read-and-clear pattern as the other Take methods.
        /// </summary>
        public bool TakeConfirmSaved()
        {
            bool confirm = _confirmSaved;
            _confirmSaved = false;
            return confirm;
        }
        public bool TakeSwitchAccount()
        {
            bool switchAccount = _switchAccount;
            _switchAccount = false;
            return switchAccount;
        }
        /// <summary>Whether the sign-in is to be remembered on this machine.</summary>
        public bool Remember { get; set; }
        public bool TakeChangeServer()
        {
            bool change = _changeServer;
            _changeServer = false;
            return change;
        }

        /// <summary>
        /// Username drops surrounding whitespace, but Password is returned exactly as typed. The
        /// ready check in DrawFields applies the same rule.
        /// </summary>
        public string Username => _username.Trim();
        public string Password => _password;
        public bool Busy { get; set; }

        /// <summary>
        /// Null becomes "", so later Trim and Length calls cannot fail. Focus is reset for the new
        /// values.
        /// </summary>
        public void Prefill(string username, string password)
        {
            _username = username ?? "";
            _password = password ?? "";
            _focus.Reset();
        }

        public bool TakeRegisterRequest()
        {
            if (!_registerRequested) return false;
            _registerRequested = false;
            return true;
        }

        public bool TakeSubmit()
        {
            if (!_submitted) return false;
            _submitted = false;
            return true;
        }

        /// <summary>The form locks while a response is pending; the server's verdict — or a local miss —
        /// rides in on <paramref name="message"/>.</summary>
        public void Draw(string message)
        {
            if (string.IsNullOrEmpty(message)) _dismissed = "";   // the next attempt is a new dialog

            // Example: the caller passes "X" and the player presses Enter, so _dismissed becomes
            // "X". Later frames still passing "X" hide it. Once the caller passes "", _dismissed
            // clears, and a later "X" shows again.
            bool own = _notice.Length > 0;
            if (own) message = _notice;
            bool show = !string.IsNullOrEmpty(message) && (own || message != _dismissed);

            var current = Event.current;
            // Keys are checked before the form is drawn. Use() turns the event into Used, so the
            // same Enter that closes the dialog cannot also reach DrawFields and submit.
            if (show && current.type == EventType.KeyDown &&
                (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter || current.keyCode == KeyCode.Escape))
            {
                Dismiss(own, message);
                current.Use();
                show = false;
            }

            GuiShield.Draw(show, () => DrawBody(""));
            // Alert returns true when the player acknowledges the dialog, and that dismisses it
            // the same way the keys do.
            if (show && UiFrame.Alert(message, "Thông báo")) Dismiss(own, message);
        }

        /// <summary>An acknowledged dialog is gone for good — nothing regenerates its text, so it cannot return.</summary>
        void Dismiss(bool own, string message)
        {
            // A local notice is simply erased. A caller message is remembered so it is not shown
            // again while the caller keeps passing it.
            if (own) _notice = ""; else _dismissed = message;
        }

        void DrawBody(string message)
        {
            EnsureStyles();
            UiScale.Apply();
            var area = UiScale.SafeArea;
            // The box grows by one row when a message is shown.
            bool hasMessage = !string.IsNullOrEmpty(message);
            // Without a message this is 364 - 46 + 8 = 326. With one it grows by SubmitRow to 370.
            float height = 364f + (hasMessage ? SubmitRow : 0f) - 46f + 8f;
            // In compact layout the scroll is painted without its title.
            float y = UiFrame.StackUnderLogo(area, height, out bool compact);
            var box = new Rect(area.x + (area.width - Width) * 0.5f, y, Width, height);
            bool onPaper = UiScroll.Paint(box, compact ? null : "Long Tinh");
            // The error colour follows the background actually painted: ink on paper, a light red
            // on dark.
            _errorStyle.normal.textColor = onPaper ? UiInk.Bad : ErrorOnDark;
            var priorSkin = GUI.skin;
            if (onPaper) GUI.skin = UiSkin.Paper();
            // The finally block puts the previous skin back even if DrawFields throws, so the
            // paper skin never carries over to other UI.
            try { DrawFields(box, message, hasMessage); }
            finally { GUI.skin = priorSkin; }
            // The action buttons sit outside the box (left "Forget password", right "Register").
            float outsideY = box.yMax + (onPaper ? 16f : 0f) + OutsideGap;
            // The outside buttons are disabled while a request is pending, and enabled is set back
            // to true right after them.
            GUI.enabled = !Busy;
            if (UiButton.Plain(new Rect(box.x, outsideY, OutsideWidth, OutsideRow), Loc.T("Quên mật khẩu")))
                _notice = ForgotNotice;
            if (UiButton.Draw(new Rect(box.xMax - OutsideWidth, outsideY, OutsideWidth, OutsideRow), Loc.T("Đăng ký")))
                _registerRequested = true;
            GUI.enabled = true;
            // The overlay is drawn last, covers the whole screen and swallows clicks, so nothing
            // behind it reacts while signing in.
            if (Busy) LoadingSpinner.DrawOverlay(new Rect(0, 0, UiScale.Width, UiScale.Height), Loc.T("Đang đăng nhập..."));
        }

        void DrawFields(Rect box, string message, bool hasMessage)
        {
            const float changeWidth = 80f;
            const float changeButtonWidth = 72f;
            float left = box.x + Pad;
            float width = box.width - Pad * 2f;
            float y = box.y + 39f + 12f;

            // The label is narrowed by changeWidth, leaving room for the 72-wide change-server
            // button at the right end of the row.
            UiInput.Label(new Rect(left, y, width - changeWidth, Row), Loc.T("Máy chủ: ") + (ServerName.Length > 0 ? Loc.T(ServerName) : "—"));
            GUI.enabled = !Busy;
            if (UiButton.Draw(new Rect(left + width - changeButtonWidth, y, changeButtonWidth, Row), Loc.T("Đổi")))
                _changeServer = true;
            GUI.enabled = true;
            y += InputRow - 2f;

            if (hasMessage)
            {
                GUI.Label(new Rect(left, y, width, OutsideRow), message, _errorStyle);
                y += SubmitRow;
            }

            // With a remembered account, the fields, the remember toggle and the submit button are
            // not drawn at all.
            if (SavedAccount.Length > 0)
            {
                DrawSavedAccount(left, y, width);
                return;
            }

            // _focus.Begin and _focus.End bracket the two named fields.
            _focus.Begin();

            UiInput.Begin(InputScale);
            UiInput.Label(new Rect(left, y, LabelWidth, InputRow), Loc.T("Tài khoản"));
            GUI.SetNextControlName(UsernameField);
            // Input is capped at 32 characters for the account and 128 for the password.
            _username = UiInput.Text(new Rect(left + LabelWidth + 4f, y, width - LabelWidth - 4f, InputRow), _username, 32);
            y += InputRow + 8f;

            UiInput.Label(new Rect(left, y, LabelWidth, InputRow), Loc.T("Mật khẩu"));
            GUI.SetNextControlName(PasswordField);
            _password = UiInput.Password(new Rect(left + LabelWidth + 4f, y, width - LabelWidth - 4f, InputRow), _password, '*', 128);
            y += InputRow + 8f;
            UiInput.End();

            GUI.enabled = !Busy;
            Remember = GUI.Toggle(new Rect(left + LabelWidth + 4f, y, width - LabelWidth - 4f, 28f), Remember, Loc.T(" Nhớ đăng nhập"));
            GUI.enabled = true;
            y += InputRow - 12f;

            // Enter submits, from the main keys or the keypad.
            _focus.End();
            var current = Event.current;
            bool enter = current.type == EventType.KeyDown &&
                         (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter);
            // Submitting needs a non-blank trimmed username, a non-empty password and no pending
            // request.
            bool ready = !Busy && _username.Trim().Length > 0 && _password.Length > 0;
            GUI.enabled = ready;
            y += 4f;
            // && binds tighter than ||, so this reads "clicked, or Enter while ready". Enter on an
            // incomplete form does nothing and is left unconsumed.
            if (UiButton.Draw(new Rect(left, y, width, SubmitRow), Busy ? Loc.T("Đang đăng nhập...") : Loc.T("Đăng nhập")) || enter && ready)
            {
                _submitted = true;
                // The key is consumed so no control drawn later reacts to the same Enter.
                if (enter) current.Use();
            }
            GUI.enabled = true;
        }

        /// <summary>What the client remembers, and one button — no fields, no choices. "Change account"
        /// opens the full form.</summary>
        void DrawSavedAccount(float x, float y, float width)
        {
            UiInput.Begin(InputScale);
            UiInput.Label(new Rect(x, y, width, InputRow), Loc.T("Tài khoản: ") + SavedAccount);
            UiInput.End();

            y += InputRow + 52f;
            var current = Event.current;
            bool enter = current.type == EventType.KeyDown &&
                         (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter);
            GUI.enabled = !Busy;
            // Enter confirms here too, but only when no request is pending.
            if (UiButton.Draw(new Rect(x, y, width, SubmitRow), Busy ? Loc.T("Đang đăng nhập...") : Loc.T("Xác nhận")) || enter && !Busy)
            {
                _confirmSaved = true;
                if (enter) current.Use();
            }
            y += SubmitRow + 8f;
            // GUI.enabled is still !Busy at this point, so the switch-account button is disabled
            // during a request as well.
            if (UiButton.Plain(new Rect(x, y, width, SubmitRow), Loc.T("Đổi tài khoản"))) _switchAccount = true;
            GUI.enabled = true;
        }

        void EnsureStyles()
        {
            // _titleStyle acts as the sentinel for both styles, since they are always created
            // together.
            if (_titleStyle != null) return;
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 28, alignment = TextAnchor.MiddleCenter };
            _errorStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
            _errorStyle.normal.textColor = ErrorOnDark;
        }
    }
}
