namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a title request changed nothing.
/// </summary>
public enum TitleRejection : byte
{
    /// <summary>
    /// None is zero. NotOwned is 1 and BadPicks is 2.
    /// </summary>
    None = 0,

    /// <summary>Only a title the character has earned can be selected or set as a pick.</summary>
    NotOwned,

    BadPicks,
}
