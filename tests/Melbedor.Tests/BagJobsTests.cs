using static Melbedor.Tests.GameServerProcess;

namespace Melbedor.Tests;

/// <summary>
/// The bag and character sheet, played through the real client against the stand-in, whose starting
/// bag holds an armour piece (slot 0), 20 "Bình HP bé" (1), 20 "Bình MP bé" (2), 3 "Rương Tân Thủ" (3)
/// and the legendary "Thần …" weapon (4), with the starter weapon worn in slot 0 and no bag PIN set.
/// The stand-in applies nothing, so each job is checked at the request it receives.
/// </summary>
public class BagJobsTests
{
    /// <summary>Enters the world and opens the sheet with B.</summary>
    static string OpenBag(PlayerSession player)
    {
        string name = player.EnterNewCharacter();
        player.Send("key B");
        // Waiting for the sheet's title makes sure the sheet is on screen before any click.
        player.WaitFor("Túi đồ");
        return name;
    }

    [Fact]
    public void UsingAStackOfChestsAsksHowManyAndSendsTheCount()
    {
        using var player = new PlayerSession();
        string name = OpenBag(player);
        player.Click("Rương Tân Thủ ×3");
        player.Click("Dùng");
        player.WaitFor("Rương Tân Thủ — dùng bao nhiêu?");
        player.Click("Tối đa");
        // Picks the element whose text is exactly "OK" and clicks it.
        player.Click(player.Screen().First(t => t.text == "OK"));
        // Count=3: "Tối đa" chose the whole stack of three chests in slot 3.
        Assert.True(Printed($"UDP {name}: UseItem UseItemIntentPacket BagSlot=3 GoodsId=10 Choice=0 Count=3"));
    }

    [Fact]
    public void EquipTakeOffAndDropFromTheSheet()
    {
        using var player = new PlayerSession();
        string name = OpenBag(player);
        player.Click("Mũ ");
        player.Click("Trang bị");
        Assert.True(Printed($"UDP {name}: EquipItem EquipIntentPacket BagSlot=0"));
        // The worn starter weapon may carry either of two names, so both are accepted.
        player.Click(player.Screen().First(t => t.text is "Kiếm sắt" or "Trượng gỗ"));
        player.Click("Tháo");
        Assert.True(Printed($"UDP {name}: UnequipItem UnequipIntentPacket EquipSlot=0"));
        player.Click("Bình MP bé ×20");
        player.Click("Bỏ…");
        player.Click("BỎ HẲN");
        // Dropping outright sends the whole stack of 20 from slot 2.
        Assert.True(Printed($"UDP {name}: DropItem DropItemIntentPacket BagSlot=2 Quantity=20"));
    }

    [Fact]
    public void SplitDragSortAndBuyASlot()
    {
        using var player = new PlayerSession();
        string name = OpenBag(player);
        player.Click("Bình HP bé ×20");
        player.Click("Tách…");
        player.Click("Tách 10");
        Assert.True(Printed($"UDP {name}: SplitBagIntent SplitBagIntentPacket Slot=1 Quantity=10"));
        // Slot 2's potions dragged onto slot 5, the empty cell at the end of the first row.
        var from = player.WaitFor("Bình MP bé ×20");
        // Invariant formatting keeps a '.' decimal point in the coordinates whatever the machine's
        // culture.
        player.Send(FormattableString.Invariant($"down {from.x} {from.y}"));
        player.Send(FormattableString.Invariant($"move {from.x + 150} {from.y}"));
        player.Send(FormattableString.Invariant($"up {from.x + 150} {from.y}"));
        Assert.True(Printed($"UDP {name}: SwapBagIntent SwapBagIntentPacket From=2 To=5"));
        player.Click("Sắp xếp");
        Assert.True(Printed($"UDP {name}: SortBag (0 bytes)"));
        // The first locked cell, past the 30 open ones, is the one for sale.
        player.Click(player.Screen().First(t => t.text.StartsWith("🔒") && t.kind == "button"));
        Assert.True(Printed($"UDP {name}: BuyBagSlot (0 bytes)"));
    }

    [Fact]
    public void TheLegendaryWeaponsPopupComparesItWithTheWornWeapon()
    {
        using var player = new PlayerSession();
        OpenBag(player);
        player.Click("Thần ");
        // The worn weapon's name is read off the screen, so the popup text can be matched
        // whichever starter weapon it is.
        string worn = player.Screen().First(t => t.text is "Kiếm sắt" or "Trượng gỗ").text;
        player.WaitFor(" với " + worn + " đang mặc");
    }

    [Fact]
    public void DismantleTheLegendaryWeaponAfterConfirming()
    {
        using var player = new PlayerSession();
        string name = OpenBag(player);
        player.Click("Thần ");
        player.Click("Phân giải…");
        player.Click("PHÂN GIẢI +");
        // Bag slot 4, not worn: the legendary's place in the starting bag.
        Assert.True(Printed($"UDP {name}: Blacksmith BlacksmithIntentPacket Action=Dismantle Slot=4 Equipped=False"));
    }

    [Fact]
    public void SetABagPinTypedTwice()
    {
        using var player = new PlayerSession();
        string name = OpenBag(player);
        player.Click("Đặt mã");
        player.WaitFor("Đặt mật khẩu rương");
        player.TypeInto(0, "135790");
        // The same PIN goes into both fields; the second is the confirmation.
        player.TypeInto(1, "135790");
        // The dialog's own "Đặt mã" button comes after the sheet's button of the same name, so
        // Last picks it.
        player.Click(player.Screen().Last(t => t.text == "Đặt mã"));
        // No PIN was set, so the old password is empty.
        Assert.True(Printed($"UDP {name}: BagLock BagLockIntentPacket Action=Set Password=\"\" NewPassword=\"135790\""));
    }

    [Fact]
    public void OpeningTheBagAsksEveryItemsDetailAndTheTooltipShowsItsTableStats()
    {
        using var player = new PlayerSession();
        string name = OpenBag(player);
        // The worn weapon is asked for with Equipped=True, then each of the five bag slots 0 to 4
        // with Equipped=False.
        Assert.True(Printed($"UDP {name}: RequestItemDetail RequestItemDetailPacket Slot=0 Equipped=True"));
        for (int slot = 0; slot < 5; slot++)
            Assert.True(Printed($"UDP {name}: RequestItemDetail RequestItemDetailPacket Slot={slot} Equipped=False"));
        player.Click("Bình HP bé ×20");
        player.WaitFor("Hồi 200 máu.");
        player.WaitFor("Thuốc hồi · Phổ Thông · ×20");
    }

    [Fact]
    public void ShowOffAnItemInWorldChat()
    {
        using var player = new PlayerSession();
        string name = OpenBag(player);
        // The item's full name is read back, so the chat line can be matched exactly inside 『』.
        string item = player.WaitFor("Mũ ").text;
        player.Click(item);
        player.Click("Khoe");
        Assert.True(Printed($"UDP {name}: chat World \"『{item}』\""));
        // B closes the sheet again before the chat line is waited for.
        player.Send("key B");
        player.WaitFor($"[Thế giới] {name}: 『{item}』");
    }

    [Fact]
    public void KeyBOpensTheSheetWithStatsWornGearAndBagAndClosesIt()
    {
        using var player = new PlayerSession();
        player.EnterNewCharacter();
        player.Send("key B");
        player.WaitFor("Công  5–8");
        var screen = player.Screen();
        Assert.Contains(screen, t => t.text is "Kiếm sắt" or "Trượng gỗ");
        Assert.Contains(screen, t => t.text == "Túi đang chứa 18/30");
        Assert.Contains(screen, t => t.text.StartsWith("Thần ") && t.kind == "button");
        player.Send("key B");
        // The short wait lets frames run, so the closed sheet is gone from the next screen.
        player.Send("wait 0.3");
        Assert.DoesNotContain(player.Screen(), t => t.text == "Túi đồ");
    }
}
