namespace Melbedor.Shared.Protocol;

/// <summary>
/// The chances of one inlay stone, in percent, as in EnhanceStone.ChanceChipped / ChanceSuccess
/// / ChanceFlash.
/// </summary>
public struct BlacksmithStoneOdds
{
    public ushort ItemId;
    public byte Chipped;
    public byte Success;
    public byte Flash;
}
