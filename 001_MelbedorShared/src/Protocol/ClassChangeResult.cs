namespace Melbedor.Shared.Protocol;

/// <summary>
/// The server's verdict on a class change with a class change card.
/// </summary>
public enum ClassChangeResult : byte
{
    Ok = 0,

    /// <summary>No class change card in the bag.</summary>
    NoCard,

    /// <summary>Level too low for the card.</summary>
    Level,

    /// <summary>The new role must be of the same faction.</summary>
    SameFaction,

    /// <summary>The character already has that role.</summary>
    SameRole,

    /// <summary>A hidden class is involved; a card cannot change to or from it.</summary>
    HiddenRole,

    /// <summary>
    /// A worn item does not fit the new role and has no counterpart; the packet's ItemName names
    /// it.
    /// </summary>
    Missing,
    GearWontFit = Missing,

    Busy,
    Dead,

    /// <summary>A scripture (Tàng Kinh) class is active; go back to the base class first.</summary>
    TangKinhActive,
}
