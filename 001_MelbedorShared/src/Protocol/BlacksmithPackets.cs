/*
 * Serializes the blacksmith exchange. The client sends an intent, and the server answers with a
 * quote of costs, holes, stones and odds for one item, and with a result for one intent. Each
 * Write emits its opcode first and then the fields. The matching Read starts after the opcode, so
 * the caller must consume the opcode byte and dispatch before calling Read. Field order in each
 * Write and Read pair must stay identical. Each list goes out as a count byte followed by its
 * entries, cut to the caps declared on the quote.
 */
using System;
using System.Collections.Generic;

namespace Melbedor.Shared.Protocol
{
    /// <summary>Một ý muốn với thợ rèn: loại việc, ô đồ (đang mặc hay trong túi), lỗ và viên đá.
    /// Server mới quyết định có hợp lệ không.</summary>
    public struct BlacksmithIntentPacket
    {
        public BlacksmithAction Action;
        public byte Slot;
        public bool Equipped;
        public byte Hole;
        public ushort StoneId;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.Blacksmith);
            w.WriteByte((byte)Action);
            w.WriteByte(Slot);
            // Booleans travel as one byte, 1 or 0, and Read treats any nonzero byte as true.
            w.WriteByte((byte)(Equipped ? 1 : 0));
            w.WriteByte(Hole);
            w.WriteUShort(StoneId);
        }

        public static BlacksmithIntentPacket Read(ref PacketReader r)
        {
            var packet = new BlacksmithIntentPacket();
            packet.Action = (BlacksmithAction)r.ReadByte();
            packet.Slot = r.ReadByte();
            packet.Equipped = r.ReadByte() != 0;
            packet.Hole = r.ReadByte();
            packet.StoneId = r.ReadUShort();
            return packet;
        }
    }

    /// <summary>Báo giá của thợ rèn cho một món đồ: sửa, khoét lỗ, khảm và gỡ đá, cùng các viên đá đang có.</summary>
    public struct BlacksmithQuotePacket
    {
        public byte Slot;
        public bool Equipped;
        public bool Found;
        public long RepairCost;
        public long RepairAllWornCost;
        public byte NextHole;
        public int DrillCost;
        public List<ushort> DrillStoneIds;

        /// <summary>Giá khảm và gỡ của từng lỗ trên món đồ.</summary>
        public List<BlacksmithHoleQuote> Holes;

        /// <summary>Các loại đá đang có trong túi, kèm số lượng.</summary>
        public List<BlacksmithStone> Stones;

        /// <summary>Tỉ lệ của từng loại đá.</summary>
        public List<BlacksmithStoneOdds> Odds;

        public const byte NoHole = 255;
        /// <summary>
        /// These caps apply on write: at most 12 hole quotes, 32 entries each for Stones and Odds,
        /// and 8 ids per id list. Extra entries are dropped without notice, and since every cap is
        /// below 256 the count always fits its byte.
        /// </summary>
        public const int MaxHoles = 12;
        public const int MaxStones = 32;
        public const int MaxStoneKinds = 8;

        private static void WriteIds(ref PacketWriter w, List<ushort> ids)
        {
            // A null list writes count 0, and a longer list is cut to its first MaxStoneKinds ids.
            // For example, 10 ids go out as count 8 followed by 16 bytes.
            int count = ids == null ? 0 : Math.Min(ids.Count, MaxStoneKinds);
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++) w.WriteUShort(ids[i]);
        }

        private static List<ushort> ReadIds(ref PacketReader r)
        {
            // Read takes the count as sent, up to 255. The result is never null; it is an empty
            // list when the count is 0.
            int count = r.ReadByte();
            var result = new List<ushort>(count);
            for (int i = 0; i < count; i++) result.Add(r.ReadUShort());
            return result;
        }

        /// <summary>
        /// With every list null or empty, the quote takes 29 bytes: opcode, slot, two flag bytes,
        /// two 8-byte costs, next hole, a 4-byte drill cost and four count bytes.
        /// </summary>
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.BlacksmithQuote);
            w.WriteByte(Slot);
            w.WriteByte((byte)(Equipped ? 1 : 0));
            w.WriteByte((byte)(Found ? 1 : 0));
            w.WriteLong(RepairCost);
            w.WriteLong(RepairAllWornCost);
            w.WriteByte(NextHole);
            w.WriteInt(DrillCost);
            WriteIds(ref w, DrillStoneIds);
            // Each hole entry is 9 bytes plus its gem id list, which is 1 count byte and 2 bytes
            // per id.
            int holes = Holes == null ? 0 : Math.Min(Holes.Count, MaxHoles);
            w.WriteByte((byte)holes);
            for (int i = 0; i < holes; i++)
            {
                // The sbyte level is cast to a byte, so -1 goes out as 255 and the sbyte cast in
                // Read turns it back into -1.
                w.WriteByte((byte)Holes[i].Level);
                w.WriteInt(Holes[i].InlayCost);
                w.WriteInt(Holes[i].RemoveCost);
                WriteIds(ref w, Holes[i].GemStoneIds);
            }
            // Each stone entry takes 7 bytes: a 2-byte id, the drill flag, the two hole range
            // bytes and a 2-byte count.
            int stones = Stones == null ? 0 : Math.Min(Stones.Count, MaxStones);
            w.WriteByte((byte)stones);
            for (int i = 0; i < stones; i++)
            {
                var s = Stones[i];
                w.WriteUShort(s.ItemId);
                w.WriteByte((byte)(s.Drill ? 1 : 0));
                w.WriteByte(s.HoleFrom);
                w.WriteByte(s.HoleTo);
                w.WriteUShort(s.Count);
            }
            // Odds share the MaxStones cap with Stones, and each odds entry is 5 bytes.
            int odds = Odds == null ? 0 : Math.Min(Odds.Count, MaxStones);
            w.WriteByte((byte)odds);
            for (int i = 0; i < odds; i++)
            {
                w.WriteUShort(Odds[i].ItemId);
                w.WriteByte(Odds[i].Chipped);
                w.WriteByte(Odds[i].Success);
                w.WriteByte(Odds[i].Flash);
            }
        }

        public static BlacksmithQuotePacket Read(ref PacketReader r)
        {
            var p = new BlacksmithQuotePacket();
            p.Slot = r.ReadByte();
            p.Equipped = r.ReadByte() != 0;
            p.Found = r.ReadByte() != 0;
            p.RepairCost = r.ReadLong();
            p.RepairAllWornCost = r.ReadLong();
            p.NextHole = r.ReadByte();
            p.DrillCost = r.ReadInt();
            p.DrillStoneIds = ReadIds(ref r);
            int holes = r.ReadByte();
            p.Holes = new List<BlacksmithHoleQuote>(holes);
            for (int i = 0; i < holes; i++)
            {
                // The lists are created from the received counts, so a decoded quote always has
                // non-null lists, even when the server wrote null ones.
                p.Holes.Add(new BlacksmithHoleQuote
                {
                    Level = (sbyte)r.ReadByte(),
                    InlayCost = r.ReadInt(),
                    RemoveCost = r.ReadInt(),
                    GemStoneIds = ReadIds(ref r),
                });
            }
            int stones = r.ReadByte();
            p.Stones = new List<BlacksmithStone>(stones);
            for (int i = 0; i < stones; i++)
            {
                p.Stones.Add(new BlacksmithStone
                {
                    ItemId = r.ReadUShort(),
                    Drill = r.ReadByte() != 0,
                    HoleFrom = r.ReadByte(),
                    HoleTo = r.ReadByte(),
                    Count = r.ReadUShort(),
                });
            }
            int odds = r.ReadByte();
            p.Odds = new List<BlacksmithStoneOdds>(odds);
            for (int i = 0; i < odds; i++)
            {
                p.Odds.Add(new BlacksmithStoneOdds
                {
                    ItemId = r.ReadUShort(),
                    Chipped = r.ReadByte(),
                    Success = r.ReadByte(),
                    Flash = r.ReadByte(),
                });
            }
            return p;
        }
    }

    /// <summary>Kết quả của một ý muốn: loại vừa làm và lý do bị từ chối; client đổi mã ra chữ.</summary>
    public struct BlacksmithResultPacket
    {
        public BlacksmithAction Action;
        public BlacksmithRejection Reason;

        /// <summary>Cấp của viên đá vừa có, <c>-1</c> khi không có.</summary>
        public sbyte GemLevel;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.BlacksmithResult);
            w.WriteByte((byte)Action);
            w.WriteByte((byte)Reason);
            // A GemLevel of -1, meaning no gem, becomes byte 255 on the wire and is restored by
            // the sbyte cast in Read.
            w.WriteByte((byte)GemLevel);
        }

        public static BlacksmithResultPacket Read(ref PacketReader r)
        {
            var packet = new BlacksmithResultPacket();
            packet.Action = (BlacksmithAction)r.ReadByte();
            packet.Reason = (BlacksmithRejection)r.ReadByte();
            packet.GemLevel = (sbyte)r.ReadByte();
            return packet;
        }
    }
}
