namespace Melbedor.Shared.Protocol;

/// <summary>
/// A request for a live event; the result echoes it.
/// </summary>
public enum EventAction : byte
{
    /// <summary>Crafts boxes from the event's cost (at most EventRules.MaxCraftPerIntent).</summary>
    Craft = 0,

    /// <summary>Buys from the event shop (at most EventRules.MaxBuyPerIntent).</summary>
    BuyGoods,
}
