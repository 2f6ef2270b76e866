namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a pet request asks for.
/// </summary>
public enum PetAction : byte
{
    /// <summary>Summon a pet to fly beside the character.</summary>
    Carry = 1,

    /// <summary>Call the carried pet back.</summary>
    Uncarry,

    /// <summary>
    /// Counting starts from Carry at 1, so Feed is 3 and Revive is 4.
    /// </summary>
    Feed,

    Revive,

    Evolve,

    /// <summary>Spend one of the pet's own bonus points on a stat.</summary>
    AddPoint,

    /// <summary>Put every bonus point back.</summary>
    ResetPoints,

    /// <summary>Learn the skill a book in my bag names.</summary>
    LearnBook,

    /// <summary>Wear a carried piece of equipment.</summary>
    Equip,

    /// <summary>Take worn equipment back into the bag.</summary>
    Unequip,
    Rename,

    /// <summary>Permanently remove a pet from its roster.</summary>
    Release,

    Fuse,

    /// <summary>
    /// The last member, at 14. New actions go after it so the earlier numbers stay put.
    /// </summary>
    UseExp
}
