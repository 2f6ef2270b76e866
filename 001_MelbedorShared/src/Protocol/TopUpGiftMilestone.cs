using System.Collections.Generic;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// One amount's rewards.
/// </summary>
public struct TopUpGiftMilestone
{
    public long AmountVnd;
    public long Gold;
    public int Gems;
    /// <summary>
    /// Items is a reference, so a default milestone leaves it null, not empty.
    /// </summary>
    public List<EventRewardItem> Items;
}
