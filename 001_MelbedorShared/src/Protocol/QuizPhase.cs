namespace Melbedor.Shared.Protocol;

/// <summary>
/// Where a quiz reply leaves the player.
/// </summary>
public enum QuizPhase : byte
{
    /// <summary>On a question. Index names it.</summary>
    Question = 1,

    /// <summary>The reward has been granted.</summary>
    Finished,

    /// <summary>Refused before a game began.</summary>
    Rejected,
}
