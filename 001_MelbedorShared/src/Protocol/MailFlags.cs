using System;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// Bits on a mail record.
/// </summary>
[Flags]
public enum MailFlags : byte
{
    /// <summary>
    /// These are bit values, so one letter can be Read, Claimed and HasAttachment at once.
    /// </summary>
    None = 0,
    Read = 1,
    Claimed = 2,
    HasAttachment = 4,
    Locked = 8,
}
