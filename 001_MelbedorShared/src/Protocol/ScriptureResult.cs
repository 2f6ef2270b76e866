namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a scripture request did what it did.
/// </summary>
public enum ScriptureResult : byte
{
    /// <summary>Carries the state back.</summary>
    State = 0,
    /// <summary>
    /// State is zero and Ok is 1, so success is not the zero value here.
    /// </summary>
    Ok,

    /// <summary>The path is not for this character's class.</summary>
    Unavailable,

    LevelTooLow,
    Finished,

    LeadExceeded,

    NotEnoughCores,

    NotEnoughBooks,

    UnknownMeridian,

    /// <summary>Switching to a meridian that was never opened.</summary>
    NotUnlocked,

    SameClass,
    InCombat,
    OnCooldown,
    BagFull,
    Dead,
    Busy,
    Failed
}
