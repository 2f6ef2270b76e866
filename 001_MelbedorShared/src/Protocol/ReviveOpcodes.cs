namespace Melbedor.Shared.Protocol;

/// <summary>Client → Server: the dead player's chosen way to revive.</summary>
public struct ReviveIntentPacket
{
    public ReviveChoice Choice;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.ReviveIntent);
        // The choice goes out as a single byte, so ReviveChoice values must fit in 0..255.
        w.WriteByte((byte)Choice);
    }

    public static ReviveIntentPacket Read(ref PacketReader r) => new()
    {
        Choice = (ReviveChoice)r.ReadByte(),
    };
}

/// <summary>Server → Client: the revive choice, its outcome and the in-place gem cost.</summary>
public struct ReviveResultPacket
{
    public ReviveChoice Choice;
    public ReviveOutcome Outcome;
    public int InPlaceGemCost;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.ReviveResult);
        // The choice is carried back alongside the outcome, so the receiver can tell which option
        // the result applies to.
        w.WriteByte((byte)Choice);
        w.WriteByte((byte)Outcome);
        w.WriteInt(InPlaceGemCost);
    }

    public static ReviveResultPacket Read(ref PacketReader r) => new()
    {
        Choice = (ReviveChoice)r.ReadByte(),
        Outcome = (ReviveOutcome)r.ReadByte(),
        InPlaceGemCost = r.ReadInt(),
    };
}
