namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a class advancement was refused.
/// </summary>
public enum ClassAdvanceRejection : byte
{
    None = 0,
    LevelTooLow,
    AlreadyAdvanced,

    /// <summary>The role is not of the character's faction and base class.</summary>
    NotABranchOfTheClass,

    /// <summary>The character is not standing at a class master.</summary>
    NoNearbyMaster,
}
