namespace Melbedor.Shared.Protocol;

/// <summary>
/// What kind of event a running admin event is.
/// </summary>
public enum LiveEventType : byte
{
    /// <summary>
    /// Unknown is zero, so an unset type never names a real event.
    /// </summary>
    Unknown = 0,
    /// <summary>Everyone gains more experience - MultiplierPercent is the rate.</summary>
    ExperienceRate = 1,

    CollectExchange = 2,

    /// <summary>Chase the highest level.</summary>
    LevelRace = 3,

    PowerRace = 4,

    TopUpGift = 5,

    TopUpStreak = 6,
}
