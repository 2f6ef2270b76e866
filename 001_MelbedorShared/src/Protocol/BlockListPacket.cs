namespace Melbedor.Shared.Protocol;

/// <summary>The blocked list streams a page of names at a time; the header's count bounds each page.</summary>
public struct BlockListPacket
{
    /// <summary>
    /// At 25 per page the count fits its byte. The writer must follow the header with exactly Count
    /// names.
    /// </summary>
    public const int NamesPerPage = 25;

    public byte Page, PageCount, Count;

    public void WriteHeader(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.BlockList);
        w.WriteByte(Page);
        w.WriteByte(PageCount);
        w.WriteByte(Count);
    }

    public static void WriteName(ref PacketWriter w, string name)
    {
        w.WriteString(name ?? "");
    }

    public static BlockListPacket ReadHeader(ref PacketReader r) => new()
    {
        Page = r.ReadByte(),
        PageCount = r.ReadByte(),
        Count = r.ReadByte(),
    };

    public static string ReadName(ref PacketReader r) => r.ReadString();
}
