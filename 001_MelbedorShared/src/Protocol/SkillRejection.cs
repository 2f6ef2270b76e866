namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why the server refused to learn or cast a skill.
/// </summary>
public enum SkillRejection : byte
{
    /// <summary>
    /// None is zero. The values count up in declaration order, so Casting is 18 and Interrupted is
    /// 19.
    /// </summary>
    None = 0,
    UnknownSkill,
    WrongRole,
    MaxLevel,
    NotEnoughSkillPoints,
    NotEnoughMoney,
    MissingPrerequisite,
    NotLearned,
    OnCooldown,
    NotEnoughMana,
    OutOfRange,
    NoTarget,
    WrongTarget,
    PvpForbidden,
    Dead,

    Passive,
    Stunned,
    Silenced,

    /// <summary>Another cast is still running - finish or cancel it first.</summary>
    Casting,

    Interrupted,
}
