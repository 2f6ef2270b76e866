namespace Melbedor.Client.Net
{
    /// <summary>
    /// Why an auth-server call failed, as every <see cref="AuthApi"/> callback reports it: the
    /// HTTP status, the server's error code from the body (`{"error":"…"}`) and the transport's
    /// own message.
    /// </summary>
    public sealed class AuthError
    {
        /// <summary>
        /// The HTTP status. UnityWebRequest reports 0 when no answer came back at all.
        /// </summary>
        public long Status { get; }

        /// <summary>
        /// The server's error code, e.g. "banned" or "username_taken"; "" when the body had none.
        /// </summary>
        public string Code { get; }

        public string Message { get; }

        public AuthError(long status,string code,string message)
        {
            Status=status;
            Code=code??"";
            Message=message??"";
        }

        /// <summary>
        /// No answer from the server: the network or the host is down, so trying again later
        /// may work.
        /// </summary>
        public bool Unreachable=>Status==0;

        /// <summary>
        /// Codes are compared exactly, as the server spells them.
        /// </summary>
        public bool Is(string code)
        {
            return Code==code;
        }

        /// <summary>
        /// The text shown when no caller has a wording of its own: the transport's message, else
        /// the code, else the bare status.
        /// </summary>
        public override string ToString()
        {
            if(Message.Length>0)
                return Message;
            if(Code.Length>0)
                return Code;
            return "HTTP "+Status;
        }
    }
}
