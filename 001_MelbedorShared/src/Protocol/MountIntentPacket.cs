/*
 * Encodes a mount request as an action byte, a 16-bit mount id and a 16-bit option word; Read
 * starts after the opcode.
 */
using System;
using Melbedor.Shared.Mounts;

namespace Melbedor.Shared.Protocol;

/// <summary>Client → Server mount verb: an action, the mount it names, and an option word.</summary>
public struct MountIntentPacket
{
    public const ushort LockMask = 0xFF;
    /// <summary>
    /// Bit 8 of Option, just above the eight bits that LockMask covers, so both can be set in the
    /// same Option without overlapping.
    /// </summary>
    public const ushort PayWithGems = 256;

    public MountAction Action;
    public ushort Mount;
    public ushort Option;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.MountIntent);
        w.WriteByte((byte)Action);
        w.WriteUShort(Mount);
        w.WriteUShort(Option);
    }

    public static MountIntentPacket Read(ref PacketReader r) => new()
    {
        Action = (MountAction)r.ReadByte(),
        Mount = r.ReadUShort(),
        Option = r.ReadUShort(),
    };
}
