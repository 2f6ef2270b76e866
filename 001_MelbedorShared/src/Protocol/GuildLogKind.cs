namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a guild log line records.
/// </summary>
public enum GuildLogKind : byte
{
    /// <summary>
    /// Starts at 1, so a zero byte names no log kind.
    /// </summary>
    Donate = 1,
    ShopBuy,
    Upgrade,
    Icon,
    WarRegister,
    WarResult,
}
