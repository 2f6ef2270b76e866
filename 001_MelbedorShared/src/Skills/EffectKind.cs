namespace Melbedor.Shared.Skills;

/// <summary>
/// How a definition enters a calculation.
/// </summary>
public enum EffectKind : byte
{
    /// <summary>
    /// Static is zero, so an unset kind reads as Static.
    /// </summary>
    Static = 0,

    Dynamic = 1,

    Passive = 2,

    Trigger = 3,
}
