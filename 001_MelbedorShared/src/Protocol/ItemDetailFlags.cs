using System;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// Lock state behind a carried weapon or armor's durability.
/// </summary>
[Flags]
public enum ItemDetailFlags : byte
{
    /// <summary>
    /// Bits combine. An item can be Bound, Sealed and Broken at once.
    /// </summary>
    None = 0,
    /// <summary>Won't cross a sale or a trade.</summary>
    Bound = 1 << 0,
    Sealed = 1 << 1,
    /// <summary>At zero durability.</summary>
    Broken = 1 << 2,
}
