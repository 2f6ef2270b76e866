namespace Melbedor.Shared.Skills;

/// <summary>
/// Shared rules for skill reach calculations.
/// Both client range indicator and server range check must use the same constants.
/// </summary>
public static class SkillReachRules
{
    /// <summary>
    /// Converts item range values into world metres.
    /// </summary>
    public const double DistanceScale = 1.5;
}
