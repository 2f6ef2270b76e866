namespace Melbedor.Shared.Protocol;

/// <summary>
/// A transition the server performed on its own between two sent actions.
/// </summary>
public enum PetNotice : byte
{
    /// <summary>
    /// None is zero and means no transition took place.
    /// </summary>
    None = 0,
    Hatched,
    Fainted,
    LevelUp,
    Learned,
    Evolved,

    Obtained,

    AutoFed,
    OutOfFood,
}
