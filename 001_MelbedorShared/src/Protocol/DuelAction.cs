namespace Melbedor.Shared.Protocol;

/// <summary>
/// A duel request; the intent names the other player.
/// </summary>
public enum DuelAction : byte
{
    Invite = 0,
    Accept,
    Refuse,

    /// <summary>Gives up the running duel.</summary>
    Surrender,
}
