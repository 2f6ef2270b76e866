namespace Melbedor.Shared.Protocol;

/// <summary>
/// How a duel ended.
/// </summary>
public enum DuelEndReason : byte
{
    /// <summary>One side was beaten.</summary>
    Defeated = 0,

    /// <summary>One side surrendered.</summary>
    Forfeit,

    /// <summary>One side left the duel.</summary>
    Abandoned,

    /// <summary>The time allowance ran out.</summary>
    TimeUp,
}
