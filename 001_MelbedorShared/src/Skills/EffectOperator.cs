namespace Melbedor.Shared.Skills;

/// <summary>
/// How a dynamic definition folds into the stat it names.
/// </summary>
public enum EffectOperator : byte
{
    /// <summary>Value is a percentage - 20 means 20%.</summary>
    Multiply = 0,
    /// <summary>
    /// Multiply is zero, so an unset operator reads as a percentage.
    /// </summary>
    Add = 1,
}
