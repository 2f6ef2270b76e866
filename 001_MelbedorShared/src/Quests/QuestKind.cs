namespace Melbedor.Shared.Quests;

/// <summary>
/// How a task is completed.
/// </summary>
public enum QuestKind : byte
{
    /// <summary>Kill a monster the given number of times.</summary>
    Kill = 0,

    /// <summary>
    /// The values are pinned, so reordering the members leaves the wire unchanged.
    /// </summary>
    Collect = 1,

    /// <summary>Lead an NPC from one point to another and stay close the whole way.</summary>
    Escort = 2,

    Talk = 3,

    Explore = 4,
}
