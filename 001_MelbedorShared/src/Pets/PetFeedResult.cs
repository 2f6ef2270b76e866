namespace Melbedor.Shared.Pets;

/// <summary>
/// What feeding a pet did, in the order PetLogic.Feed checks. Only Ok changes the pet.
/// </summary>
public enum PetFeedResult
{
    Ok = 0,

    /// <summary>Eggs do not eat.</summary>
    Egg,

    Fainted,

    /// <summary>Fed above two thirds.</summary>
    NotHungry,

    /// <summary>Essence for a child, or anything but essence for an adult.</summary>
    WrongFood,

    /// <summary>A child above half full takes only growth food.</summary>
    NeedGrowthFood,
}
