using Melbedor.Client.Simulation;
using Melbedor.Shared.Protocol;

namespace Melbedor.Tests;

public class CharacterSheetTests
{
    [Fact]
    public void DetailIsFoundForItsOwnSlotUntilInvalidated()
    {
        var sheet = new CharacterSheet();
        sheet.ApplyDetail(new ItemDetailPacket { Slot = 3, Equipped = false, Found = true, ItemId = 70 });
        sheet.ApplyDetail(new ItemDetailPacket { Slot = 1, Equipped = true, Found = true, ItemId = 12 });

        Assert.True(sheet.TryGetDetail(3, false, out var bagDetail));
        Assert.Equal(70, bagDetail.ItemId);
        Assert.True(sheet.TryGetDetail(1, true, out var wornDetail));
        Assert.Equal(12, wornDetail.ItemId);
        // A bag slot's detail is not a worn slot's of the same number, and the other way round.
        Assert.False(sheet.TryGetDetail(3, true, out _));
        Assert.False(sheet.TryGetDetail(1, false, out _));

        sheet.InvalidateDetail();

        Assert.False(sheet.TryGetDetail(3, false, out _));
        Assert.False(sheet.TryGetDetail(1, true, out _));
    }
}
