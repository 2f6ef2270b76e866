namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a quiz request was not played.
/// </summary>
public enum QuizRejection : byte
{
    /// <summary>
    /// None is zero. The reasons count up from 1 in declaration order.
    /// </summary>
    None = 0,
    /// <summary>No quiz is running in this world right now.</summary>
    Closed,

    AlreadyPlayed,

    NotNearNpc,
    Dead,
    Busy
}
