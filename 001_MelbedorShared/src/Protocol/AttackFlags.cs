using System;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// What happened on one hit, beyond the damage number. Travels as one byte.
/// </summary>
[Flags]
public enum AttackFlags : byte
{
    /// <summary>A plain hit.</summary>
    None = 0,
    Critical = 1 << 0,
    Crit = Critical,

    /// <summary>The target dodged: no damage.</summary>
    Missed = 1 << 1,
    Dodged = Missed,
    Miss = Missed,

    /// <summary>The hit brought the target to 0 HP.</summary>
    Killed = 1 << 2,
}
