namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a pet did this swing. Kept separate from
/// <see cref="ServerOpcode.AttackResult"/>.
/// </summary>
public enum PetStrikeKind : byte
{
    /// <summary>A plain attack.</summary>
    Attack = 0,

    /// <summary>
    /// Skill is 1. HealHp and HealMp follow as 2 and 3.
    /// </summary>
    Skill,

    /// <summary>Restored HP.</summary>
    HealHp,

    /// <summary>Restored MP.</summary>
    HealMp,
}
