using System;

namespace Melbedor.Shared.Auth
{
    /// <summary>Body of POST /auth/register and /auth/login.</summary>
    [Serializable]
    public class LoginRequestDto
    {
        public string username;
        public string password;
        /// <summary>Login only: the client keeps the token for the next start.</summary>
        public bool remember;
    }
}
