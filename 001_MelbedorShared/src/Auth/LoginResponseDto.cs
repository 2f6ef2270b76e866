using System;

namespace Melbedor.Shared.Auth
{
    /// <summary>Reply of POST /auth/register and /auth/login.</summary>
    [Serializable]
    public class LoginResponseDto
    {
        /// <summary>Sent back as "Authorization: Bearer token".</summary>
        public string token;
        /// <summary>When the token stops working, in unix seconds.</summary>
        public long tokenExpiresUnix;
    }
}
