using System.Diagnostics;
using System.Text.RegularExpressions;
using Melbedor.Client.View.Framework;

namespace Melbedor.Tests;

/// <summary>
/// The player's jobs in the world, played through the client against the stand-in, which puts six
/// monsters of monsters.json three steps around the map's entry point: entity 100000, a "Sói Hoang",
/// stands east of it.
/// </summary>
public class WorldJobsTests
{
    [Fact]
    public void ArrowKeysAndAClickOnTheGroundWalkTheCharacter()
    {
        using var player = new PlayerSession();
        player.EnterNewCharacter();
        var start = WaitForPlace(player, _ => true);
        for (int i = 0; i < 10; i++) player.Send("key UpArrow");
        var keyed = WaitForPlace(player, p => p.y >= start.y + 1);
        Assert.Equal(start.x, keyed.x);

        player.Send("click 950 400");                       // the ground east of the character
        WaitForPlace(player, p => p.x >= keyed.x + 8);
    }

    [Fact]
    public void OnAHandheldScreenADragFromTheJoystickRingWalksTheCharacter()
    {
        // 400 pixels high at the player's 96 dpi is a handheld screen, so the touch controls show.
        using var player = new PlayerSession(size: "800x400");
        player.EnterNewCharacter();
        var start = WaitForPlace(player, _ => true);
        player.WaitFor("Đang làm");                         // the quest tracker shows on it too
        UnityEngine.Screen.SetResolution(800, 400, false);
        var ring = HudLayout.JoystickRing(HudLayout.Safe).center * UiScale.Factor;
        player.Send(FormattableString.Invariant($"down {ring.x} {ring.y}"));
        player.Send(FormattableString.Invariant($"move {ring.x} {ring.y - 40}"));
        WaitForPlace(player, p => p.y >= start.y + 1);
        player.Send(FormattableString.Invariant($"up {ring.x} {ring.y - 40}"));
    }

    [Fact]
    public void AfterTheLinkIsLostAndBackTheWorldShowsAgain()
    {
        var (server, client) = GameServerProcess.OwnServer();
        try
        {
            using var player = new PlayerSession(client);
            string name = player.EnterNewCharacter();
            Process.Start("kill", "-STOP " + server.Id).WaitForExit();   // the link goes silent
            player.WaitFor("Mất kết nối");
            player.WaitFor(" (lần 1/");                     // the retry line, with its attempt count
            Process.Start("kill", "-CONT " + server.Id).WaitForExit();
            player.WaitFor("Đã nối lại — ");
            player.Send("key F1");
            player.WaitFor("entity: 7 · ");                 // itself and the six monsters, sent again
            Assert.Contains(player.Screen(), t => t.text == name && t.kind == "ugui");
        }
        finally { server.Kill(true); }
    }

    [Fact]
    public void ClickingAMonstersNameplateAndPressingTabTargetIt()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Click(EastMonster(player));
        Assert.True(GameServerProcess.Printed($"UDP {name}: WatchEffectsIntent WatchEffectsIntentPacket EntityId=100000"));

        player.Send("key Tab");                             // locks the target
        player.Send("key Tab");                             // and moves it on to the next nearest monster
        player.Send("key F1");
        string target = Regex.Match(player.WaitFor("mục tiêu: ").text, @"mục tiêu: (\d+)").Groups[1].Value;
        Assert.NotEqual("100000", target);
        Assert.True(GameServerProcess.Printed($"UDP {name}: WatchEffectsIntent WatchEffectsIntentPacket EntityId={target}"));
    }

    [Fact]
    public void SpaceAttacksTheTargetedMonster()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Click(EastMonster(player));
        player.Send("key Space");
        Assert.True(GameServerProcess.Printed($"UDP {name}: AttackIntent AttackIntentPacket Tick=0 TargetEntityId=100000 ComboIndex=0"));
    }

    [Fact]
    public void Key1CastsTheBarsFirstSkillAtTheTarget()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Click(EastMonster(player));
        player.Send("key Alpha1");
        // The stand-in puts the base class's last enemy skill on slot 0: "Chém Mạnh" (1) or "Băng Tiễn" (12).
        Assert.True(GameServerProcess.Printed($"UDP {name}: UseSkillIntent UseSkillIntentPacket SkillId="));
        Assert.True(GameServerProcess.Printed($"UDP {name}: UseSkillIntent UseSkillIntentPacket SkillId=1 TargetEntityId=100000", 0)
                    || GameServerProcess.Printed($"UDP {name}: UseSkillIntent UseSkillIntentPacket SkillId=12 TargetEntityId=100000", 0));
    }

    [Fact]
    public void DoubleClickingAMonsterFightsItOnItsOwn()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        // Two clicks within the client's 0.35 s; a loaded machine may stretch them apart, so try again.
        for (int i = 0; i < 5 && !player.Screen().Any(t => t.text.Contains("TỰ ĐÁNH")); i++)
        {
            var monster = EastMonster(player);
            player.Click(monster);
            player.Click(monster);
            player.Send("wait 0.5");
        }
        player.WaitFor("TỰ ĐÁNH");
        Assert.True(GameServerProcess.Printed($"UDP {name}: AttackIntent AttackIntentPacket Tick=0 TargetEntityId=100000 ComboIndex=0"));
    }

    [Fact]
    public void DAndFDrinkAnHpAndAnMpPotion()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        player.Send("key D");
        // The stand-in's starting bag holds "Bình HP bé" (goods 1) in slot 1 and "Bình MP bé" (goods 2) in slot 2.
        Assert.True(GameServerProcess.Printed($"UDP {name}: UseItem UseItemIntentPacket BagSlot=1 GoodsId=1 Choice=0 Count=1"));
        player.Send("key F");
        Assert.True(GameServerProcess.Printed($"UDP {name}: UseItem UseItemIntentPacket BagSlot=2 GoodsId=2 Choice=0 Count=1"));
    }

    [Fact]
    public void F1ShowsTheRoundTripOfThePingAndTheEntities()
    {
        using var player = new PlayerSession();
        player.EnterNewCharacter();
        Assert.DoesNotContain(player.Screen(), t => t.text.StartsWith("entity: "));
        player.Send("key F1");
        Assert.Matches(@"^\d+ ms  ·  \d+\.\d KB/s$", player.WaitFor(" ms  ·  ").text);
        // Itself, six monsters and the other players in its town.
        Assert.Matches(@"^entity: ([7-9]|\d\d) · của tôi: \d+ · mục tiêu: \d+ · nối: True · rtt: \d+ms", player.WaitFor("entity: ").text);
    }

    /// <summary>The nameplate of entity 100000, the rightmost "Sói Hoang" once all six monsters show.</summary>
    /// <summary>The nameplate of the wolf east of the entry, once it stands still on the screen.</summary>
    static (string text, float x, float y, string kind) EastMonster(PlayerSession player)
    {
        player.WaitFor("Sói Vương");
        var last = player.Screen().Where(t => t.text == "Sói Hoang").MaxBy(t => t.x);
        for (int i = 0; i < 50; i++)
        {
            player.Send("wait 0.2");
            var now = player.Screen().Where(t => t.text == "Sói Hoang").MaxBy(t => t.x);
            if (now == last) return now;
            last = now;
        }
        return last;
    }

    /// <summary>Lets frames run until the minimap's "x, y" of the character satisfies <paramref name="reached"/>.</summary>
    static (int x, int y) WaitForPlace(PlayerSession player, Func<(int x, int y), bool> reached)
    {
        for (int i = 0; i < 100; i++)
        {
            foreach (var shown in player.Screen())
            {
                var place = Regex.Match(shown.text, @"^(\d+), (\d+)$");
                if (!place.Success) continue;
                var at = (int.Parse(place.Groups[1].Value), int.Parse(place.Groups[2].Value));
                if (reached(at)) return at;
            }
            player.Send("wait 0.2");
        }
        throw new TimeoutException("the character never got there");
    }
}
