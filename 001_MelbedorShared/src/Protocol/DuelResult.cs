namespace Melbedor.Shared.Protocol;

/// <summary>
/// How a duel ended for the player receiving the packet.
/// </summary>
public enum DuelResult : byte
{
    /// <summary>
    /// Draw is zero, as in GuildWarResult.
    /// </summary>
    Draw = 0,
    Won,
    Lost,
}
