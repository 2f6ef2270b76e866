using Melbedor.Shared.Ids;
using Melbedor.Shared.Npcs;
using static Melbedor.Tests.GameServerProcess;

namespace Melbedor.Tests;

/// <summary>
/// The jobs that need what the stand-in sends any new character (the other players of its town, its
/// daily gifts, a pile of loot by the entry point) or the panels it opens on request (storage, shop,
/// the blacksmith's quote), played through the client; then, on a second stand-in whose new character
/// is level 20 with 1,000 gold (Data/standin-level20.json), the jobs behind the level gates; on a stand-in
/// of its own, a bag with a PIN set and unlocked (Data/standin-bag-unlocked.json). Each ends at what the
/// stand-in printed.
/// </summary>
public class StandInJobsTests
{
    [Fact]
    public void TradeAndDuelAreAskedOfASecondPlayerInView()
    {
        using var first = new PlayerSession();
        string firstName = first.EnterNewCharacter();
        var other = EnterTownOf(firstName);
        using var second = other.player;
        // Both step off the entry point, where the players of other tests stand.
        first.Send("click 400 339");                        // the ground west
        second.Send("click 880 180");                       // the ground north-east
        OpenMenuOn(second, firstName);
        second.Click("Giao dịch");
        Assert.True(Printed(other.name + ": TradeIntent TradeIntentPacket Action=Invite TargetName=\"" + firstName + "\""));

        OpenMenuOn(first, other.name);
        first.Click("Khiêu chiến");
        Assert.True(Printed(firstName + ": DuelIntent DuelIntentPacket Action=Invite TargetName=\"" + other.name + "\""));
    }

    [Fact]
    public void APartyInviteOpensTheInviteBoxWhoseAnswerIsSent()
    {
        using var first = new PlayerSession();
        string firstName = first.EnterNewCharacter();
        var other = EnterTownOf(firstName);
        using var second = other.player;
        first.Send("click 400 339");
        second.Send("click 880 180");
        OpenMenuOn(second, firstName);
        second.Click("Rủ / xin vào đội");
        Assert.True(Printed(other.name + ": PartyIntent PartyIntentPacket Action=Invite Target=\"" + firstName + "\""));
        first.WaitFor(other.name + " rủ bạn lập tổ đội");
        first.Send("move 640 540");                         // over the notice button above the chat
        first.WaitFor("Lời mời vào tổ đội");                // its tip: the invite is offered there too
        first.Click("Đồng ý");
        Assert.True(Printed(firstName + ": PartyIntent PartyIntentPacket Action=Accept"));
        first.Send("move 640 540");
        first.Send("wait 0.3");
        Assert.DoesNotContain(first.Screen(), t => t.text == "Lời mời vào tổ đội");
    }

    [Fact]
    public void TheAttendanceGiftIsClaimed()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        Still(player, t => t.text == "Quà");                // the first top-up's button, left of which the gifts sit
        player.Click(Still(player, t => t.text == "Điểm danh"));
        Assert.True(Printed(name + ": DailyGiftIntent DailyGiftIntentPacket Kind=Free"));
    }

    [Fact]
    public void APotionIsDepositedAtTheStorage()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        NpcJobsTests.TalkTo(player, NpcJobsTests.TownNpc(name, NpcFunction.Shop, n => n.Storage));
        player.Click("Kho đồ");
        player.WaitFor("Kho 1 / 50 ô");
        player.Click("Bình HP bé ×20");                     // bag slot 1, on the storage's bag side
        Assert.True(Printed(name + ": StorageIntent StorageIntentPacket Action=Deposit Slot=1 "));
    }

    [Fact]
    public void ThePileBesideTheEntryPointIsPickedUp()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Click("Nhặt");
        Assert.True(Printed(name + ": Pickup PickupIntentPacket PileId=1"));
    }

    [Fact]
    public void ABuyIsRefusedForGoldThenSent()
    {
        using var player = new PlayerSession(LevelledClient());
        string name = player.EnterNewCharacter();
        NpcJobsTests.TalkTo(player, NpcJobsTests.TownNpc(name, NpcFunction.Shop, n => n.Storage, PrintedByLevelled));
        player.Click("Mua bán");
        player.Click(player.WaitFor("Vật phẩm"));           // the goods, where the shelf has other groups too
        player.Click(Still(player, t => t.text == "Bình HP bé"));
        player.TypeInto(0, "");                             // the quantity, 1
        player.Send("key Backspace");
        player.Send("type 999");
        player.WaitFor("Giá: 9,990 vàng  — không đủ");
        Assert.Contains(player.Screen(), t => t.text == "Mua" && t.kind.EndsWith("+off"));
        player.Send("key Backspace");
        player.Send("key Backspace");
        player.WaitFor("Giá: 90 vàng");
        player.Click(Still(player, t => t.text == "Mua"));
        Assert.True(PrintedByLevelled(name + ": ShopIntent ShopIntentPacket Action=Buy Kind=Goods ItemId=1 BagSlot=0 Quantity=9 PayWith=Gold NpcKey="));
    }

    [Fact]
    public void ASaleOfTheSettingsIsBoughtBack()
    {
        using var player = new PlayerSession(LevelledClient());
        string name = player.EnterNewCharacter();
        NpcJobsTests.TalkTo(player, NpcJobsTests.TownNpc(name, NpcFunction.Shop, n => n.Key.StartsWith("ThanY"), PrintedByLevelled));
        player.Click("Mua bán");
        player.Click(player.WaitFor("Mua lại (1)"));        // the settings' buy-back list, one sale
        player.Click("Bình MP bé ×5");
        player.WaitFor("Giá: 15 vàng");
        player.Click(player.Screen().First(t => t.text == "Mua lại" && t.kind == "button"));
        Assert.True(PrintedByLevelled(name + ": ShopIntent ShopIntentPacket Action=BuyBack Kind=Goods ItemId=7 "));
    }

    [Fact]
    public void TheLeaderboardIsAskedFor()
    {
        using var player = new PlayerSession(LevelledClient());
        string name = player.EnterNewCharacter();
        player.Click("BXH");
        Assert.True(PrintedByLevelled(name + ": Leaderboard LeaderboardIntentPacket Board=Level Page=0"));
    }

    [Fact]
    public void TheDungeonEnvoySendsIntoHisDungeon()
    {
        using var player = new PlayerSession(LevelledClient());
        string name = player.EnterNewCharacter();
        NpcJobsTests.TalkTo(player, NpcJobsTests.TownNpc(name, NpcFunction.Dungeon, null, PrintedByLevelled));
        player.Click("Vào Hang Sói Vương (Dễ)");
        Assert.True(PrintedByLevelled(name + ": DungeonIntent DungeonIntentPacket DungeonId=1 Hard=False"));
    }

    [Fact]
    public void TheClassMasterAdvancesToAPickedRole()
    {
        using var player = new PlayerSession(LevelledClient());
        string name = player.EnterNewCharacter();
        NpcJobsTests.TalkTo(player, NpcJobsTests.TownNpc(name, NpcFunction.ClassAdvance, null, PrintedByLevelled));
        player.Click("Chuyển phái");
        player.WaitFor(" · cấp 20");
        var screen = player.Screen();
        var branch = screen[screen.FindIndex(t => t.text.EndsWith(" · cấp 20")) + 1];   // the first role offered
        player.Click(branch);
        var roles = IdCatalog.Build(File.ReadAllText(Path.Combine(PlayerSession.Root(), "config", "roles.json")));
        string key = roles.AllRoles().First(r => r.DisplayName == branch.text).Key;
        Assert.True(PrintedByLevelled(name + ": ClassAdvanceIntent ClassAdvanceIntentPacket Role=" + key));
    }

    // Meridians, storage, exchange

    [Fact]
    public void AMeridianNodeIsOpenedThenTheClassSwitchTried()
    {
        using var player = new PlayerSession(LevelledClient());
        string name = player.EnterNewCharacter();
        player.Send("key B");
        player.Click("Kinh Mạch");
        // Tier 1 of the first meridian is done: its next node, the first of tier 2, stands mid-picture
        // (under the middle of the first meridian's tab), its cost label to its right.
        var tab = player.WaitFor("Kim Cang Mạch · ");
        var cost = Still(player, t => t.text == "2 Nội Đan");
        player.Send(FormattableString.Invariant($"click {tab.x} {cost.y - 7.5f}"));
        Assert.True(PrintedByLevelled(name + ": ScriptureIntent ScriptureIntentPacket Action=OpenNode Meridian=0"));
        player.Send("key Escape");                          // opened again, it no longer waits for an answer
        player.Click("Kinh Mạch");
        player.Click("Dùng class ");
        Assert.True(PrintedByLevelled(name + ": ScriptureIntent ScriptureIntentPacket Action=Switch Meridian=0"));
    }

    [Fact]
    public void APotionIsWithdrawnFromTheStorage()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        NpcJobsTests.TalkTo(player, NpcJobsTests.TownNpc(name, NpcFunction.Shop, n => n.Storage));
        player.Click("Kho đồ");
        player.Click("Bình HP lớn ×10");                    // storage slot 0, from the settings
        Assert.True(Printed(name + ": StorageIntent StorageIntentPacket Action=Withdraw Slot=0 "));
    }

    [Fact]
    public void TheExchangeListsALegendaryPieceWhichIsExchangedForShards()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        NpcJobsTests.TalkTo(player, NpcJobsTests.TownNpc(name, NpcFunction.Shop, n => n.Exchange));
        player.Click("Đổi đồ");
        player.WaitFor(" — Đổi đồ");
        player.WaitFor("Lõi Đại Địa: 0");                   // the balance line names each material of goods.json
        player.Click("Kiếm sắt");                           // the legendary tier of the "Kiếm sắt" he sells
        player.WaitFor("Giá: 50 Mảnh Vỡ Địa Cầu");
        player.Click(player.Screen().First(t => t.text == "Đổi" && t.kind == "button"));
        Assert.True(Printed(name + ": ShopIntent ShopIntentPacket Action=Exchange Kind=Weapon ItemId=13 "));
    }

    // The blacksmith's quote: the worn weapon, at half its durability, on his bench; on the level-20
    // stand-in its first hole is empty and its second holds a tier-1 gem

    [Fact]
    public void TheWornWeaponIsQuotedRepairedDrilledAndAGemInlaidAndRemoved()
    {
        using var player = new PlayerSession(LevelledClient());
        string name = player.EnterNewCharacter();
        NpcJobsTests.TalkTo(player, NpcJobsTests.TownNpc(name, NpcFunction.Blacksmith, null, PrintedByLevelled));
        player.Click("Sửa đồ");
        player.WaitFor("Sửa hết — 1 vàng");                 // the quote the bench asks for as it opens
        player.Click(player.Screen().First(t => t.text is "Kiếm sắt" or "Trượng gỗ"));
        Assert.True(PrintedByLevelled(name + ": Blacksmith BlacksmithIntentPacket Action=Quote Slot=0 Equipped=True"));
        player.Click("Sửa — 1 vàng");
        Assert.True(PrintedByLevelled(name + ": Blacksmith BlacksmithIntentPacket Action=Repair Slot=0 Equipped=True"));

        player.Click("Phụ Ma");
        var worn = Still(player, t => t.text is "Kiếm sắt" or "Trượng gỗ");
        player.Click(worn);                                 // a double click puts it on the bench, and the stone
        player.Click(worn);
        var stone = player.WaitFor("Đá Đục Lỗ ×3");
        player.Click(stone);
        player.Click(stone);
        player.WaitFor("Đục lỗ 3");
        player.WaitFor("Tốn: 400 vàng");
        player.Click(player.Screen().First(t => t.text == "Đục lỗ" && t.kind == "text"));
        Assert.True(PrintedByLevelled(name + ": Blacksmith BlacksmithIntentPacket Action=DrillHole Slot=0 Equipped=True Hole=0 StoneId=90"));

        var gem = player.WaitFor("Ngọc Khảm ×3");          // on the bench, for the empty first hole
        player.Click(gem);
        player.Click(gem);
        player.WaitFor("Phụ ma lỗ 1");
        player.WaitFor("Tốn: 50 vàng");
        player.Click(player.Screen().Last(t => t.text == "Phụ Ma"));
        Assert.True(PrintedByLevelled(name + ": Blacksmith BlacksmithIntentPacket Action=InlayGem Slot=0 Equipped=True Hole=0 StoneId=91"));
        var screen = player.Screen();
        var second = screen.First(t => t.text == "2" && screen.Any(o => o.text == "1" && o.y == t.y && Math.Abs(t.x - o.x - 44) < 1));
        player.Send(FormattableString.Invariant($"click {second.x} {second.y - 26}"));   // the cell over its number
        player.WaitFor("Lỗ 2: ngọc mẻ");
        player.Click(player.Screen().Last(t => t.text == "Tháo"));
        Assert.True(PrintedByLevelled(name + ": Blacksmith BlacksmithIntentPacket Action=RemoveGem Slot=0 Equipped=True Hole=1 StoneId=0"));
    }

    [Fact]
    public void WithoutGoldTheRepairIsQuotedButNotSent()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        NpcJobsTests.TalkTo(player, NpcJobsTests.TownNpc(name, NpcFunction.Blacksmith));
        player.Click("Sửa đồ");
        player.WaitFor("Sửa hết — 1 vàng");
        player.Click(player.Screen().First(t => t.text is "Kiếm sắt" or "Trượng gỗ"));
        player.WaitFor("Tốn: 1 vàng — KHÔNG ĐỦ VÀNG");
        var repair = player.Screen().First(t => t.text == "Sửa — 1 vàng");
        Assert.EndsWith("+off", repair.kind);
        player.Click(repair);
        Assert.False(Printed(name + ": Blacksmith BlacksmithIntentPacket Action=Repair", 2));
    }

    /// <summary>
    /// Another player with a new character in the town of <paramref name="name"/>, the only players it
    /// sees; a new character's faction, and so its town, is drawn at random.
    /// </summary>
    static (PlayerSession player, string name) EnterTownOf(string name)
    {
        for (int tries = 0; tries < 10; tries++)
        {
            var player = new PlayerSession();
            string own = player.EnterNewCharacter();
            if (Town(own) == Town(name)) return (player, own);
            player.Dispose();
        }
        throw new InvalidOperationException("ten new characters in the other town");
    }

    static string Town(string name) => new[] { "LongThanh", "MaThanh" }.First(k => Printed(name + ": entered " + k + " ", 5));

    /// <summary>
    /// Clicks the nameplate of player <paramref name="name"/> once it stands still away from the own body,
    /// mid-screen, until the player menu opens on that name (another test's player may pass in front).
    /// </summary>
    static void OpenMenuOn(PlayerSession player, string name)
    {
        for (int tries = 0; tries < 5; tries++)
        {
            player.Click(Still(player, t => t.text == name && t.kind == "ugui" && Math.Abs(t.x - 640) > 80));
            player.Send("wait 0.5");
            if (player.Screen().Any(t => t.text == name && t.kind == "label")) return;
            player.Send("key Escape");
        }
        throw new TimeoutException("the player menu never opened on " + name);
    }

    /// <summary>A text that <paramref name="match"/> accepts, once it stands still on the screen.</summary>
    static (string text, float x, float y, string kind) Still(PlayerSession player, Func<(string text, float x, float y, string kind), bool> match)
    {
        (string text, float x, float y, string kind) last = default;
        for (int i = 0; i < 150; i++)
        {
            var now = player.Screen().FirstOrDefault(match);
            if (now.text != null && now == last) return now;
            last = now;
            player.Send("wait 0.2");
        }
        throw new TimeoutException("no such text stood still on the screen");
    }

    // Owned at login: titles, pets, mount, events, bag lock

    [Fact]
    public void TheTitleNotWornIsWorn()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Send("key B");
        player.Click("Danh Hiệu");
        player.Click("Hiệp Khách Hành Đạo");                // the settings' second title; the first is worn
        player.Click("Đeo danh hiệu");
        Assert.True(Printed(name + ": TitleIntent TitleIntentPacket Action=Select Title=2 "));
    }

    [Fact]
    public void TheTitleCardIsUsedFromTheBag()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Send("key B");
        player.Click("Thẻ danh hiệu T");                    // its name cut short in the bag cell
        player.Click("Dùng");
        Assert.True(Printed(name + ": UseItem UseItemIntentPacket BagSlot=15 GoodsId=62 Choice=0 Count=1"));
    }

    [Fact]
    public void TheYoungPetEvolves()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Send("key B");
        player.Click("Dị Thú");
        // The young pet's cell sits above its "Con" plate.
        var plate = Still(player, t => t.text == "Con");
        player.Send(FormattableString.Invariant($"click {plate.x} {plate.y - 36}"));
        player.Click(Still(player, t => t.text == "Tiến hoá"));    // the button, not the hint that names it
        Assert.True(Printed(name + ": PetIntent PetIntentPacket Action=Evolve PetId=2 "));
    }

    [Fact]
    public void TheAdultPetIsFedFromTheBag()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Send("key B");
        player.Click("Dị Thú");                             // opens on the carried battle pet
        player.Click("Cho ăn (10)");                        // its food, Đại Địa Tinh Hoa, in bag slot 14
        Assert.True(Printed(name + ": PetIntent PetIntentPacket Action=Feed PetId=3 Arg=0 BagSlot=14 "));
    }

    [Fact]
    public void KeyKRidesTheOwnedMount()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        Still(player, t => t.text == "Lên");                // the mount button, once the mount is known
        player.Send("key K");
        Assert.True(Printed(name + ": MountIntent MountIntentPacket Action=Ride Mount=0 "));
    }

    [Fact]
    public void TheEventRowOfItsNpcOpensTheEventPanelWhereABoxIsCrafted()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        // The settings' collect event is held by the Thần Y of each town.
        var thanY = NpcJobsTests.TownNpc(name, NpcFunction.Shop, n => n.Key.StartsWith("ThanY"));
        NpcJobsTests.TalkTo(player, thanY);
        // Within his reach, a press on his name opens the dialog and picks no row lying under it:
        // nothing is sent until a row is chosen.
        player.Click("Tạm biệt");
        var (x, y) = NpcJobsTests.Position(player.Screen());
        double dx = thanY.X + 2.5 - x, dy = thanY.Y - 0.6 - y;       // beside him, his name over the dialog's rows
        player.Send(FormattableString.Invariant($"click {640 + dx * 32} {339 - dy * 32}"));
        player.Click(Still(player, t => t.text == thanY.DisplayName && t.kind == "ugui"));
        player.WaitFor(thanY.Hello);
        player.Send("wait 1");
        Assert.DoesNotContain(player.Screen(), t => t.text.Contains("bạn đã chế"));
        Assert.False(Printed(name + ": ShopIntent", 0));
        player.Click("Sự kiện: Lá Phong Mùa Thu");
        player.WaitFor("bạn đã chế 0 hộp");
        Assert.Contains(player.Screen(), t => t.text == "Mua nguyên liệu");
        player.WaitFor("Lá Phong Đỏ: có 10 / cần 10");     // the ten of the bag
        player.Click("Chế 1 hộp");
        Assert.True(Printed(name + ": EventIntent EventIntentPacket Action=Craft EventId=2 GoodsId=0 Count=1 "));
    }

    [Fact]
    public void TheLockedBagIsUnlockedWithItsPin()
    {
        using var player = new PlayerSession(LevelledClient());
        string name = player.EnterNewCharacter();
        player.Send("key B");
        player.Click("🔒 Mở");
        player.WaitFor("Mở khoá rương");
        player.TypeInto(0, "135790");
        player.Click(player.Screen().Last(t => t.text == "Mở khoá"));
        Assert.True(PrintedByLevelled(name + ": BagLock BagLockIntentPacket Action=Unlock Password=\"135790\""));
    }

    [Fact]
    public void TheUnlockedBagsPinIsChanged()
    {
        var lines = new List<string>();
        var (server, client) = OwnServer("standin-bag-unlocked.json", lines);
        try
        {
            using var player = new PlayerSession(client);
            string name = player.EnterNewCharacter();
            player.Send("key B");
            player.Click(Still(player, t => t.text == "Khoá"));    // a PIN set and the bag unlocked
            player.WaitFor("Mật khẩu rương — đang mở");
            player.Click("Đổi mã");
            player.WaitFor("Đổi mật khẩu rương");
            player.TypeInto(0, "135790");
            player.TypeInto(1, "246801");
            player.TypeInto(2, "246801");
            player.Click(player.Screen().Last(t => t.text == "Đổi mã"));
            Assert.True(Printed(lines, name + ": BagLock BagLockIntentPacket Action=Change Password=\"135790\" NewPassword=\"246801\""));
        }
        finally { server.Kill(true); }
    }
}
