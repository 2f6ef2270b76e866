namespace Melbedor.Shared.Skills;

/// <summary>
/// One effect a skill refers to, with how often and how likely it applies.
/// </summary>
public struct SkillEffectRef
{
    public int EffectId;

    /// <summary>The referenced effect was not found.</summary>
    public bool Unresolved;

    public int Times;
    /// <summary>
    /// Out of 100, so 25 means one chance in four.
    /// </summary>
    public int ChancePercent;
}
