namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a zone change request did not happen.
/// </summary>
public enum TravelRejection : byte
{
    /// <summary>
    /// None is zero. The reasons count up from 1 in declaration order.
    /// </summary>
    None = 0,
    NoSuchZone,
    ZoneFull,
    OtherMap,
    SameZone,
    LevelTooLow,
    GateSealed,
    NeedTicket,

    NotFromHere,
    NoSuchPlace,
}
