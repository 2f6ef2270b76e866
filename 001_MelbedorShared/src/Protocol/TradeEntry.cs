/*
 * Describes one item placed in a trade offer: the bag slot it comes from, its catalog and id, and
 * its per-copy state.
 */
namespace Melbedor.Shared.Protocol;

/// <summary>
/// One entry in a trade offer.
/// </summary>
public struct TradeEntry
{
    public byte BagSlot;
    public ItemKind Kind;
    public ushort ItemId;

    public ushort Quantity;
    public ushort Durability;
    public ushort MaxDurability;
    /// <summary>
    /// Being an array, Holes is null in a default-constructed entry.
    /// </summary>
    public sbyte[] Holes;
    public ushort BloodyPveKills;
    public ushort BloodyPvpKills;
    public ushort EnhancePermille;
    public ushort ChippedPermille;
    public ushort SuccessPermille;
    public byte BloodyPveLevel;
    public byte BloodyPvpLevel;
    public byte BloodyMaxLevel;
}
