using System;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// The control states the player's effects put on it, sent with the effect list.
/// </summary>
[Flags]
public enum EffectStateFlags : byte
{
    None = 0,

    /// <summary>Can neither move nor act.</summary>
    Stunned = 1 << 0,

    /// <summary>Cannot move.</summary>
    Rooted = 1 << 1,

    /// <summary>Cannot cast skills.</summary>
    Silenced = 1 << 2,
}
