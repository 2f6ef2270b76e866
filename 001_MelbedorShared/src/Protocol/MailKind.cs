namespace Melbedor.Shared.Protocol;

/// <summary>
/// Where a letter came from.
/// </summary>
public enum MailKind : byte
{
    /// <summary>
    /// System is zero, so an unset kind reads as a system letter.
    /// </summary>
    System = 0,
    Compensation = 1,
    Reward = 2,
    Notice = 3,
}
