using System.Collections.Generic;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// This week's reward.
/// </summary>
public struct TopUpStreakReward
{
    public long Gold;
    public int Gems;
    /// <summary>
    /// Items is a reference, so a default reward leaves it null, not empty.
    /// </summary>
    public List<EventRewardItem> Items;
}
