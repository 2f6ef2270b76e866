namespace Melbedor.Shared.Protocol;

/// <summary>
/// Why a loot pickup request was refused.
/// </summary>
public enum PickupRejection : byte
{
    /// <summary>
    /// None is zero and means the pickup went ahead.
    /// </summary>
    None = 0,
    /// <summary>The pile was already taken by someone else.</summary>
    Gone,
    /// <summary>You weren't close enough when the request arrived.</summary>
    TooFar,
    /// <summary>You have no room for everything left in the pile.</summary>
    BagFull,
}
