/*
 * Encodes and decodes one page of the kill log. The server writes a header with page index, page
 * total and row count, then that many rows through WriteRow. The reader calls ReadHeader once and
 * then ReadRow Count times, taking fields in the writer's order.
 */
using System;

namespace Melbedor.Shared.Protocol;

/// <summary>The kill log streams a page of monster rows at a time; the header's count bounds each page.</summary>
public struct EnemyListPacket
{
    public const int RowsPerPage = 20;

    public byte Page, PageCount, Count;

    public void WriteHeader(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.EnemyList);
        w.WriteByte(Page);
        w.WriteByte(PageCount);
        w.WriteByte(Count);
    }

    public static void WriteRow(ref PacketWriter w, string name, int level, int kills, long lastKilledUnix)
    {
        w.WriteString(name ?? "");
        // Level and kills are clamped into 0..65535 before the cast, so 70000 kills is sent as
        // 65535 and a negative value as 0.
        w.WriteUShort((ushort)Math.Clamp(level, 0, ushort.MaxValue));
        w.WriteUShort((ushort)Math.Clamp(kills, 0, ushort.MaxValue));
        w.WriteLong(lastKilledUnix);
    }

    public static EnemyListPacket ReadHeader(ref PacketReader r) => new()
    {
        Page = r.ReadByte(),
        PageCount = r.ReadByte(),
        Count = r.ReadByte(),
    };

    public static (string name, int level, int kills, long lastKilledUnix) ReadRow(ref PacketReader r) => (
        r.ReadString(), r.ReadUShort(), r.ReadUShort(), r.ReadLong());
}
