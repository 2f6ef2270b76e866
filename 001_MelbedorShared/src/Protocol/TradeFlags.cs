using System;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// Confirm / Lock state of both sides.
/// </summary>
[Flags]
public enum TradeFlags : byte
{
    None = 0,
    /// <summary>
    /// The "My" bits are the low two. The "Their" bits are the same pair shifted up by 2.
    /// </summary>
    MyLocked = 1 << 0,
    MyConfirmed = 1 << 1,
    TheirLocked = 1 << 2,
    TheirConfirmed = 1 << 3
}
