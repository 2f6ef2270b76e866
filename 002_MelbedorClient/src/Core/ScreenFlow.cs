using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.Core
{
    /// <summary>
    /// WHICH screen is showing, plus the message to show with it.
    /// </summary>
    public sealed class ScreenFlow
    {
        public AppScreen Screen { get; private set; }
        public string Message { get; private set; } = "";

        /// <summary>True after a kick whose reason sends the user back to login.</summary>
        public bool Fatal { get; private set; }

        public void ToLogin(string message = "")
        {
            Screen = AppScreen.Login;
            Message = message ?? "";
            Fatal = false;
        }
        /// <summary>
        /// These leave Fatal as it was. Only ToLogin and ToPlaying clear it.
        /// </summary>
        public void ToSplash() { Screen = AppScreen.Splash; Message = ""; }
        public void ToServerSelect() { Screen = AppScreen.ServerSelect; Message = ""; }
        public void ToRegister() { Screen = AppScreen.Register; Message = ""; }
        public void ToCreateCharacter() { Screen = AppScreen.CreateCharacter; Message = ""; }
        public void ToConnecting() { Screen = AppScreen.Connecting; Message = ""; }

        /// <summary>A successful enter clears every stale message from the last try.</summary>
        public void ToPlaying() { Screen = AppScreen.Playing; Message = ""; Fatal = false; }

        /// <summary>From either side: the server kicked us, or the socket failed.</summary>
        public void ToDisconnected(string message)
        {
            // Fatal is not changed here.
            Screen = AppScreen.Disconnected;
            Message = message ?? "";
        }

        /// <summary>
        /// OK / ESC on the message screen: back to login, keeping the message.
        /// </summary>
        public void Acknowledge() => ToLogin(Message);

        /// <summary>Turns a server disconnect reason into the next screen and its message.</summary>
        public void Kicked(DisconnectReason reason)
        {
            switch (reason)
            {
                // These reasons go straight to login and skip the Disconnected screen.
                case DisconnectReason.BadTicket:
                case DisconnectReason.BadLogin:
                case DisconnectReason.CharacterMismatch:
                case DisconnectReason.Banned:
                case DisconnectReason.NoCharacter:
                    // Fatal must be set after ToLogin, because ToLogin resets it to false.
                    ToLogin(Describe(reason));
                    Fatal = true;
                    return;
                default:
                    // Every other reason, including values not listed, shows the Disconnected
                    // screen. Acknowledge later moves on to login and keeps the text.
                    ToDisconnected(Describe(reason));
                    return;
            }
        }

        /// <summary>
        /// Loc.T runs at call time, so the stored Message stays in the language that was active
        /// when the kick arrived. Reasons not listed get the generic lost-connection text.
        /// </summary>
        public static string Describe(DisconnectReason reason) => reason switch
        {
            DisconnectReason.Banned => Loc.T("Tài khoản này đã bị khoá. Liên hệ hỗ trợ nếu bạn cho là nhầm."),
            DisconnectReason.Maintenance => Loc.T("Máy chủ đang bảo trì. Thử lại sau ít phút."),
            DisconnectReason.Full => Loc.T("Máy chủ đang đầy. Thử lại sau ít phút."),
            DisconnectReason.SessionReplaced => Loc.T(
                "Tài khoản này đang chơi ở một thiết bị khác. Thiết bị đó vừa bị ngắt kết nối — hãy đăng nhập lại để vào game."),
            DisconnectReason.SessionReplacedElsewhere => Loc.T(
                "Tài khoản của bạn vừa được đăng nhập ở một thiết bị khác nên phiên này bị ngắt."),
            DisconnectReason.BadVersion => Loc.T("Bản game đã cũ. Tải lại bản mới rồi vào lại."),
            DisconnectReason.BadTicket or DisconnectReason.BadLogin =>
                Loc.T("Phiên đăng nhập đã hết hạn. Đăng nhập lại."),
            DisconnectReason.CharacterMismatch => Loc.T("Nhân vật này không thuộc máy chủ vừa chọn."),
            DisconnectReason.NoCharacter => Loc.T("Không tìm thấy nhân vật."),
            DisconnectReason.Kicked => Loc.T("Bạn vừa bị quản trị viên ngắt kết nối."),
            DisconnectReason.Idle => Loc.T("Bạn đã đứng yên quá lâu nên bị ngắt kết nối."),
            _ => Loc.T("Mất kết nối tới máy chủ."),
        };
    }
}
