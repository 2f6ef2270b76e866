namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a spawned entity is. Only player names travel as typed; the others are localization keys.
/// </summary>
public enum EntityKind : byte
{
    Player = 0,
    PLAYER = Player,
    Monster,
    Npc,
}
