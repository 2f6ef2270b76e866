namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a mount request asks for.
/// </summary>
public enum MountAction : byte
{
    /// <summary>
    /// Starts at 1, so a zero byte names no action.
    /// </summary>
    Ride = 1,
    Dismount,

    Select,
    Unselect,

    Forge,

    Refine,

    Unlock,

    SetLocks,
}
