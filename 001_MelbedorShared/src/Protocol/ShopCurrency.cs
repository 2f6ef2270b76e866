namespace Melbedor.Shared.Protocol;

/// <summary>
/// How a shop entry is paid for.
/// </summary>
public enum ShopCurrency : byte
{
    /// <summary>
    /// Gold is zero, so an unset currency reads as gold.
    /// </summary>
    Gold = 0,
    Gems = 1,
    Material = 2,
}
