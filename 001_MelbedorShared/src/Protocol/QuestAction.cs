namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a quest request asks the server to do.
/// </summary>
public enum QuestAction : byte
{
    /// <summary>
    /// None is zero. The actions count up from 1 in declaration order.
    /// </summary>
    None = 0,
    Accept,
    Submit,

    /// <summary>Give up a task you already hold.</summary>
    Abandon,

    /// <summary>Collect at a marked spot.</summary>
    Gather,
}
