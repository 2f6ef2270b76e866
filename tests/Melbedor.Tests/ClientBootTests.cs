/*
 * End-to-end tests that drive the built client through PlayerSession. A copy pointed at an unused
 * port must fail its load after the splash tap. A normal session must reach the world and show the
 * new character's name as a ugui text.
 */
namespace Melbedor.Tests;

public class ClientBootTests
{
    [Fact]
    public void SplashTapStartsTheBootWhichFailsWithoutAServer()
    {
        // A copy of the built client whose BuildInfo points at a port nothing listens on.
        string client = GameServerProcess.CopyClient("http://127.0.0.1:" + GameServerProcess.FreePort());
        using var player = new PlayerSession(client);
        // The version text comes from the BuildInfo.json that CopyClient writes into the copy.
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
