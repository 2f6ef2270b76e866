namespace Melbedor.Shared.Skills;

/// <summary>
/// Who one cast of a skill can hit.
/// </summary>
public enum SkillReach : byte
{
    /// <summary>Whoever the cast named, and no one else.</summary>
    Single = 0,

    /// <summary>
    /// Team is 1, between Single at 0 and Group at 2.
    /// </summary>
    Team,

    /// <summary>Everyone in range.</summary>
    Group,
}
