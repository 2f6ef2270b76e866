using System;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Auth;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.View.Screens
{
    /// <summary>
    /// The <b>register a new account</b> screen: a name, a password and the password
    /// typed again. The rules it checks as it is typed are <c>AccountRules</c>, so the
    /// player finds out what is wrong before sending. The button below the panel goes
    /// back to signing in.
    /// </summary>
    public sealed class RegisterScreen
    {
        private const float Width = 560f;
        private const float Row = 32f;
        private const float Pad = 20f;
        private const float LabelWidth = 150f;
        private const float InputScale = 1.5f;
        private const float InputRow = 48f;
        private const float SubmitRow = 44f;
        private const float OutsideRow = 40f;
        private const float OutsideWidth = 170f;
        private const float OutsideGap = 10f;
        private static readonly Color ErrorOnDark = new Color(1f, 0.55f, 0.5f);
        private static readonly Color HintOnDark = new Color(0.85f, 0.8f, 0.7f);

        private string _username = "";
        private string _password = "";
        private string _confirm = "";
        /// <summary>
        /// The three names are the same constants passed to GUI.SetNextControlName in DrawFields,
        /// so the focus helper and the controls stay in step.
        /// </summary>
        private readonly FieldFocus _focus = new FieldFocus(UsernameField, PasswordField, ConfirmField);
        private const string UsernameField = "RegUsername";
        private const string PasswordField = "RegPassword";
        private const string ConfirmField = "RegConfirm";
        private bool _submitted;
        private bool _cancelled;
        /// <summary>
        /// Text of the message last dismissed. The same message stays hidden while it keeps being
        /// passed in, and shows again only after Draw has been called once with an empty message.
        /// </summary>
        private string _dismissed = "";

        private GUIStyle _titleStyle;
        private GUIStyle _errorStyle;
        /// The row the problem text sits on ("Tên quá ngắn", "Không khớp").
        private const float ProblemRow = 26f;
        private GUIStyle _hintStyle;

        /// The name as typed, trimmed of the spaces around it — the shape it is sent in.
        public string Username => _username.Trim();

        public string Password => _password;

        /// Freezes the form while the account is being created.
        public bool Busy { get; set; }

        /// What is wrong with the form as typed, so the player finds out before sending
        /// rather than by being told by the server afterwards.
        public string LocalProblem
        {
            get
            {
                // The first broken rule wins. A password problem is reported only when the name
                // has none, and a mismatch only when both rules pass. Empty means the form may be
                // sent.
                var rule = AccountRules.UsernameProblem(AccountRules.Normalize(_username))
                           ?? AccountRules.PasswordProblem(_password);
                if (rule != null) return AccountText.Describe(rule);
                if (_password != _confirm) return Loc.T("Mật khẩu không khớp nhau.");
                return "";
            }
        }

        /// A problem with what is already typed, so the player corrects it where it
        /// happened rather than by being sent back afterwards — but only once
        /// something is there to be wrong (<c>LocalProblem</c> says what it takes to
        /// be able to submit, and is empty from the first frame).
        private string TypedProblem
        {
            get
            {
                string rule = null;
                // Empty fields are skipped, so a blank form shows no error even though
                // LocalProblem already has one for it.
                if (_username.Length > 0) rule = AccountRules.UsernameProblem(AccountRules.Normalize(_username));
                if (rule == null && _password.Length > 0) rule = AccountRules.PasswordProblem(_password);
                if (rule != null) return AccountText.Describe(rule);
                // The mismatch waits until something is typed in the confirm field.
                if (_confirm.Length > 0 && _password != _confirm) return Loc.T("Mật khẩu không khớp nhau.");
                return "";
            }
        }

        public void Reset()
        {
            _username = "";
            _password = "";
            _confirm = "";
            _focus.Reset();
            Busy = false;
        }

        /// <summary>
        /// A press is reported once; reading it clears the flag until the next press.
        /// </summary>
        public bool TakeSubmit()
        {
            if (!_submitted) return false;
            _submitted = false;
            return true;
        }

        public bool TakeCancel()
        {
            if (!_cancelled) return false;
            _cancelled = false;
            return true;
        }

        public void Draw(string message)
        {
            if (string.IsNullOrEmpty(message)) _dismissed = "";
            var alert = !string.IsNullOrEmpty(message) && message != _dismissed;

            // While an alert is up, Return, Enter or Escape dismisses it.
            var evt = Event.current;
            // This runs before the body is drawn, so Use() keeps the key from reaching the text
            // fields under the alert.
            if (alert && evt.type == EventType.KeyDown)
            {
                if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter ||
                    evt.keyCode == KeyCode.Escape)
                {
                    _dismissed = message;
                    evt.Use();
                    alert = false;
                }
            }

            // The body gets an empty message, so the alert text appears only in the pop-up and
            // never on the inline problem row.
            GuiShield.Draw(alert, () => DrawBody(""));
            if (alert && UiFrame.Alert(message, "Thông báo"))
                _dismissed = message;
        }

        private void DrawBody(string message)
        {
            EnsureStyles();
            UiScale.Apply();
            var safe = UiScale.SafeArea;

            var problem = LocalProblem;
            var typed = !string.IsNullOrEmpty(message) ? message : TypedProblem;
            var hasMessage = !string.IsNullOrEmpty(typed);

            var boxHeight = 344f;

            bool panelUp;
            var stackY = UiFrame.StackUnderLogo(safe, boxHeight, out panelUp);
            var box = new Rect(safe.x + (safe.width - Width) * 0.5f, stackY, Width, boxHeight);
            var onPaper = UiScroll.Paint(box, panelUp ? null : Loc.T("Tạo tài khoản"));
            _errorStyle.normal.textColor = onPaper ? UiInk.Bad : ErrorOnDark;
            _hintStyle.normal.textColor = onPaper ? UiInk.Dim : HintOnDark;
            var saved = GUI.skin;
            // The paper skin is swapped in only for the fields. The finally block puts the old
            // skin back even if drawing throws, so later GUI is not drawn with it.
            if (onPaper) GUI.skin = UiSkin.Paper();

            try
            {
                DrawFields(box, typed, hasMessage, problem);
            }
            finally
            {
                GUI.skin = saved;
            }

            var y = box.yMax + (onPaper ? 16f : 0f) + OutsideGap;
            // GUI.enabled is global, so it is set back to true before anything else is drawn.
            GUI.enabled = !Busy;
            if (UiButton.Plain(new Rect(box.x, y, OutsideWidth, OutsideRow), Loc.T("Đăng nhập")))
                _cancelled = true;
            GUI.enabled = true;

            if (Busy)
                LoadingSpinner.DrawOverlay(new Rect(0, 0, UiScale.Width, UiScale.Height), Loc.T("Đang tạo tài khoản..."), true);
        }

        private void DrawFields(Rect box, string shown, bool hasMessage, string problem)
        {
            var x = box.x + Pad;
            var w = box.width - 2 * Pad;
            var y = box.y + 51f;

            // The 32 here matches the length cap passed to the name field below; change both
            // together.
            GUI.Label(new Rect(x, y, w, 34f),
                Loc.T("Tài khoản ") + 3 + "–" + 32 +
                Loc.T(" ký tự: chữ, số, _ . - (không dấu, không cách). Mật khẩu từ ") + 6 +
                Loc.T(" ký tự."), _hintStyle);
            y += 36f;

            if (hasMessage)
                GUI.Label(new Rect(x, y, w, 22f), shown, _errorStyle);
            // The row is reserved whether or not there is a message, so the fields do not jump as
            // a problem comes and goes.
            y += ProblemRow;

            _focus.Begin();
            UiInput.Begin(InputScale);

            UiInput.Label(new Rect(x, y, LabelWidth, InputRow), Loc.T("Tài khoản"));
            // SetNextControlName names the very next control, so it must sit directly before the
            // field it names.
            GUI.SetNextControlName(UsernameField);
            _username = UiInput.Text(new Rect(x + LabelWidth + 4, y, w - LabelWidth - 4, InputRow), _username,
                32);
            y += 56;

            UiInput.Label(new Rect(x, y, LabelWidth, InputRow), Loc.T("Mật khẩu"));
            GUI.SetNextControlName(PasswordField);
            _password = UiInput.Password(new Rect(x + LabelWidth + 4, y, w - LabelWidth - 4, InputRow), _password,
                '*', 128);
            y += 56;

            UiInput.Label(new Rect(x, y, LabelWidth, InputRow), Loc.T("Nhập lại"));
            GUI.SetNextControlName(ConfirmField);
            _confirm = UiInput.Password(new Rect(x + LabelWidth + 4, y, w - LabelWidth - 4, InputRow), _confirm,
                '*', 128);
            y += 60;

            UiInput.End();
            _focus.End();

            // Gated on LocalProblem, not the shown TypedProblem. A blank form shows no error yet
            // still cannot be sent.
            GUI.enabled = !Busy && problem.Length == 0;
            if (UiButton.Draw(new Rect(x, y, w, SubmitRow), Busy ? Loc.T("Đang tạo...") : Loc.T("Đăng ký")))
                _submitted = true;
            GUI.enabled = true;
        }

        // ---------------------------------------------------------------- style

        private void EnsureStyles()
        {
            // Styles copy GUI.skin, which is only usable during OnGUI, so they are built on the
            // first draw. _titleStyle stands in for all three because they are set together.
            if (_titleStyle != null) return;
            _hintStyle = new GUIStyle(GUI.skin.label)
                { wordWrap = true, fontSize = 13 };
            _hintStyle.normal.textColor = HintOnDark;
            _titleStyle = new GUIStyle(GUI.skin.label)
                { fontSize = 26, alignment = TextAnchor.MiddleCenter };
            _errorStyle = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Overflow };
            _errorStyle.normal.textColor = ErrorOnDark;
        }
    }
}
