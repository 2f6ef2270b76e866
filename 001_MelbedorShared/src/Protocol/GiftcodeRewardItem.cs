namespace Melbedor.Shared.Protocol;

/// <summary>
/// One item inside a giftcode reward.
/// </summary>
public struct GiftcodeRewardItem
{
    /// <summary>
    /// Carries no ItemKind. Quantity tops out at 65535.
    /// </summary>
    public ushort GoodsId;
    public ushort Quantity;
}
