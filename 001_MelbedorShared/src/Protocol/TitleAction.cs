namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a title request asks the server to do.
/// </summary>
public enum TitleAction : byte
{
    /// <summary>
    /// Starts at 1, so a zero byte names no action.
    /// </summary>
    Select = 1,
    Unselect,

    SetPicks,
}
