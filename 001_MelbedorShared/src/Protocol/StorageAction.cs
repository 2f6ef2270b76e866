namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a storage request asks for.
/// </summary>
public enum StorageAction : byte
{
    /// <summary>
    /// Open is zero, so an unset action only opens storage.
    /// </summary>
    Open = 0,
    Deposit,
    Withdraw,
    BuySlot,
    Sort,
}
