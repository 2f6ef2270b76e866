/*
 * A mutable record of one shard's display data and player counts. Every property is settable and
 * nothing is checked.
 */
namespace Melbedor.Shared.Data
{
	public class ServerInfo
	{
        public string ServerId { get; set; }
        public string DisplayName { get; set; }
        public string Region { get; set; }
        public ServerStatus Status { get; set; }
        public int MaxPlayers { get; set; }
        public int CurrentPlayers { get; set; }
        public string Endpoint { get; set; }
        public string Version { get; set; }
    }
}
