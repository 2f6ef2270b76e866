namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a protection request was refused.
/// </summary>
public enum PkRejection : byte
{
    /// <summary>
    /// None is zero. ForbiddenHere is 1, SameFaction 2, OwnEscort 3 and SameGuild 4.
    /// </summary>
    None = 0,

    /// <summary>Not allowed in this place.</summary>
    ForbiddenHere,

    /// <summary>Both sides belong to the same faction.</summary>
    SameFaction,

    OwnEscort,

    /// <summary>Both sides belong to the same guild.</summary>
    SameGuild,
}

/// <summary>
/// Protocol version, port, and connection constants.
/// </summary>
public static class ProtocolInfo
{
    /// <summary>
    /// Both client and server compile this file, so changing the number changes it on both sides.
    /// </summary>
    public const ushort Version = 91;
    /// <summary>
    /// Byte 0 of every packet holds the opcode, which leaves 1199 for the rest. DisconnectTimeoutMs
    /// below is 60000, which is one minute.
    /// </summary>
    public const int MaxPacketSize = 1200;

    /// <summary>Real loss of the link, distinct from deliberate quit.</summary>
    public const int DisconnectTimeoutMs = 60000;
}
