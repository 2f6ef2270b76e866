using Melbedor.Shared.Npcs;

namespace Melbedor.Tests;

/// <summary>The screens before the game and the flows between them, played through the client against the stand-in.</summary>
public class ScreenJobsTests
{
    /// <summary>
    /// Must match the password EnterNewCharacter registers with, because logins into its accounts
    /// type this one.
    /// </summary>
    const string Password = "matkhau1";

    [Fact]
    public void LogInWithAnExistingAccountAfterAWrongPassword()
    {
        // The registering session is disposed before this one starts, so this session begins at
        // the splash with its own fresh data folder.
        var (account, name) = NewAccount();
        using var player = new PlayerSession();
        player.Click("Chạm để tải dữ liệu");
        player.Click("Long Môn");
        player.WaitFor("Nhớ đăng nhập");
        player.TypeInto(0, account);
        player.TypeInto(1, Password + "x");
        player.Click(player.Screen().Last(t => t.text == "Đăng nhập"));
        player.WaitFor("Sai tài khoản hoặc mật khẩu.");
        player.Click("ĐÓNG");
        player.Click(player.Screen().First(t => t.kind.StartsWith("password")));
        // After the error dialog closes, the password field still holds the wrong entry, and one
        // Backspace removes the trailing x.
        player.Send("key Backspace");
        player.Click(player.Screen().Last(t => t.text == "Đăng nhập"));
        player.WaitFor("kinh nghiệm");
        Assert.Contains(player.Screen(), t => t.text == name && t.kind == "ugui");
    }

    [Fact]
    public void RememberLoginThenALaterStartConfirmsTheSavedAccount()
    {
        // Created here rather than by PlayerSession so it outlives the first session, and since
        // sessions given a folder do not delete it, the finally does.
        string data = Directory.CreateTempSubdirectory("melbedor-player").FullName;
        try
        {
            var (account, name) = RememberedLogin(data);
            using var later = new PlayerSession(dataFolder: data);
            // With the saved login, the later start shows the account to confirm instead of the
            // empty form.
            later.Click("Tài khoản: " + account);
            later.Click("Xác nhận");
            later.WaitFor("kinh nghiệm");
            Assert.Contains(later.Screen(), t => t.text == name && t.kind == "ugui");
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public void SwitchAccountOpensTheEmptyLoginForm()
    {
        string data = Directory.CreateTempSubdirectory("melbedor-player").FullName;
        try
        {
            var (account, _) = RememberedLogin(data);
            using var later = new PlayerSession(dataFolder: data);
            later.WaitFor("Tài khoản: " + account);
            later.Click("Đổi tài khoản");
            later.WaitFor("Nhớ đăng nhập");
            var screen = later.Screen();
            // The form is blank: no text names the saved account, and an empty field is shown.
            Assert.DoesNotContain(screen, t => t.text.Contains(account));
            Assert.Contains(screen, t => t.kind.StartsWith("field") && t.text == "");
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public void RegisterNamesWhatIsWrongWithTheAccountOrPassword()
    {
        using var player = new PlayerSession();
        player.Click("Chạm để tải dữ liệu");
        player.Click("Long Môn");
        player.Click("Đăng ký");
        player.WaitFor("Tạo tài khoản");
        player.TypeInto(0, "hiep si");
        player.WaitFor("Tên đăng nhập chỉ gồm chữ không dấu, số và _ . -");
        // Seven characters less five leaves hi, two characters, under the three-character minimum.
        for (int i = 0; i < 5; i++) player.Send("key Backspace");
        player.WaitFor("Tên đăng nhập phải dài từ 3 tới 32 ký tự.");
        // Typing goes to the still-focused first field, making hiep, and the test then moves on to
        // the password.
        player.Send("type ep");
        player.TypeInto(1, "12345");
        player.TypeInto(2, "12345");
        // Five characters, one under the six the message asks for.
        player.WaitFor("Mật khẩu phải dài ít nhất 6 ký tự.");
    }

    [Fact]
    public void AServerUnderMaintenanceSaysSoAndStaysInThePicker()
    {
        using var player = new PlayerSession();
        player.Click("Chạm để tải dữ liệu");
        player.Click("Hổ Khẩu");
        player.WaitFor("Máy chủ Hổ Khẩu hiện đang bảo trì.");
        player.Click("ĐÓNG");
        player.WaitFor("Làm mới");
        // The login screen shows the Máy chủ: prefix once a server is taken, so its absence means
        // the picker kept none.
        Assert.DoesNotContain(player.Screen(), t => t.text.Contains("Máy chủ: "));
    }

    [Fact]
    public void ChangeServerFromTheLoginScreen()
    {
        using var player = new PlayerSession();
        player.Click("Chạm để tải dữ liệu");
        player.Click("Long Môn");
        // Đổi returns from the login screen to the picker, which still lists the other server.
        player.Click("Đổi");
        player.WaitFor("Làm mới");
        Assert.Contains(player.Screen(), t => t.text == "Hổ Khẩu");
        player.Click("Long Môn");
        player.WaitFor("Máy chủ: Long Môn");
    }

    [Fact]
    public void DeleteDataAsksThenBootsAfreshFromTheSplash()
    {
        using var player = new PlayerSession();
        player.Click("Chạm để tải dữ liệu");
        player.Click("Long Môn");
        player.WaitFor("Nhớ đăng nhập");
        // A file planted in the downloaded config folder, which deleting data must remove before
        // the boot starts over.
        string stale = Path.Combine(player.DataFolder, "MelbedorConfig", "stale.json");
        File.WriteAllText(stale, "{}");
        player.Click("Xoá dữ liệu");
        player.WaitFor("Xoá dữ liệu đã tải về?");
        player.Click("Xoá & tải lại");
        // The boot opens the picker only from the splash.
        player.WaitFor("Làm mới");
        Assert.False(File.Exists(stale));
    }

    [Fact]
    public void LanguageButtonSwitchesThePreGameScreensToChineseAndBack()
    {
        using var player = new PlayerSession();
        player.Click("Chạm để tải dữ liệu");
        player.Click("Long Môn");
        player.WaitFor("Nhớ đăng nhập");
        player.Click("中文");
        // The login screen's texts switch at once, and the register screen opened next is in
        // Chinese too.
        player.WaitFor("记住登录");
        player.Click("注册");
        player.WaitFor("创建账号");
        player.Click("Tiếng Việt");
        player.WaitFor("Tạo tài khoản");
    }

    [Fact]
    public void AServerChosenInChineseIsNamedInVietnameseAfterSwitchingBack()
    {
        using var player = new PlayerSession();
        // Language is picked on the splash before any server, so the picker and login screen come
        // up in Chinese.
        player.Click("中文");
        player.Click("点击下载数据");
        player.Click("龙门");
        player.WaitFor("记住登录");
        player.Click("Tiếng Việt");
        // The server chosen by its Chinese label is named in Vietnamese once the language is
        // switched back.
        player.WaitFor("Máy chủ: Long Môn");
    }

    [Fact]
    public void ChineseChosenOnTheSplashCarriesIntoTheWorldsHudAndSelfMenu()
    {
        using var player = new PlayerSession();
        player.Click("中文");
        player.Click("点击下载数据");
        player.Click("龙门");
        player.Click("注册");
        player.WaitFor("创建账号");
        // Digits come from the clock alone, without EnterNewCharacter's counter, and the zh prefix
        // keeps these names apart from its test accounts.
        string digits = (DateTime.UtcNow.Ticks % 100000000).ToString();
        player.TypeInto(0, "zh" + digits);
        player.TypeInto(1, Password);
        player.TypeInto(2, Password);
        player.Click(player.Screen().Last(t => t.text == "注册"));
        player.WaitFor("角色名长度为");
        string name = "Hiep Khach " + digits;
        player.TypeInto(0, name);
        player.Click(player.Screen().Last(t => t.text == "创建角色"));
        player.WaitFor("经验——等待服务器");
        player.WaitFor("拾取");                              // the pickup button, built before the language was chosen
        player.WaitFor("« 江湖新手 »");                        // the worn title over the own plate
        // Names and texts of config/ too: Thần Y and his greeting, and the potions in the bag.
        NpcJobsTests.TalkTo(player, NpcJobsTests.TownNpc(name, NpcFunction.Shop, n => n.DisplayName == "Thần Y"),
            "神医", "回血回蓝的药、坐骑卡、传送石——需要什么尽管开口。");
        player.Click("再见");
        // B opens the bag, where the potion row must read in Chinese, and the second B closes it.
        player.Send("key B");
        player.WaitFor("小 HP 药水 ×20");
        player.Send("key B");
        // The topmost text with the character's name is the own plate, which opens the self menu.
        player.Click(player.Screen().Where(t => t.text == name).MinBy(t => t.y));
        player.WaitFor("退出登录");
    }

    [Fact]
    public void LogOutKeepsTheAccountInTheFormAndLogsBackIn()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        // Each logout's Leave reaches the stand-in before the link closes.
        for (int i = 1; i <= 3; i++)
        {
            // The own plate at the top left opens the self menu.
            player.Click(player.Screen().Where(t => t.text == name).MinBy(t => t.y));
            player.Click("Đăng xuất");
            player.WaitFor("Nhớ đăng nhập");
            Assert.True(GameServerProcess.Printed(name + ": Leave", times: i));
            // The account field comes back filled, matching the account AccountOf derives from the
            // name.
            Assert.Contains(player.Screen(), t => t.kind.StartsWith("field") && t.text == AccountOf(name));
            player.TypeInto(1, Password);
            player.Click(player.Screen().Last(t => t.text == "Đăng nhập"));
            player.WaitFor("kinh nghiệm");
            Assert.Contains(player.Screen(), t => t.text == name && t.kind == "ugui");
        }
        // 中文 chosen on the login screen: the world entered again names its NPCs in Chinese.
        player.Click(player.Screen().Where(t => t.text == name).MinBy(t => t.y));
        player.Click("Đăng xuất");
        // Switches to Chinese on the login screen, so the submit button is then 登录.
        player.Click("中文");
        player.TypeInto(1, Password);
        player.Click(player.Screen().Last(t => t.text == "登录"));
        player.WaitFor("神医");                              // Thần Y's plate
    }

    /// <summary>A new account with a character on the first server: its account name and the character's.</summary>
    static (string account, string name) NewAccount()
    {
        // A whole session just to register, disposed on return along with its temp data folder.
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        return (AccountOf(name), name);
    }

    /// <summary>EnterNewCharacter names the account "test" and the character "Hiep Si " after the same digits.</summary>
    static string AccountOf(string name) => "test" + name.Substring("Hiep Si ".Length);

    /// <summary>Logs a new account in with "Remember login" ticked, on a player keeping its data in <paramref name="data"/>.</summary>
    static (string account, string name) RememberedLogin(string data)
    {
        // Registers in a throwaway session, then logs in with Nhớ đăng nhập ticked in a session on
        // data, so data keeps the saved login for the next session.
        var (account, name) = NewAccount();
        using var player = new PlayerSession(dataFolder: data);
        player.Click("Chạm để tải dữ liệu");
        player.Click("Long Môn");
        player.WaitFor("Nhớ đăng nhập");
        player.TypeInto(0, account);
        player.TypeInto(1, Password);
        player.Click("Nhớ đăng nhập");
        player.Click(player.Screen().Last(t => t.text == "Đăng nhập"));
        player.WaitFor("kinh nghiệm");
        return (account, name);
    }
}
