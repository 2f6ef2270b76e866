namespace Melbedor.Shared.Protocol;

/// <summary>
/// Whether a zone door will still take someone in.
/// </summary>
public enum ZoneDoorState : byte
{
    /// <summary>
    /// Unknown is zero, so an unset door state never reads as Open.
    /// </summary>
    Unknown = 0,
    Open,

    PartyOnly,

    /// <summary>Full for everyone</summary>
    Full,
}
