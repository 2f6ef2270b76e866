namespace Melbedor.Shared.Quests;

/// <summary>
/// How a task is grouped on the quest screen.
/// </summary>
public enum QuestCategory : byte
{
    /// <summary>Goes the story somewhere.</summary>
    Main = 0,

    /// <summary>Any random odd jobs.</summary>
    Side = 1,

    /// <summary>
    /// Values are pinned, so reordering the members leaves the wire unchanged.
    /// </summary>
    Daily = 2,

    Event = 3,

    LeagueHunt = 4,
}
