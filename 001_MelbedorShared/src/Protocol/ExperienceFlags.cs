using System;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// What an experience change did beyond filling the bar.
/// </summary>
[Flags]
public enum ExperienceFlags : byte
{
    /// <summary>
    /// A flags type, so bits combine. None means only the bar moved.
    /// </summary>
    None = 0,
    /// <summary>The character reached a new level with this change.</summary>
    LeveledUp = 1 << 0,
}
