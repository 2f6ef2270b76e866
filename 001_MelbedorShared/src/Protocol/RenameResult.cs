namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a name-change request was or was not applied.
/// </summary>
public enum RenameResult : byte
{
    /// <summary>
    /// Ok is zero. The failure reasons count up from 1 in declaration order.
    /// </summary>
    Ok = 0,

    /// <summary>The character wasn't carrying a card of the right tier.</summary>
    NoCard,

    InvalidName,

    /// <summary>Asked for the name already held.</summary>
    SameName,
    NameTaken,

    NameReserved,

    Busy,
    Failed,
}
