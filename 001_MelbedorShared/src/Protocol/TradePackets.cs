using System.Collections.Generic;
using Melbedor.Shared.Combat;

namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// The trade ceremony's rules — shared so the server enforces exactly what the client's
    /// panel shows as enabled/disabled, and neither can drift from the other.
    /// </summary>
    public static class TradeRules
    {
        /// <summary>
        /// How far apart two players may stand to start a trade.
        /// </summary>
        public const double Range = 10.0;

        /// <summary>
        /// Multiple of <see cref="Range"/> the two players may drift apart before the trade is cancelled.
        /// </summary>
        public const double KeepRangeFactor = 1.5;

        public const double InviteSeconds = 30.0;
        public const double InviteCooldownSeconds = 3.0;

        /// <summary>One trade, two directions — generous for a gear-order, not unbounded.</summary>
        public const int MaxItems = 20;

        /// <summary>The most gold one side can put up.</summary>
        public const long MaxGold = 100_000_000L;

        /// <summary>
        /// A weapon can be traded only if it is unbound, exchangeable and not bound on pickup.
        /// </summary>
        public static bool Tradeable(WeaponDefinition weapon, bool bound)
        {
            // Null and already-bound weapons fail first, before any catalogue flag is read.
            if (weapon == null || bound) return false;
            if (!weapon.Exchangeable) return false;
            // Any bind type other than OnPickup passes.
            return weapon.Bind != BindType.OnPickup;
        }

        /// <summary>
        /// Armour has no catalogue check here. Only the bound flag decides.
        /// </summary>
        public static bool TradeableArmor(bool bound) => !bound;

        /// <summary>
        /// Null goods are not tradeable.
        /// </summary>
        public static bool Tradeable(GoodsDefinition goods) => goods != null && goods.Exchangeable;
    }

    /// <summary>Client → server. One of the ceremony's actions, targeted by name.</summary>
    public struct TradeIntentPacket
    {
        public TradeAction Action;
        public string TargetName;
        /// <summary>Idempotent offer state; no client-side accumulation to drift from the server.</summary>
        public long Gold;
        /// <summary>Up to 20 bag slots the client claims to be offering now.</summary>
        public List<byte> Slots;
        /// <summary>
        /// Parallel to <see cref="Slots"/>; 0 = the whole stack.
        /// </summary>
        public List<ushort> Quantities;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.TradeIntent);
            w.WriteByte((byte)Action);
            w.WriteString(TargetName ?? "");
            w.WriteLong(Gold);
            // At most 20 slots (MaxItems), since the count is one byte.
            int count = Slots == null ? 0 : System.Math.Min(Slots.Count, TradeRules.MaxItems);
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++) w.WriteByte(Slots[i]);
            // All slots first, then one quantity per slot.
            for (int i = 0; i < count; i++) w.WriteUShort(Quantities != null && i < Quantities.Count ? Quantities[i] : (ushort)0);
        }

        public static TradeIntentPacket Read(ref PacketReader r)
        {
            var packet = new TradeIntentPacket
            {
                Action = (TradeAction)r.ReadByte(),
                TargetName = r.ReadString(),
                Gold = r.ReadLong(),
            };
            int count = r.ReadByte();
            packet.Slots = new List<byte>(System.Math.Min(count, 21));
            for (int i = 0; i < count; i++)
            {
                // Every slot byte is read, even past the kept limit, so the quantity block that
                // follows still lines up.
                byte slot = r.ReadByte();
                if (packet.Slots.Count <= 20) packet.Slots.Add(slot);
            }
            // Quantities are read only when all count of them are present. Otherwise the list
            // stays empty and every slot means the whole stack.
            packet.Quantities = new List<ushort>(packet.Slots.Count);
            // A packet without the quantity list simply ends here — treated as
            // "all zeros" (whole stacks) rather than a malformed packet.
            if (r.Remaining >= count * 2)
                for (int i = 0; i < count; i++)
                {
                    ushort quantity = r.ReadUShort();
                    // Quantities beyond the kept slots are consumed but dropped, so the two lists
                    // stay parallel.
                    if (packet.Quantities.Count < packet.Slots.Count) packet.Quantities.Add(quantity);
                }
            return packet;
        }
    }

    /// <summary>
    /// Server → client: "X wants to trade with you".
    /// </summary>
    public struct TradeInvitePacket
    {
        public string FromName;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.TradeInvite);
            w.WriteString(FromName ?? "");
        }

        public static TradeInvitePacket Read(ref PacketReader r) => new() { FromName = r.ReadString() };
    }

    /// <summary>
    /// Server → client: the whole trade, sent to both sides after every change — the client
    /// redraws without computing anything.
    /// </summary>
    public struct TradeStatePacket
    {
        public string PartnerName;
        public TradeFlags Flags;
        public long MyGold;
        public long TheirGold;
        public List<TradeEntry> Mine;
        public List<TradeEntry> Theirs;

        /// <summary>Most socket holes sent per entry.</summary>
        public const int MaxHoles = 12;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.TradeState);
            w.WriteString(PartnerName ?? "");
            w.WriteByte((byte)Flags);
            w.WriteLong(MyGold);
            w.WriteLong(TheirGold);
            // Own entries go in the short form, and the partner's entries carry the detail block.
            // Read must pass the same detail flag for each list, or every later byte shifts.
            WriteEntries(ref w, Mine, detail: false);
            WriteEntries(ref w, Theirs, detail: true);
        }

        private static void WriteEntries(ref PacketWriter w, List<TradeEntry> entries, bool detail)
        {
            // At most 20 entries per side, since the count is one byte.
            int count = entries == null ? 0 : System.Math.Min(entries.Count, TradeRules.MaxItems);
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                TradeEntry e = entries[i];
                // The short form is 8 bytes: slot, kind, id, quantity, durability.
                w.WriteByte(e.BagSlot);
                w.WriteByte((byte)e.Kind);
                w.WriteUShort(e.ItemId);
                w.WriteUShort(e.Quantity);
                w.WriteUShort(e.Durability);
                if (detail)
                {
                    w.WriteUShort(e.MaxDurability);
                    w.WriteUShort(e.BloodyPveKills);
                    w.WriteUShort(e.BloodyPvpKills);
                    w.WriteUShort(e.EnhancePermille);
                    w.WriteUShort(e.ChippedPermille);
                    w.WriteUShort(e.SuccessPermille);
                    w.WriteByte(e.BloodyPveLevel);
                    w.WriteByte(e.BloodyPvpLevel);
                    w.WriteByte(e.BloodyMaxLevel);
                    // At most MaxHoles (12) holes are sent per entry.
                    int holes = e.Holes == null ? 0 : System.Math.Min(e.Holes.Length, MaxHoles);
                    w.WriteByte((byte)holes);
                    // Holes are sbyte. The byte cast keeps the bit pattern and Read casts it back,
                    // so negative values survive the trip.
                    for (int h = 0; h < holes; h++) w.WriteByte((byte)e.Holes[h]);
                }
            }
        }

        public static TradeStatePacket Read(ref PacketReader r)
        {
            var packet = new TradeStatePacket
            {
                PartnerName = r.ReadString(),
                Flags = (TradeFlags)r.ReadByte(),
                MyGold = r.ReadLong(),
                TheirGold = r.ReadLong(),
            };
            packet.Mine = ReadEntries(ref r, detail: false);
            packet.Theirs = ReadEntries(ref r, detail: true);
            return packet;
        }

        private static List<TradeEntry> ReadEntries(ref PacketReader r, bool detail)
        {
            int count = r.ReadByte();
            var entries = new List<TradeEntry>(count);
            for (int i = 0; i < count; i++)
            {
                var entry = new TradeEntry
                {
                    BagSlot = r.ReadByte(),
                    Kind = (ItemKind)r.ReadByte(),
                    ItemId = r.ReadUShort(),
                    Quantity = r.ReadUShort(),
                    Durability = r.ReadUShort(),
                };
                if (detail)
                {
                    entry.MaxDurability = r.ReadUShort();
                    entry.BloodyPveKills = r.ReadUShort();
                    entry.BloodyPvpKills = r.ReadUShort();
                    entry.EnhancePermille = r.ReadUShort();
                    entry.ChippedPermille = r.ReadUShort();
                    entry.SuccessPermille = r.ReadUShort();
                    entry.BloodyPveLevel = r.ReadByte();
                    entry.BloodyPvpLevel = r.ReadByte();
                    entry.BloodyMaxLevel = r.ReadByte();
                    int holes = r.ReadByte();
                    entry.Holes = new sbyte[holes];
                    for (int h = 0; h < holes; h++) entry.Holes[h] = (sbyte)r.ReadByte();
                }
                entries.Add(entry);
            }
            return entries;
        }
    }

    /// <summary>
    /// Server → client: the ceremony ended without succeeding, why, and with whom.
    /// </summary>
    public struct TradeClosedPacket
    {
        public TradeCloseReason Reason;
        public TradeRejection Detail;
        public string PartnerName;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.TradeClosed);
            w.WriteByte((byte)Reason);
            w.WriteByte((byte)Detail);
            // A null partner name is sent as empty.
            w.WriteString(PartnerName ?? "");
        }

        public static TradeClosedPacket Read(ref PacketReader r) => new()
        {
            Reason = (TradeCloseReason)r.ReadByte(),
            Detail = (TradeRejection)r.ReadByte(),
            PartnerName = r.ReadString(),
        };
    }

    /// <summary>Server → client: the ceremony refused the intent itself, and says exactly why.</summary>
    public struct TradeRejectedPacket
    {
        public TradeRejection Reason;
        public string Subject;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.TradeRejected);
            w.WriteByte((byte)Reason);
            // A null subject is sent as empty.
            w.WriteString(Subject ?? "");
        }

        public static TradeRejectedPacket Read(ref PacketReader r) => new()
        {
            Reason = (TradeRejection)r.ReadByte(),
            Subject = r.ReadString(),
        };
    }
}
