namespace Melbedor.Shared.Protocol;

/// <summary>
/// What a bag lock request does. The state packet echoes it with the answer.
/// </summary>
public enum BagLockAction : byte
{
    /// <summary>In a state packet: a plain state report, not an answer.</summary>
    None = 0,

    /// <summary>Sets the first password (NewPassword).</summary>
    Set,

    /// <summary>Replaces Password with NewPassword.</summary>
    Change,

    /// <summary>Removes the password.</summary>
    Remove,

    /// <summary>Opens the lock until logout.</summary>
    Unlock,

    /// <summary>Closes the lock again; needs no password.</summary>
    Lock,
    Engage = Lock,
}
