namespace Melbedor.Shared.Protocol;

/// <summary>
/// One active effect in an effect list: 11 bytes on the wire (4 id + 2 seconds + 1 stacks +
/// 4 absorb).
/// </summary>
public struct ActiveEffectEntry
{
    public int EffectId;

    /// <summary>Two bytes, so durations top out at 65535 seconds.</summary>
    public ushort SecondsLeft;

    public byte Stacks;

    /// <summary>Damage a shield effect can still soak up, 0 for other effects.</summary>
    public int AbsorbLeft;
}
