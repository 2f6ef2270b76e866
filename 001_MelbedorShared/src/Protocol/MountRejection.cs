namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a mount request changed nothing.
/// </summary>
public enum MountRejection : byte
{
    /// <summary>
    /// None is zero. The reasons count up from 1 in declaration order.
    /// </summary>
    None = 0,
    NoMount,
    Dead,
    JustAttacked,
    NotOwned,
    NotEnoughFragments,
    CannotForge,
    NotEnoughGold,
    NotEnoughGems,

    BadLocks,

    LinesFull,

    BookFull,
}
