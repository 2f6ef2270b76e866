using Melbedor.Shared.Quests;

namespace Melbedor.Shared.Protocol;

/// <summary>Server → Client: one escort status frame — the quest, the escorted NPC entity,
/// the seconds left and the outcome.</summary>
public struct EscortStatePacket
{
    public ushort QuestId;
    public int NpcEntityId;
    public ushort SecondsLeft;
    public EscortOutcome Outcome;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.EscortState);
        w.WriteUShort(QuestId);
        w.WriteInt(NpcEntityId);
        // SecondsLeft is a ushort, so one frame can carry at most 65535 seconds.
        w.WriteUShort(SecondsLeft);
        w.WriteByte((byte)Outcome);
    }

    public static EscortStatePacket Read(ref PacketReader r) => new()
    {
        QuestId = r.ReadUShort(),
        NpcEntityId = r.ReadInt(),
        SecondsLeft = r.ReadUShort(),
        Outcome = (EscortOutcome)r.ReadByte(),
    };
}
