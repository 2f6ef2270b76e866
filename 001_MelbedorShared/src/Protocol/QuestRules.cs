namespace Melbedor.Shared.Protocol;

/// <summary>
/// Rules shared by the quest logic and anything that ships quests to a client.
/// </summary>
public static class QuestRules
{
    /// <summary>
    /// Both the quest logic and anything that ships quests to a client read these, so changing one
    /// value changes both sides.
    /// </summary>
    public const int MaxActive = 10;

    public const int MaxRunsPerPage = 300;

    public const int MaxRunLength = 256;

    /// <summary>Most quest ids ever listed once.</summary>
    public const int MaxRepeatEntries = 60;

    /// <summary>How many levels past a repeatable task the character may be
    /// and still be offered it again.</summary>
    public const int RepeatOutgrownLevels = 10;

    /// <summary>How far an escorted NPC may stray before the trip collapses.</summary>
    public const double EscortMaxDistance = 15.0;

    /// <summary>How often the distance is checked.</summary>
    public const double EscortCheckSeconds = 5.0;
}
