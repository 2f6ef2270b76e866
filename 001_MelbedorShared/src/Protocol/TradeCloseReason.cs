namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a trade window closed.
/// </summary>
public enum TradeCloseReason : byte
{
    /// <summary>Swapped and carried out - the exchange is done.</summary>
    Completed = 0,

    /// <summary>One side walked away.</summary>
    Cancelled,

    /// <summary>Went offline or stopped being reachable.</summary>
    PartnerGone,

    /// <summary>Confirmed but the swap didn't go through.</summary>
    Failed,
}
