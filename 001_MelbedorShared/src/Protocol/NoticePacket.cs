using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Protocol;

/// <summary>A server-authored notice by kind. The Subject is a catalog key, translated by the
/// receiver when read.</summary>
public struct NoticePacket
{
    public NoticeKind Kind;
    public string Subject;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.Notice);
        w.WriteByte((byte)Kind);
        // A null Subject goes out as an empty key.
        w.WriteString(Subject ?? "");
    }

    public static NoticePacket Read(ref PacketReader r) => new()
    {
        Kind = (NoticeKind)r.ReadByte(),
        Subject = Loc.T(r.ReadString()),
    };
}
