using System;

namespace Melbedor.Shared.Auth
{
    /// <summary>Body of POST /auth/enter.</summary>
    [Serializable]
    public class EnterRequestDto
    {
        public string serverId;
    }
}
