namespace Melbedor.Shared.Protocol;

/// <summary>
/// A goods id and how many of it, as in an event's crafting cost.
/// </summary>
public struct EventGoodsCount
{
    public ushort GoodsId;
    public ushort Count;
}
