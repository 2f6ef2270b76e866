namespace Melbedor.Shared.Protocol;

/// <summary>
/// The answer to a bag lock request.
/// </summary>
public enum BagLockResult : byte
{
    Ok = 0,

    /// <summary>The bag is locked and must be unlocked before the last bag action.</summary>
    Required,

    /// <summary>TriesLeft says how many tries remain.</summary>
    WrongPassword,

    /// <summary>Too many wrong passwords; SecondsLeft says how long the lockout lasts.</summary>
    LockedOut,

    /// <summary>No password is set.</summary>
    NotSet,

    AlreadySet,

    /// <summary>Not a password of BagLockRules.Length digits.</summary>
    BadFormat,

    Busy,
}
