namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a quiz request asks.
/// </summary>
public enum QuizAction : byte
{
    /// <summary>
    /// None is zero and Start is pinned to 1. Answer is 2 and Quit is 3.
    /// </summary>
    None = 0,

    /// <summary>Open the game.</summary>
    Start = 1,

    /// <summary>Give an answer.</summary>
    Answer,
    Quit,
}
