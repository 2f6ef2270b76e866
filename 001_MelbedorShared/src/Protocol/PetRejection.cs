namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a pet request changed nothing.
/// </summary>
public enum PetRejection : byte
{
    /// <summary>
    /// Zero means done. The reasons count up from 1 in declaration order.
    /// </summary>
    None = 0,
    NotFound,

    RosterFull,

    CarryFull,

    Fainted,

    /// <summary>The pet's food stat is already full.</summary>
    NotHungry,

    /// <summary>The bag has no stack of the kind the pet eats.</summary>
    WrongFood,

    NeedGrowthFood,

    /// <summary>Only a hatched pet can carry, fight, or heal.</summary>
    Egg,

    /// <summary>Only an adult can evolve or be fused.</summary>
    NotAdult,

    CannotEvolve,
    NoPoints,

    AbilityFull,

    /// <summary>No bonus point has been spent, so there is nothing to give back.</summary>
    NothingToReset,

    NoBookSkill,

    LevelTooLow,

    BagFull,

    /// <summary>The named equipment is not in the bag or does not fit here.</summary>
    WrongItem,
    BadName,

    HasEquipment,

    NotFainted,

    Dead,

    NotEnoughFragments,

    FusionLevelTooLow,
    /// <summary>
    /// LevelCapped is 24. New reasons go after it so the older values stay put.
    /// </summary>
    LevelCapped,
}
