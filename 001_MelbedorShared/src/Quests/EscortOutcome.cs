namespace Melbedor.Shared.Quests;

/// <summary>
/// Where an escort stands, sent in each escort status frame.
/// </summary>
public enum EscortOutcome : byte
{
    /// <summary>Still under way.</summary>
    Active = 0,

    /// <summary>The NPC arrived safely; the quest can be handed in.</summary>
    Delivered,

    NpcDied,

    /// <summary>The time ran out.</summary>
    Expired,

    /// <summary>The owner left the NPC too far behind.</summary>
    TooFarApart,

    OwnerDied,

    /// <summary>The owner gave the escort up.</summary>
    Abandoned,

    /// <summary>The owner left the map or the game.</summary>
    Left,
}
