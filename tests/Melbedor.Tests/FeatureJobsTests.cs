namespace Melbedor.Tests;

/// <summary>
/// The feature windows of the world (news, ranking, titles, pets, mounts, books, skills, chaos,
/// exchange), played through the real client against the stand-in, whose new character is
/// level 1 with one skill on the bar and no gold or gems; the empty news, titles, pets and mounts
/// on the second stand-in (Data/standin-level20.json), whose character owns none and sees no event.
/// </summary>
public class FeatureJobsTests
{
    /// <summary>Lets frames run until a text that <paramref name="match"/> accepts is on the screen.</summary>
    static (string text, float x, float y, string kind) Shown(PlayerSession player, Func<(string text, float x, float y, string kind), bool> match)
    {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 30; player.Send("wait 0.2"))
            foreach (var shown in player.Screen())
                if (match(shown)) return shown;
        throw new TimeoutException("no such text showed");
    }

    [Fact]
    public void NewsButtonOpensNewsAndEventsWithNothingRunning()
    {
        using var player = new PlayerSession(GameServerProcess.LevelledClient());
        player.EnterNewCharacter();
        player.Click(Shown(player, t => t.text == "Tin"));
        player.WaitFor("Tin tức & sự kiện");
        player.WaitFor("Hiện chưa có sự kiện nào.");
    }

    [Fact]
    public void RankButtonBelowLevel15SaysTheBoardOpensAtLevel15()
    {
        using var player = new PlayerSession();
        player.EnterNewCharacter();
        player.Click(Shown(player, t => t.text == "BXH"));
        player.WaitFor("Cấp 15 mới xem được Bảng xếp hạng.");
    }

    [Fact]
    public void SheetTitlesButtonListsTheOwnedTitles()
    {
        using var player = new PlayerSession(GameServerProcess.LevelledClient());
        player.EnterNewCharacter();
        player.Send("key B");
        player.Click("Danh Hiệu");
        player.WaitFor("Bạn chưa có danh hiệu nào.");
    }

    [Fact]
    public void SheetPetsShowsWhatASpeciesNeedsToFuse()
    {
        using var player = new PlayerSession(GameServerProcess.LevelledClient());
        player.EnterNewCharacter();
        player.Send("key B");
        player.Click("Dị Thú");
        // The species' cell sits above its name.
        var name = player.WaitFor("Hồ Ly");
        player.Send(FormattableString.Invariant($"click {name.x} {name.y - 36}"));
        player.WaitFor("Chưa có");
        var screen = player.Screen();
        Assert.Contains(screen, t => t.text == "Mảnh");
        Assert.Contains(screen, t => t.text == "Dung Hợp" && t.kind.EndsWith("+off"));
    }

    [Fact]
    public void KeyKWithoutAMountSaysThereIsNone()
    {
        using var player = new PlayerSession(GameServerProcess.LevelledClient());
        player.EnterNewCharacter();
        player.Send("key K");
        player.WaitFor("Bạn chưa có toạ kỵ nào còn hạn");
    }

    [Fact]
    public void SheetHeavenlyBookSocketsTheBagsBookIntoThePickedSlot()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Send("key B");
        player.Click("Thiên Thư");
        player.Click("Ô 3");
        // The stand-in's book lies in bag slot 8; its cell sits above its "+1 điểm" caption.
        var caption = player.WaitFor("+1 điểm");
        player.Send(FormattableString.Invariant($"click {caption.x} {caption.y - 30}"));
        Assert.True(GameServerProcess.Printed(name + ": BookEquip BookIntentPacket Slot=2 BagSlot=8"));
    }

    [Fact]
    public void KeySShowsTheClassSkillsAndWhyOneCannotBeLearnedYet()
    {
        using var player = new PlayerSession();
        player.EnterNewCharacter();
        player.Send("key S");
        player.WaitFor("Điểm kỹ năng: 0");
        Assert.Contains(player.Screen(), t => t.text.StartsWith("1/"));     // the bar's skill, learned
        // Each base class's first skill has three levels (a warrior's is the one on its bar).
        player.Click(player.Screen().First(t => t.text.EndsWith("/3")));
        player.WaitFor("Học: 1 điểm · 100 tiền  —  thiếu 1 điểm kỹ năng");
        Assert.Contains(player.Screen(), t => t.text is "Học" or "Nâng cấp" && t.kind.EndsWith("+off"));
    }

    [Fact]
    public void ARenameCardFromTheBagAsksForTheNewName()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Send("key B");
        player.Click("Thẻ Đổi Tên");
        player.Click("Dùng");
        player.WaitFor("Thẻ Đổi Tên — nhập tên nhân vật mới");
        player.Send("type x");                              // before the current name, which the field starts with
        player.Click("Đổi tên");
        Assert.True(GameServerProcess.Printed($"UDP {name}: RenameIntent RenameIntentPacket Name=\"x{name}\""));
    }

    [Fact]
    public void KeyNOpensChaosAndAsksForTheFriendList()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Send("key N");
        player.WaitFor("Hỗn Độn Hư Không");
        Assert.True(GameServerProcess.Printed("UDP " + name + ": FriendIntent FriendIntentPacket Action=RequestList"));
        player.WaitFor("Lượt tìm hôm nay: 3 / 3");          // the stand-in's chaos state, from its settings
    }

    [Fact]
    public void GoldRowOpensTheExchangeWhichPricesGemsButWantsGems()
    {
        using var player = new PlayerSession();
        player.EnterNewCharacter();
        // The gold amount is the left one of the two amounts at the top right, by the minimap.
        player.Click(Shown(player, t => t.kind == "ugui" && t.x > 1000 && t.x < 1100 && t.y < 30));
        player.WaitFor("đang có 0 ngọc");
        player.Click(Shown(player, t => t.text == "1,000"));
        player.WaitFor("Nhận: 1,000,000 vàng");
        Assert.Contains(player.Screen(), t => t.text == "Đổi" && t.kind.EndsWith("+off"));
    }
}
