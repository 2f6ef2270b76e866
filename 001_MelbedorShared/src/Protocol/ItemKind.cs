namespace Melbedor.Shared.Protocol;

/// <summary>
/// Which item catalog an item id refers to.
/// </summary>
public enum ItemKind : byte
{
    /// <summary>
    /// Armor is zero, so an unset kind reads as armor, not goods.
    /// </summary>
    Armor = 0,
    Weapon = 1,
    Goods = 2,

    /// <summary>No single catalog: a request about all of them, such as a whole shop's stock.</summary>
    Everything = 3,
}
