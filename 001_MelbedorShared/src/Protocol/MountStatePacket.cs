/*
 * Serializes the full list of mount cards as parallel arrays indexed by card, with traits stored
 * flat in rows of eight per card. Write fills in a default for each missing optional array and
 * clamps sizes so that the counts on the wire always describe the bytes that follow. Read rebuilds
 * every array at the received count and fills one trait row per card up to its opened count.
 */
using System;
using Melbedor.Shared.Mounts;

namespace Melbedor.Shared.Protocol;

/// <summary>Server → Client mount state: every mount card in order — id, picture, seconds
/// left, capacity/open counts, lock mask, and the opened traits of a row of eight slots.
/// <c>Active</c> is the summon, <c>Riding</c> the boarded card, <c>Rejection</c> the last
/// failure.</summary>
public struct MountStatePacket
{
    public ushort Active;
    public ushort Riding;
    public MountRejection Rejection;
    public ushort[] Mounts;
    public ushort[] Images;
    public uint[] SecondsLeft;
    public byte[] Opened;
    public byte[] Capacity;
    public MountTrait[] Traits;
    public byte[] Locks;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.MountState);
        w.WriteUShort(Active);
        w.WriteUShort(Riding);
        w.WriteByte((byte)Rejection);
        // Caps the card count at 51, so the value fits the single count byte.
        var count = Mounts == null ? 0 : Math.Min(Mounts.Length, 51);
        w.WriteByte((byte)count);
        for (var i = 0; i < count; i++)
        {
            w.WriteUShort(Mounts[i]);
            // With no Images array, each card sends its own mount id as its picture.
            w.WriteUShort(Images == null ? Mounts[i] : Images[i]);
            // SecondsLeft has no null fallback, so it must hold at least count entries.
            w.WriteUInt(SecondsLeft[i]);
            var capacity = Capacity == null ? 3 : Capacity[i];
            // Capacity is clamped to 1..8 and opened to 1..capacity; for example, capacity 12 with
            // opened 0 is sent as 8 and 1, and a null Opened always sends 1.
            capacity = Math.Max(1, Math.Min(8, capacity));
            var opened = Opened == null ? 1 : Math.Max(1, Math.Min(capacity, Opened[i]));
            w.WriteByte((byte)capacity);
            w.WriteByte((byte)opened);
            w.WriteByte(Locks == null ? (byte)0 : Locks[i]);
            for (var j = 0; j < opened; j++)
            {
                // Reads cell j of card i's row of eight; a null Traits array sends zeroed cells.
                var cell = Traits == null ? default : Traits[i * 8 + j];
                w.WriteByte(cell.Attribute);
                w.WriteByte(cell.Quality);
                w.WriteUShort(cell.Value);
            }
        }
    }

    public static MountStatePacket Read(ref PacketReader r)
    {
        var p = new MountStatePacket
        {
            Active = r.ReadUShort(),
            Riding = r.ReadUShort(),
            Rejection = (MountRejection)r.ReadByte(),
        };
        var count = r.ReadByte();
        p.Mounts = new ushort[count];
        p.Images = new ushort[count];
        p.SecondsLeft = new uint[count];
        p.Opened = new byte[count];
        p.Capacity = new byte[count];
        p.Locks = new byte[count];
        p.Traits = new MountTrait[count * 8];
        for (var i = 0; i < count; i++)
        {
            p.Mounts[i] = r.ReadUShort();
            p.Images[i] = r.ReadUShort();
            p.SecondsLeft[i] = r.ReadUInt();
            p.Capacity[i] = r.ReadByte();
            p.Opened[i] = r.ReadByte();
            p.Locks[i] = r.ReadByte();
            // Capped at 8 so the index stays inside the card's row; the capacity byte is stored
            // exactly as received.
            var opened = Math.Min((int)p.Opened[i], 8);
            for (var j = 0; j < opened; j++)
            {
                var attribute = r.ReadByte();
                var quality = r.ReadByte();
                p.Traits[i * 8 + j] = new MountTrait(attribute, quality, r.ReadUShort());
            }
        }
        return p;
    }
}
