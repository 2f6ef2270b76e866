namespace Melbedor.Shared.Protocol;

/// <summary>
/// Which daily reward a claim is for.
/// </summary>
public enum DailyGiftKind : byte
{
    /// <summary>Today's attendance reward.</summary>
    Free = 0,

    /// <summary>The reward for time spent online.</summary>
    Vip,
}
