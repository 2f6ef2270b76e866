/*
 * Encodes scripture requests and the server's reply. The reply always repeats the whole opened
 * table, sent as a count byte and then one 16-bit entry per slot, followed by the two roles, the
 * cooldown and a skill id. Each Read starts after the opcode.
 */
using Melbedor.Shared.Ids;
using Melbedor.Shared.Skills;

namespace Melbedor.Shared.Protocol;

/// <summary>Client → Server scripture action on one meridian; <c>HomeClass</c> names none.</summary>
public struct ScriptureIntentPacket
{
    /// <summary>
    /// Sentinel meridian value, the all-ones byte.
    /// </summary>
    public const byte HomeClass = 0xFF;

    public ScriptureAction Action;
    public byte Meridian;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.ScriptureIntent);
        w.WriteByte((byte)Action);
        w.WriteByte(Meridian);
    }

    public static ScriptureIntentPacket Read(ref PacketReader r) => new()
    {
        Action = (ScriptureAction)r.ReadByte(),
        Meridian = r.ReadByte(),
    };
}

/// <summary>Server → Client: the scripture state or why the action was refused. Every frame
/// carries the full table.</summary>
public struct ScriptureStatePacket
{
    public ScriptureResult Result;
    public ushort[] Opened;
    public RoleId ActiveRole;
    public RoleId HomeRole;
    /// <summary>Remaining switch cooldown in seconds.</summary>
    public ushort SwitchCooldownSeconds;
    public int NewSkillId;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.ScriptureState);
        w.WriteByte((byte)Result);
        // A null Opened array sends a zero count and no entries.
        var opened = Opened ?? new ushort[0];
        w.WriteByte((byte)opened.Length);
        for (var i = 0; i < opened.Length; i++)
            w.WriteUShort(opened[i]);
        // RoleId travels as its 16-bit Value and is rebuilt with new RoleId on read.
        w.WriteUShort(ActiveRole.Value);
        w.WriteUShort(HomeRole.Value);
        w.WriteUShort(SwitchCooldownSeconds);
        w.WriteInt(NewSkillId);
    }

    public static ScriptureStatePacket Read(ref PacketReader r)
    {
        // The table sits between Result and the roles on the wire, so it is read into locals
        // first, and the initializer then reads the rest in wire order.
        var result = (ScriptureResult)r.ReadByte();
        var count = r.ReadByte();
        var opened = new ushort[count];
        for (var i = 0; i < count; i++)
            opened[i] = r.ReadUShort();
        return new ScriptureStatePacket
        {
            Result = result,
            Opened = opened,
            ActiveRole = new RoleId(r.ReadUShort()),
            HomeRole = new RoleId(r.ReadUShort()),
            SwitchCooldownSeconds = r.ReadUShort(),
            NewSkillId = r.ReadInt(),
        };
    }
}
