/*
 * Writes packets with PacketWriter into a 256-byte buffer and reads them back with PacketReader.
 * Each read starts after the one-byte opcode tag the writer puts first. The tests check the field
 * values and that the reader ends with no bytes left, so writer and reader agree on layout and
 * length.
 */
using Melbedor.Shared.Protocol;

namespace Melbedor.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Consumes and checks the leading tag, returning the reader positioned at the packet's first
    /// field.
    /// </summary>
    static PacketReader ReaderAfterTag(byte[] buffer, int length, byte expectedTag)
    {
        var r = new PacketReader(buffer, 0, length);
        Assert.Equal(expectedTag, r.ReadByte());
        return r;
    }

    [Fact]
    public void HandshakeResultRoundTripsAndARefusalEndsAtItsReason()
    {
        var buffer = new byte[256];
        var w = new PacketWriter(buffer);
        new HandshakeResultPacket
        {
            Accepted = true, EntityId = 42, ServerId = "s1", ServerDisplayName = "Máy chủ 1",
            MapKey = "town", MapDisplayName = "Thành", ZoneIndex = 2, ReconnectGraceSeconds = 90,
        }.Write(ref w);

        var r = ReaderAfterTag(buffer, w.Position, (byte)ServerOpcode.HandshakeResult);
        var read = HandshakeResultPacket.Read(ref r);
        Assert.True(read.Accepted);
        Assert.Equal(42, read.EntityId);
        Assert.Equal("s1", read.ServerId);
        Assert.Equal("town", read.MapKey);
        Assert.Equal(2, read.ZoneIndex);
        Assert.Equal(90, read.ReconnectGraceSeconds);
        // No bytes remaining means Read consumed exactly what Write produced.
        Assert.Equal(0, r.Remaining);

        w = new PacketWriter(buffer);
        new HandshakeResultPacket { Accepted = false, Rejection = (DisconnectReason)3, EntityId = 7 }.Write(ref w);
        // A refusal is three bytes, the tag and two more, so the EntityId of 7 is never written
        // and reads back as 0.
        Assert.Equal(3, w.Position);
        r = ReaderAfterTag(buffer, w.Position, (byte)ServerOpcode.HandshakeResult);
        read = HandshakeResultPacket.Read(ref r);
        Assert.False(read.Accepted);
        Assert.Equal((DisconnectReason)3, read.Rejection);
        Assert.Equal(0, read.EntityId);
    }

    [Fact]
    public void InventorySnapshotRowsReadBackInOrder()
    {
        var buffer = new byte[256];
        var w = new PacketWriter(buffer);
        // The header holds bag capacity 40, a count of 2 for the two rows written after it, the
        // gold, then 55 gems.
        InventorySnapshotPacket.WriteHeader(ref w, 40, 2, 1234567890123L, 55);
        InventorySnapshotPacket.WriteSlot(ref w, 0, ItemKind.Weapon, 101, 1, 80);
        // Passes gems by name, and the first row, which leaves it out, reads back 0 there.
        InventorySnapshotPacket.WriteSlot(ref w, 7, ItemKind.Goods, 5, 20, 0, gems: 3);

        var r = ReaderAfterTag(buffer, w.Position, (byte)ServerOpcode.InventorySnapshot);
        var header = InventorySnapshotPacket.ReadHeader(ref r);
        Assert.Equal((byte)40, header.bagCapacity);
        Assert.Equal(2, header.bagCount);
        Assert.Equal(1234567890123L, header.gold);
        Assert.Equal(55, header.gems);
        // The tuple follows WriteSlot's argument order with gems last.
        Assert.Equal(((byte)0, ItemKind.Weapon, (ushort)101, (ushort)1, (ushort)80, (ushort)0), InventorySnapshotPacket.ReadSlot(ref r));
        Assert.Equal(((byte)7, ItemKind.Goods, (ushort)5, (ushort)20, (ushort)0, (ushort)3), InventorySnapshotPacket.ReadSlot(ref r));
        Assert.Equal(0, r.Remaining);
    }
}
