namespace Melbedor.Shared.Protocol;

/// <summary>
/// Which half of a cast a client request is talking about - starting one or
/// walking away from the one running.
/// </summary>
public enum SkillCastPhase : byte
{
    /// <summary>
    /// Start is zero, so an unset phase begins a cast.
    /// </summary>
    Start = 0,
    Cancel,
}
