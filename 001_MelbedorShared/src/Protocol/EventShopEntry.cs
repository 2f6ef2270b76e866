namespace Melbedor.Shared.Protocol;

/// <summary>
/// One line an event shop keeper stocks.
/// </summary>
public struct EventShopEntry
{
    /// <summary>
    /// Carries no ItemKind, so the id alone identifies what is sold.
    /// </summary>
    public ushort GoodsId;

    /// <summary>Price in gems.</summary>
    public int Gems;
}
