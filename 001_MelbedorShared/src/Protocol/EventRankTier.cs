using System.Collections.Generic;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// The reward for one band of ranks in an event.
/// </summary>
public struct EventRankTier
{
    /// <summary>The ranks the tier covers, both ends included.</summary>
    public ushort From, To;

    /// <summary>Boxes a player must have crafted to earn the tier.</summary>
    public ushort MinBoxes;

    public long Gold;
    public int Gems;
    public List<EventRewardItem> Items;
}
