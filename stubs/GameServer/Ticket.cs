// Stand-in for the game's servers: what POST /auth/enter hands out and the UDP handshake takes back.
namespace Melbedor.Stubs.GameServer
{
    public sealed class Ticket
    {
        public string Value;
        /// <summary>Base64 of the random session key both sides give PacketCrypto.</summary>
        public string SessionKey;
        public Character Character;
    }
}
