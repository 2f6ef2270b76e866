namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why the server refused to use a goods item.
/// </summary>
public enum ItemUseRejection : byte
{
    /// <summary>
    /// Zero means the item was used. The reasons count up in declaration order.
    /// </summary>
    None = 0,
    SlotChanged,
    NotUsable,
    LevelTooLow,
    Dead,
    Cooldown,
    AlreadyFull,
    LevelCapped,
    BadChoice,
    BagFull,
    NothingToReset,
    Stunned,
    Silenced,
    PetRosterFull,
    LevelRaceRunning,

    /// <summary>Mount book already owns this mount.</summary>
    MountBookFull,
}
