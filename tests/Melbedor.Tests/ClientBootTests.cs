using System.Net;
using System.Net.Sockets;

namespace Melbedor.Tests;

public class ClientBootTests
{
    [Fact]
    public void SplashTapStartsTheBootWhichFailsWithoutAServer()
    {
        // A copy of the built client whose BuildInfo points at a port nothing listens on.
        string folder = Directory.CreateTempSubdirectory("melbedor-client").FullName;
        string built = Path.GetDirectoryName(PlayerSession.ClientDll);
        foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(folder, Path.GetRelativePath(built, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        File.WriteAllText(Path.Combine(folder, "Resources", "Melbedor", "BuildInfo.json"),
            "{ \"version\": \"0.1.0\", \"url\": \"\", \"authUrl\": \"http://127.0.0.1:" + port + "\" }");

        using var player = new PlayerSession(Path.Combine(folder, "Melbedor.Client.dll"));
        player.WaitFor("Phiên bản 0.1.0");
        player.Click("Chạm để tải dữ liệu");
        player.WaitFor("Chưa tải được dữ liệu game từ máy chủ");
        player.WaitFor("Chạm để thử lại");
    }

    [Fact]
    public void RegisterCreateACharacterAndEnterTheWorld()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        Assert.Contains(player.Screen(), t => t.text == name && t.kind == "ugui");
    }
}
