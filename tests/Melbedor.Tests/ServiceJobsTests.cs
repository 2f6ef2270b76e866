using System.Text.RegularExpressions;
using Melbedor.Shared.Maps;

namespace Melbedor.Tests;

/// <summary>
/// The player's services around the HUD (VIP, top-up, first top-up gift, giftcode, world map and
/// travel, the top-button fold, settings, the loot filter), played through the client against the
/// stand-in: its HTTP side answers /vip, /first-topup and the payment calls from settings.json and
/// never pays an order; its UDP side answers none of these intents, so they end at what it printed.
/// </summary>
public class ServiceJobsTests
{
    [Fact]
    public void VipBadgeOpensTheVipLadderReadFromTheServer()
    {
        using var player = new PlayerSession();
        player.EnterNewCharacter();
        player.Click(Shown(player, t => t.text == "VIP")[0]);
        player.WaitFor("Nạp thêm 200 ngọc để lên VIP 1");  // level 0, points 0 of nextPoints 200
        player.WaitFor("Vàng ×10,000");                     // the VIP 1 reward
        Assert.True(GameServerProcess.Printed("HTTP GET /vip?serverId=s1 -> 200"));
    }

    [Fact]
    public void GemRowOrdersAPackThatStaysPendingUntilTheTransfer()
    {
        using var player = new PlayerSession();
        player.EnterNewCharacter();
        // The gem row is the right one of the two amounts above the minimap.
        player.Click(Shown(player, t => Regex.IsMatch(t.text, @"^[\d,.]+$") && t.x > 900 && t.y < 30).MaxBy(t => t.x));
        player.Click("520 ngọc");
        player.WaitFor("Số tiền: 50,000 đ");
        string payCode = Regex.Match(player.WaitFor("Nội dung: ").text, @"Nội dung: (\w+)").Groups[1].Value;
        Assert.True(GameServerProcess.Printed("HTTP POST /payments/orders -> 200"));
        Assert.True(GameServerProcess.Printed("HTTP GET /payments/orders/" + payCode + " -> 200"));  // polled
        player.WaitFor("Quét mã để chuyển khoản — còn ");
        Assert.DoesNotContain(player.Screen(), t => t.text.Contains("Thành công"));
    }

    [Fact]
    public void GiftButtonShowsTheFirstTopUpRewardsAndLeadsToTopUp()
    {
        using var player = new PlayerSession();
        player.EnterNewCharacter();
        player.Click(Shown(player, t => t.text == "Quà")[0]);   // not the online gift's "Quà 0ph"
        player.WaitFor("Nạp từ 20,000 đ — nhận một lần cho nhân vật này");
        player.WaitFor("Vàng ×20,000");
        player.WaitFor("Ngọc ×100");
        Assert.True(GameServerProcess.Printed("HTTP GET /first-topup?serverId=s1 -> 200"));
        player.Click("Nạp ngay");
        player.WaitFor("1,100 ngọc");
    }

    [Fact]
    public void SelfMenuGiftcodeSendsTheNormalisedCodeForAPreview()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Click(Shown(player, t => t.text == name && t.y < 40)[0]);  // the player plate
        player.WaitFor("Nhập giftcode");
        Assert.Single(player.Screen(), t => t.text == "Nhập giftcode");  // the menu is drawn once
        player.Click("Nhập giftcode");
        player.WaitFor("Kiểm tra");
        player.TypeInto(0, "tet-2024");
        player.Click("Kiểm tra");
        Assert.True(GameServerProcess.Printed($"UDP {name}: GiftcodeIntent GiftcodeIntentPacket Code=\"TET-2024\" Confirm=False"));
    }

    [Fact]
    public void MinimapWorldMapTeleportsWithAStone()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        AskForRungTruc(player);
        player.WaitFor("Đá dịch chuyển: 1");
        player.Click("Dùng đá");
        // Rừng Trúc is node 1 of the first realm in worldmap.json.
        Assert.True(GameServerProcess.Printed(name + ": WorldTravelIntent WorldTravelIntentPacket Realm=0 Node=1 NpcKey="));
    }

    [Fact]
    public void WorldMapWalkHeadsForTheGateTowardsThePickedMap()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        var maps = MapCatalog.Parse(File.ReadAllText(Path.Combine(PlayerSession.Root(), "config", "maps.json")), "maps.json");
        string town = new[] { "LongThanh", "MaThanh" }.First(k => GameServerProcess.Printed(name + ": entered " + k + " ", 0));
        maps.TryGet(town, out MapDefinition home);
        MapGate gate = home.Gates().First(g => g.ToMap.Key == "RungTruc");
        AskForRungTruc(player);
        player.Click("Tới");
        player.WaitFor(gate.X + ", " + gate.Y);             // the minimap's coordinates
    }

    /// <summary>Opens the world map from the minimap and clicks Rừng Trúc's dot, a walk from either town.</summary>
    static void AskForRungTruc(PlayerSession player)
    {
        var place = player.Screen().First(t => Regex.IsMatch(t.text, @"^\d+, \d+$"));  // under the minimap
        player.Send(FormattableString.Invariant($"click {place.x} {place.y - 40}"));
        player.WaitFor("Bản đồ thế giới");
        // worldmap.json puts it at (512, 340) of the 1024×640 realm, which the window scales by 0.87 from (194, 95).
        player.Send("click 640 391");
        player.WaitFor("Chạy bộ tới Rừng Trúc");
    }

    [Fact]
    public void FoldRibbonHidesTheTopButtonsAndRemembersIt()
    {
        using var player = new PlayerSession();
        player.EnterNewCharacter();
        player.WaitFor("60, 50");                           // the entry point, under the minimap
        player.Click(player.Screen().First(t => t.text == "Ẩn"));
        player.WaitFor("Mở");
        Assert.DoesNotContain(player.Screen(), t => t.text is "Thư" or "Tin" or "BXH");
        Assert.Contains("\"melbedor.hud.topCollapsed\": 1", Prefs(player));
        player.Click(player.Screen().First(t => t.text == "Mở"));
        player.WaitFor("Thư");
    }

    [Fact]
    public void SettingsSwitchGraphicsToSavingAndKeepIt()
    {
        using var player = new PlayerSession();
        OpenSettings(player);
        player.Click(player.Screen().First(t => t.text == "Tiết kiệm"));
        player.WaitFor("Tiết kiệm  · đang dùng");
        player.WaitFor("Tiết kiệm: thế giới vẽ nửa độ phân giải");
        Assert.Contains("\"melbedor.gfx.saving\": 1", Prefs(player));
    }

    [Fact]
    public void SettingsLootPresetIsSavedToTheServer()
    {
        using var player = new PlayerSession();
        string name = OpenSettings(player);
        player.Send("click 932 680");                       // low on the window's scroll bar: to its end
        player.Click("Bán đồ Phổ Thông");
        player.WaitFor("Trong túi ");                        // what the bag holds that it would sell
        player.Click(player.Screen().First(t => t.text == "Lưu"));
        Assert.True(GameServerProcess.Printed($"UDP {name}: ApplyPickupFilter LootFilterIntentPacket Filter={{SellEquipment=1 "));
    }

    /// <summary>Opens the settings from the self menu; returns the character's name.</summary>
    static string OpenSettings(PlayerSession player)
    {
        string name = player.EnterNewCharacter();
        player.Click(Shown(player, t => t.text == name && t.y < 40)[0]);  // the player plate
        player.Click("Cài đặt");
        player.WaitFor("Đồ hoạ");
        return name;
    }

    /// <summary>Lets frames run until some texts match; returns them.</summary>
    static List<(string text, float x, float y, string kind)> Shown(PlayerSession player, Func<(string text, float x, float y, string kind), bool> match)
    {
        for (int i = 0; i < 100; i++)
        {
            var shown = player.Screen().Where(match).ToList();
            if (shown.Count > 0) return shown;
            player.Send("wait 0.2");
        }
        throw new TimeoutException("nothing matching showed");
    }

    static string Prefs(PlayerSession player) => File.ReadAllText(Path.Combine(player.DataFolder, "PlayerPrefs.json"));
}
