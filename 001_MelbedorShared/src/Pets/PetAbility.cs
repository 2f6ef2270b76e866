namespace Melbedor.Shared.Pets;

/// <summary>
/// The three abilities a pet spends points on, in the order the pet panel shows them (the
/// argument byte of a spend request).
/// </summary>
public enum PetAbility : byte
{
    /// <summary>Strike power.</summary>
    Rage = 0,

    /// <summary>Skill power.</summary>
    Wit = 1,

    /// <summary>Faster strikes and cooldowns.</summary>
    Agile = 2,
}
