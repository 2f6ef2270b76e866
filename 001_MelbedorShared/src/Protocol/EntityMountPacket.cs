namespace Melbedor.Shared.Protocol;

/// <summary>The riding delta: one entity changed mount state, so every AOI observer plays it.
/// Mount is the boarded card.</summary>
public struct EntityMountPacket
{
    public int EntityId;
    public ushort Mount;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.EntityMount);
        // Fields follow the opcode in the order Read takes them: the int entity id, then the
        // ushort mount.
        w.WriteInt(EntityId);
        w.WriteUShort(Mount);
    }

    public static EntityMountPacket Read(ref PacketReader r) => new()
    {
        EntityId = r.ReadInt(),
        Mount = r.ReadUShort(),
    };
}
