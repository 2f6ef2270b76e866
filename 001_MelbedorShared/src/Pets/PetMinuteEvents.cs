using System;

namespace Melbedor.Shared.Pets;

/// <summary>
/// What happened to a pet in one minute (PetLogic.Minute / AddLevelMinutes). Flags combine.
/// </summary>
[Flags]
public enum PetMinuteEvents
{
    None = 0,
    Hatched = 1 << 0,
    Fainted = 1 << 1,
    LevelUp = 1 << 2,

    /// <summary>A level up taught a skill.</summary>
    Learned = 1 << 3,

    /// <summary>Healthy long enough to earn a fighting point.</summary>
    FightPoint = 1 << 4,
}
