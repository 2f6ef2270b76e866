namespace Melbedor.Shared.Protocol;

/// <summary>
/// Where a loot entry came from.
/// </summary>
public enum LootSource : byte
{
    /// <summary>
    /// Monster is zero, so an unset source reads as a monster drop.
    /// </summary>
    Monster = 0,
    Box = 1,

    /// <summary>Auto-sold by the loot filter.</summary>
    AutoSold = 2,
}
