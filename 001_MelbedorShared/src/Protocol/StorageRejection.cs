namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a storage request did nothing.
/// </summary>
public enum StorageRejection : byte
{
    /// <summary>
    /// None is zero. The reasons count up from 1 in declaration order.
    /// </summary>
    None = 0,
    NotNearNpc,
    Empty,
    StorageFull,
    BagFull,
    MaxSlots,
    NotEnoughGems,
    Trading,
    Busy,

    BagLocked,
}
