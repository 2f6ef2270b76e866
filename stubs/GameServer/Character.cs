// Stand-in for the game's servers: a character as the stand-in keeps it, in memory.
namespace Melbedor.Stubs.GameServer
{
    public sealed class Character
    {
        public long Id;
        public string Account;
        public string ServerId;
        public string Name;
        public string RoleKey;
        public string FactionKey;
        public string BaseClassKey;
        public string SexKey;
    }
}
