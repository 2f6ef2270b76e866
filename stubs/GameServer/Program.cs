// Stand-in for the game's servers: one console program that plays the auth/API server, the
// config file server and the UDP game server for the client on this machine (127.0.0.1 only).
// It lets the client's own code run; it is not a game server.
using Melbedor.Shared.Config;
using Melbedor.Stubs.GameServer;

var settings = Settings.Load();
GameData data;
try
{
    data = GameData.Load(settings.ConfigDirectory);
}
catch (Exception e) when (e is ConfigException || e is IOException)
{
    Console.Error.WriteLine("config/ could not be read from " + settings.ConfigDirectory + ": " + e.Message);
    return 1;
}

var accounts = new Accounts();
new HttpApi(settings, data, accounts).Start();
var world = new World(settings, data, accounts);
world.Start();
Console.WriteLine("Melbedor stand-in servers: HTTP http://127.0.0.1:" + settings.HttpPort +
                  "  UDP 127.0.0.1:" + settings.UdpPort + "  config " + settings.ConfigDirectory);

while (true)
{
    world.Poll();
    Thread.Sleep(5);
}
