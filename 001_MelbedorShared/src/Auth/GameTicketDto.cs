using System;

namespace Melbedor.Shared.Auth
{
    /// <summary>The way into one game server, handed out by POST /auth/enter.</summary>
    [Serializable]
    public class GameTicketDto
    {
        /// <summary>"host:port" or "scheme://host:port" of the UDP game server.</summary>
        public string endpoint;
        /// <summary>Goes back to the game server in the plaintext handshake.</summary>
        public string ticket;
        /// <summary>Base64 key for <see cref="PacketCrypto"/> on both sides.</summary>
        public string sessionKey;
        /// <summary>Name of the game server shown while connecting.</summary>
        public string displayName;
    }
}
