using System.Text.RegularExpressions;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Quests;

namespace Melbedor.Tests;

/// <summary>
/// The NPCs of the town a new character enters (its faction's): their dialog rows and what picking
/// one sends. The stand-in answers only the opening of a shop or the storage and the blacksmith's
/// quote, so each job ends at the request it printed.
/// </summary>
public class NpcJobsTests
{
    static readonly Lazy<(NpcCatalog Npcs, QuestCatalog Quests)> Config = new(() =>
    {
        string Text(string file) => File.ReadAllText(Path.Combine(PlayerSession.Root(), "config", file));
        var npcs = NpcCatalog.Parse(Text("npcs.json"), MapCatalog.Parse(Text("maps.json"), "maps.json"), "npcs.json");
        return (npcs, QuestCatalog.Parse(Text("quests.json"), npcs, null, "quests.json"));
    });

    /// <summary>
    /// The NPC offering <paramref name="function"/> in the town the stand-in (or the one whose lines
    /// <paramref name="printed"/> reads) put the character in.
    /// </summary>
    internal static NpcDefinition TownNpc(string name, NpcFunction function, Func<NpcDefinition, bool> also = null,
        Func<string, double, bool> printed = null) =>
        Config.Value.Npcs.All().Where(n => n.Offers(function) && (also == null || also(n)))
            .First(n => (printed ?? ((text, seconds) => GameServerProcess.Printed(text, seconds)))(name + ": entered " + n.MapKey + " ", 0));

    /// <summary>
    /// Clicks the ground toward a spot eight steps short of the NPC (from the position shown under the
    /// minimap) until its label is well on screen and still, with the NPC five or more steps away; then
    /// clicks the label, which walks the rest of the way and opens the dialog on arrival.
    /// The label and greeting looked for are the NPC's own unless <paramref name="shownName"/> and
    /// <paramref name="shownHello"/> are given (as translated).
    /// </summary>
    internal static void TalkTo(PlayerSession player, NpcDefinition npc, string shownName = null, string shownHello = null)
    {
        (string text, float x, float y, string kind) last = default;
        for (int step = 0; step < 60; step++)
        {
            var screen = player.Screen();
            var (x0, y0) = Position(screen);
            double dx = npc.X - x0, dy = npc.Y - y0, far = Math.Sqrt(dx * dx + dy * dy);
            var label = screen.FirstOrDefault(t => t.text == (shownName ?? npc.DisplayName) && t.kind == "ugui");
            if (far >= 5 && label.text != null && label.x is >= 240 and <= 960 && label.y is >= 60 and <= 540)
            {
                if (label == last)
                {
                    player.Click(label);
                    player.WaitFor(shownHello ?? npc.Hello);
                    return;
                }
                last = label;
                player.Send("wait 0.2");
                continue;
            }
            double part = (far - 8) / Math.Max(far, 0.1);
            float x = Math.Clamp(640f + (float)(dx * part) * 32f, 240f, 960f);
            float y = Math.Clamp(339f - (float)(dy * part) * 32f, 140f, 540f);
            player.Send(FormattableString.Invariant($"click {x} {y}"));
            player.Send("wait 1");
        }
        throw new TimeoutException(npc.DisplayName + " never came on screen");
    }

    /// <summary>The own position, as shown under the minimap.</summary>
    internal static (int x, int y) Position(List<(string text, float x, float y, string kind)> screen)
    {
        string[] at = screen.First(t => Regex.IsMatch(t.text, @"^\d+, \d+$")).text.Split(", ");
        return (int.Parse(at[0]), int.Parse(at[1]));
    }

    [Fact]
    public void ClickingAShopkeeperWalksThereAndOpensHisDialog()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        NpcDefinition npc = TownNpc(name, NpcFunction.Shop, n => n.Storage);
        TalkTo(player, npc);                                // on screen, a dozen steps away
        var dialog = player.Screen();
        Assert.Contains(dialog, t => t.text == "Kho đồ" && t.kind == "text");
        Assert.Contains(dialog, t => t.text == "Mua bán" && t.kind == "text");

        player.Click("Tạm biệt");
        Assert.DoesNotContain(player.Screen(), t => t.text == npc.Hello);
    }

    [Fact]
    public void TheShopkeepersStorageRowAsksToOpenTheStorage()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        NpcDefinition npc = TownNpc(name, NpcFunction.Shop, n => n.Storage);
        TalkTo(player, npc);
        player.Click("Kho đồ");
        Assert.True(GameServerProcess.Printed($"UDP {name}: StorageIntent StorageIntentPacket Action=Open Slot=0 Quantity=0 NpcKey=\"{npc.Key}\""));
    }

    [Fact]
    public void BuyAndExchangeAtATraderAskForHisShelves()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        NpcDefinition npc = TownNpc(name, NpcFunction.Shop, n => n.Exchange);
        TalkTo(player, npc);
        player.Click("Mua bán");
        Assert.True(GameServerProcess.Printed(name + ": ShopIntent ShopIntentPacket Action=Open Kind=Goods ItemId=0 BagSlot=0 Quantity=1 PayWith=Gold NpcKey=\"" + npc.Key + "\""));
        player.WaitFor(npc.DisplayName + " — Mua bán");     // the stand-in sends his shelves
        player.Send("key Escape");

        TalkTo(player, npc);
        player.Click("Đổi đồ");
        Assert.True(GameServerProcess.Printed(name + ": ShopIntent ShopIntentPacket Action=OpenExchange Kind=Goods ItemId=0 BagSlot=0 Quantity=1 PayWith=Gold NpcKey=\"" + npc.Key + "\""));
    }

    [Fact]
    public void TheBlacksmithOpensHisRepairBenchAndAsksForPrices()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        TalkTo(player, TownNpc(name, NpcFunction.Blacksmith));
        player.Click("Sửa đồ");
        player.WaitFor("Sửa hết");                          // "… đồ đang mặc", or its price once quoted
        Assert.True(GameServerProcess.Printed(name + ": Blacksmith BlacksmithIntentPacket Action=Quote Slot=0 Equipped=False"));
    }

    [Fact]
    public void AQuestFromTheLogIsWalkedToAndAcceptedAtItsGiver()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        QuestDefinition quest = Config.Value.Quests.AtNpc(TownNpc(name, NpcFunction.Quest).Key).First(q => q.NeedLevel == 1);
        player.Send("key L");
        player.Click("Chưa nhận (");
        var row = player.WaitFor("! " + quest.DisplayName + "  (cấp 1)");
        player.Click(player.Screen().Where(t => t.text == "Đi tới").MinBy(t => Math.Abs(t.y - row.y)));
        player.WaitFor("Tạm biệt");
        player.Click("! " + quest.DisplayName);
        player.WaitFor("Nhận nhiệm vụ");
        Assert.Contains(player.Screen(), t => t.text == "Kiếm sắt" && t.kind == "label");   // a reward to choose, by name
        player.Click("Nhận nhiệm vụ");
        Assert.True(GameServerProcess.Printed(name + ": QuestIntent QuestIntentPacket Action=Accept QuestId=" + quest.Id + " "));
    }

    [Fact]
    public void TheDungeonEnvoyListsHisDungeonLockedBelowItsLevel()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        TalkTo(player, TownNpc(name, NpcFunction.Dungeon));
        var dialog = player.Screen();
        Assert.Contains(dialog, t => t.text == "Vào Hang Sói Vương (Dễ)" && t.kind == "text+off");
        Assert.Contains(dialog, t => t.text == "Cần đạt cấp 8.");
    }

    [Fact]
    public void AnsweringTheTeachersQuestionsStartsAQuizAtHim()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        NpcDefinition npc = TownNpc(name, NpcFunction.Quiz);
        TalkTo(player, npc);
        player.Click("Trả lời câu hỏi");
        Assert.True(GameServerProcess.Printed(name + ": QuizIntent QuizIntentPacket Action=Start NpcKey=\"" + npc.Key + "\""));
    }

    [Fact]
    public void TheClassMasterRefusesALevelOneCharacter()
    {
        using var player = new PlayerSession();
        string name = player.EnterNewCharacter();
        TalkTo(player, TownNpc(name, NpcFunction.ClassAdvance));
        var dialog = player.Screen();
        Assert.Contains(dialog, t => t.text == "Chuyển phái" && t.kind == "text+off");
        Assert.Contains(dialog, t => t.text == "Cần đạt cấp 10.");
    }
}
