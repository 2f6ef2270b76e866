namespace Melbedor.Shared.Protocol;

/// <summary>
/// Which ranking a board shows.
/// </summary>
public enum LeaderboardBoard : byte
{
    /// <summary>Global Level - level then experience.</summary>
    Level = 0,

    /// <summary>Global Strength.</summary>
    CombatPower = 1,

    /// <summary>Global Enhance - most enhanced worn piece.</summary>
    Enhance = 2,

    /// <summary>Global BossKills.</summary>
    BossKills = 3,

    /// <summary>Global PvpWins.</summary>
    PvpWins = 4,

    /// <summary>Guild board.</summary>
    Guild = 5,

    /// <summary>Global World Boss kills.</summary>
    WorldBossKills = 6,

    /// <summary>Global dungeon boss kills.</summary>
    DungeonBosses = 7,
}
