namespace Melbedor.Shared.Protocol;

/// <summary>
/// One running admin event.
/// </summary>
public struct LiveEventInfo
{
    public long Id;
    public LiveEventType Type;
    /// <summary>
    /// A percentage, so 150 gives 1.5 times the normal rate.
    /// </summary>
    public ushort MultiplierPercent;
    public string Title;
    public long StartsAtUnix;
    public long EndsAtUnix;
}
