namespace Melbedor.Shared.Protocol;

/// <summary>
/// How a finished battle ended.
/// </summary>
public enum GuildWarResult : byte
{
    /// <summary>
    /// Draw is zero, so an unset result reads as a draw.
    /// </summary>
    Draw = 0,
    Won = 1,
    Lost = 2,
}
