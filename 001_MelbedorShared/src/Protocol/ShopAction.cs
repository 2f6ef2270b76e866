namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a shop request asks for.
/// </summary>
public enum ShopAction : byte
{
    /// <summary>
    /// None is zero. The actions count up from 1 in declaration order.
    /// </summary>
    None = 0,
    Open,
    Buy,
    Sell,
    BuyBack,
    OpenExchange,
    Exchange,
}
