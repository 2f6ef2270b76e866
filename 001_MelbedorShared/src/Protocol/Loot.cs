using Melbedor.Shared.Items;
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// A pile of loot lying on the ground (opcode 77). The client reconciles on
    /// <see cref="PileId"/>; the header is followed by <see cref="Count"/> entries.
    /// </summary>
    public struct LootPilePacket
    {
        /// <summary>
        /// The most entries one pile packet carries.
        /// </summary>
        public const int MaxEntries = 12;

        public int PileId;
        public float X;
        public float Y;
        /// <summary>Number of entries that follow the header.</summary>
        public byte Count;

        /// <summary>
        /// Count is written as given. The caller appends exactly that many entries with WriteEntry,
        /// since ReadEntry is called Count times.
        /// </summary>
        public void WriteHeader(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.LootPile);
            w.WriteInt(PileId);
            // Both coordinates use scale 100 on the fixed-point field, and ReadHeader must use the
            // same scale to get the position back.
            w.WriteFixed16(X, 100f);
            w.WriteFixed16(Y, 100f);
            w.WriteByte(Count);
        }

        public static void WriteEntry(ref PacketWriter w, ItemKind kind, ushort itemId, ushort quantity)
        {
            w.WriteByte((byte)kind);
            w.WriteUShort(itemId);
            w.WriteUShort(quantity);
        }

        public static LootPilePacket ReadHeader(ref PacketReader r) => new LootPilePacket
        {
            PileId = r.ReadInt(),
            X = r.ReadFixed16(100f),
            Y = r.ReadFixed16(100f),
            Count = r.ReadByte()
        };

        public static (ItemKind kind, ushort itemId, ushort quantity) ReadEntry(ref PacketReader r)
        {
            var kind = (ItemKind)r.ReadByte();
            ushort id = r.ReadUShort();
            ushort qty = r.ReadUShort();
            return (kind, id, qty);
        }
    }

    /// <summary>
    /// A pile has left the world (opcode 78). The client removes it.
    /// </summary>
    public struct LootPileGonePacket
    {
        public int PileId;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.LootPileGone);
            w.WriteInt(PileId);
        }

        public static LootPileGonePacket Read(ref PacketReader r) => new LootPileGonePacket
        {
            PileId = r.ReadInt()
        };
    }

    /// <summary>
    /// Client asks to pick up a pile (opcode 72).
    /// </summary>
    public struct PickupIntentPacket
    {
        public int PileId;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.Pickup);
            w.WriteInt(PileId);
        }

        public static PickupIntentPacket Read(ref PacketReader r) => new PickupIntentPacket
        {
            PileId = r.ReadInt()
        };
    }

    public struct PickupRejectedPacket
    {
        public PickupRejection Reason;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.PickupRejected);
            w.WriteByte((byte)Reason);
        }

        public static PickupRejectedPacket Read(ref PacketReader r) => new PickupRejectedPacket
        {
            Reason = (PickupRejection)r.ReadByte()
        };
    }

    /// <summary>
    /// Body of the pickup filter, shared by the client's request and the server's state
    /// reply. A count byte first, then the encoded values; a count above
    /// <see cref="MaxValues"/> is capped.
    /// </summary>
    public static class LootFilterPacket
    {
        public const int MaxValues = 32; // bounds a hostile length byte

        public static void WriteBody(ref PacketWriter w, LootFilter filter)
        {
            // A null filter is sent as LootFilter.Default, so both request and reply always carry
            // a full filter.
            int[] v = (filter ?? LootFilter.Default).Encode();
            // More than 32 values are cut to the first 32. For example, 40 go out as 32, so the
            // count fits the reader's cap.
            int n = v.Length < MaxValues ? v.Length : MaxValues;
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++) w.WriteInt(v[i]);
        }

        public static LootFilter ReadBody(ref PacketReader r)
        {
            int n = r.ReadByte();
            // The array never exceeds 32 ints, whatever the length byte says.
            if (n > MaxValues) n = MaxValues;
            var v = new int[n];
            for (int i = 0; i < n; i++) v[i] = r.ReadInt();
            return LootFilter.Decode(v);
        }
    }

    /// <summary>Client sets its pickup filter (opcode 102).</summary>
    public struct LootFilterIntentPacket
    {
        public LootFilter Filter;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.ApplyPickupFilter);
            LootFilterPacket.WriteBody(ref w, Filter);
        }

        public static LootFilterIntentPacket Read(ref PacketReader r) => new LootFilterIntentPacket
        {
            Filter = LootFilterPacket.ReadBody(ref r)
        };
    }

    /// <summary>Server sends the stored pickup filter (opcode 143).</summary>
    public struct LootFilterStatePacket
    {
        public LootFilter Filter;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.LootFilterState);
            LootFilterPacket.WriteBody(ref w, Filter);
        }

        public static LootFilterStatePacket Read(ref PacketReader r) => new LootFilterStatePacket
        {
            Filter = LootFilterPacket.ReadBody(ref r)
        };
    }
}
