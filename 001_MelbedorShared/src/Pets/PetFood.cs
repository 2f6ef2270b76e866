namespace Melbedor.Shared.Pets;

/// <summary>
/// Pet food, the "food" word of a goods item's pet use.
/// </summary>
public enum PetFood : byte
{
    /// <summary>Children only.</summary>
    Normal = 0,
    Regular = Normal,

    /// <summary>Children only; adds growth toward evolving.</summary>
    Growth = 1,

    /// <summary>The only food an adult eats.</summary>
    Essence = 2,
}
