namespace Melbedor.Shared.Protocol;

/// <summary>
/// One row of the guild shop.
/// </summary>
public struct GuildShopEntry
{
    /// <summary>
    /// Refers to a goods id only. No ItemKind travels with the row.
    /// </summary>
    public ushort GoodsId;
    /// <summary>Fund spent.</summary>
    public int Price;
    /// <summary>The guild must have reached this level first.</summary>
    public byte NeedGuildLevel;
}
