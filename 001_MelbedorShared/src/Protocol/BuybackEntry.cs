namespace Melbedor.Shared.Protocol;

/// <summary>
/// One sold item the player can still buy back.
/// </summary>
public struct BuybackEntry
{
    /// <summary>Names the entry in a buy-back request.</summary>
    public ushort Id;

    public ItemKind Kind;
    public ushort ItemId;
    public ushort Quantity;
    public ushort Durability;
    public ushort Gems;

    /// <summary>A long, unlike the int prices of ShopEntry.</summary>
    public long Price;

    /// <summary>Time until the entry expires.</summary>
    public int SecondsLeft;
}
