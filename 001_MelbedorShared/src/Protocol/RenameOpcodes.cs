/*
 * Carries a rename request and its result; Write sends a null name as an empty string, and Read
 * starts after the opcode byte that Write puts first.
 */
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Protocol;

/// <summary>Client → Server: the requested new character name.</summary>
public struct RenameIntentPacket
{
    public string Name;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.RenameIntent);
        w.WriteString(Name ?? "");
    }

    public static RenameIntentPacket Read(ref PacketReader r) => new()
    {
        Name = r.ReadString(),
    };
}

/// <summary>Server → Client: rename outcome with the name it carries.</summary>
public struct RenameResultPacket
{
    /// <summary>
    /// Name is sent after the result byte, so the receiver reads both in that order.
    /// </summary>
    public RenameResult Result;
    public string Name;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.RenameResult);
        w.WriteByte((byte)Result);
        w.WriteString(Name ?? "");
    }

    public static RenameResultPacket Read(ref PacketReader r) => new()
    {
        Result = (RenameResult)r.ReadByte(),
        Name = r.ReadString(),
    };
}
