namespace Melbedor.Shared.Protocol;

/// <summary>
/// One thing a shopkeeper sells, after the server has worked out the price.
/// </summary>
public struct ShopEntry
{
    public ItemKind Kind;
    public ushort ItemId;

    /// <summary>How Price is paid.</summary>
    public ShopCurrency Currency;
    public int Price;

    /// <summary>
    /// GoldPrice is a separate field from Price, whatever Currency holds.
    /// </summary>
    public int GoldPrice;
}
