namespace Melbedor.Shared.Pets;

/// <summary>
/// What a goods item does for pets. Read gives exactly one of the first seven.
/// </summary>
public enum PetGoodsKind
{
    Egg,
    Food,
    Fragment,
    Revive,
    Book,
    Reset,
    Equip,

    /// <summary>Pet experience minutes; made only by GoodsPetUse.OfExp, never read.</summary>
    Exp,
}
