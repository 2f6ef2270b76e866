/*
 * Carries three mail counts as 16-bit values after the server opcode; Read expects the opcode
 * already consumed and reads the counts in the order Write sends them.
 */
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Items;
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Protocol;

/// <summary>The unread, unclaimed and expiring-soon mail counts behind the mail badge.</summary>
public struct MailBadgePacket
{
    public ushort Unread;
    public ushort Unclaimed;
    public ushort ExpiringSoon;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.MailBadge);
        w.WriteUShort(Unread);
        w.WriteUShort(Unclaimed);
        w.WriteUShort(ExpiringSoon);
    }

    public static MailBadgePacket Read(ref PacketReader r) => new()
    {
        Unread = r.ReadUShort(),
        Unclaimed = r.ReadUShort(),
        ExpiringSoon = r.ReadUShort(),
    };
}
