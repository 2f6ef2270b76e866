namespace Melbedor.Shared.Protocol;

/// <summary>
/// A dungeon notice. The packet's Seconds is non-zero only for the kinds that carry a number.
/// </summary>
public enum DungeonNotice : byte
{
    NoSuchDungeon = 0,

    /// <summary>Not standing at the NPC who sends players in.</summary>
    TooFar,

    TooLow,
    NeedsParty,

    /// <summary>The party's instance is full.</summary>
    PartyFull,

    /// <summary>Party members are inside at the other difficulty.</summary>
    WrongDifficulty,

    /// <summary>No attempts left today at this difficulty.</summary>
    OutOfAttempts,

    Dead,

    /// <summary>Escorting; cannot enter.</summary>
    Busy,

    /// <summary>Seconds until the player is sent out of the dungeon.</summary>
    Cooldown,

    /// <summary>The gate stays closed until its guard is beaten.</summary>
    BossGateClosed,

    /// <summary>The dungeon has no hard mode.</summary>
    NoDifficulty,

    /// <summary>Every monster is beaten; Seconds carries the attempts left today.</summary>
    StageClear,

    /// <summary>An attempt is over; Seconds is the wait before the next one.</summary>
    AttemptDone,
}
