namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a revive request asks for.
/// </summary>
public enum ReviveChoice : byte
{
    /// <summary>Just re-check the timer.</summary>
    Wait = 0,

    /// <summary>At the spot of death.</summary>
    InPlace,
    /// <summary>
    /// Town is 2. Wait, at zero, is what an unset choice sends.
    /// </summary>
    Town,
}

/// <summary>
/// What came of a revive request.
/// </summary>
public enum ReviveOutcome : byte
{
    /// <summary>Still within the wait - nothing changed.</summary>
    Waiting = 0,

    /// <summary>Alive again.</summary>
    Revived,

    /// <summary>
    /// NotHere is pinned to 3 and NotEnoughGems to 2, so the declaration order differs from the
    /// value order.
    /// </summary>
    NotHere = 3,
    NotEnoughGems = 2,

    /// <summary>Wasn't dead to begin with - the client's view had gone stale.</summary>
    NotDead = 4,

    /// <summary>
    /// Failed follows NotDead, so it is 5.
    /// </summary>
    Failed,
}

/// <summary>
/// Tuning for revive prices and wait.
/// </summary>
public static class ReviveRules
{
    /// <summary>Gems an in-place revive costs.</summary>
    public const int InPlaceGemCost = 20;
}
