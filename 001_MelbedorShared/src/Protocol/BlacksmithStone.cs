namespace Melbedor.Shared.Protocol;

/// <summary>
/// One kind of enhancement stone in the bag, with the holes it works on and how many there are.
/// </summary>
public struct BlacksmithStone
{
    public ushort ItemId;

    /// <summary>True for a drilling stone, false for an inlay stone.</summary>
    public bool Drill;

    /// <summary>The hole range the stone works on, both ends included.</summary>
    public byte HoleFrom;
    public byte HoleTo;

    public ushort Count;
}
