namespace Melbedor.Shared.Protocol;

/// <summary>
/// Result of a gold-for-gems exchange request.
/// </summary>
public enum ExchangeResult : byte
{
    /// <summary>
    /// Ok is zero. At the ceiling, 100000 gems times 1000 is 100,000,000 gold.
    /// </summary>
    Ok = 0,
    NotEnoughGems,
    BadAmount,
    Dead,
}

/// <summary>
/// The exchange rate and ceiling.
/// </summary>
public static class ExchangeRules
{
    /// <summary>1 gem = 1000 gold.</summary>
    public const long GoldPerGem = 1000;

    /// <summary>The most gems one request may ask for.</summary>
    public const int MaxGemsPerExchange = 100000;
}
