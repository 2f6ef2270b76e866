// Stand-in for the game's servers: one player connected over UDP after its handshake.
using LiteNetLib;
using Melbedor.Shared.Auth;
using Melbedor.Shared.Ids;

namespace Melbedor.Stubs.GameServer
{
    public sealed class Session
    {
        public NetPeer Peer;
        public PacketCrypto Crypto;
        public Character Character;
        public int EntityId;
        /// <summary>The map it entered, its faction's town; the stand-in moves no one elsewhere.</summary>
        public string MapKey;
        public float X, Y;
        public Direction8 Direction;
    }
}
