namespace Melbedor.Shared.Skills;

/// <summary>
/// What a skill is aimed at.
/// </summary>
public enum SkillTarget : byte
{
    /// <summary>
    /// Self is zero, so an unset target reads as the caster.
    /// </summary>
    Self = 0,
    Enemy,
    Ally,
    Dead,

    Target,

    Owner,
}
