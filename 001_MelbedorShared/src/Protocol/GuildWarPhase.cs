namespace Melbedor.Shared.Protocol;

/// <summary>
/// Whether a guild war arena is open.
/// </summary>
public enum GuildWarPhase : byte
{
    /// <summary>
    /// No member takes the value 1. A 1 still casts to this type without error.
    /// </summary>
    Closed = 0,
    Fighting = 2,
}
