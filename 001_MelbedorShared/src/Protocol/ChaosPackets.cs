/*
 * Serializes the chaos exchange. The client sends an action with up to three invited names. The
 * server replies with the whole state: turn and purchase counters, prices, invite limits and up to
 * four reward pairs. Write puts the opcode first and Read starts after it, so the caller consumes
 * the opcode before dispatching, and both sides must keep the same field order.
 */
using System;

namespace Melbedor.Shared.Protocol
{
    /// <summary>A request for the chaos feature: the action and, for invites, the names.</summary>
    public struct ChaosIntentPacket
    {
        public const int MaxNames = 3;

        public ChaosAction Action;

        /// <summary>Invited names, at most <see cref="MaxNames"/>.</summary>
        public string[] Names;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.ChaosIntent);
            w.WriteByte((byte)Action);
            // A null Names writes count 0, and more than MaxNames names are cut to the first
            // three. A null entry goes out as an empty string, so it reads back as empty, not
            // null.
            int count = Names == null ? 0 : Math.Min(Names.Length, MaxNames);
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++) w.WriteString(Names[i] ?? "");
        }

        public static ChaosIntentPacket Read(ref PacketReader r)
        {
            var packet = new ChaosIntentPacket();
            packet.Action = (ChaosAction)r.ReadByte();
            // Read applies the same cap, so Names never holds more than three entries. It is an
            // empty array, not null, when no names were sent.
            int count = Math.Min((int)r.ReadByte(), MaxNames);
            packet.Names = new string[count];
            for (int i = 0; i < count; i++) packet.Names[i] = r.ReadString();
            return packet;
        }
    }

    /// <summary>The state of the chaos feature: turns, purchases, prices, invites and the last rewards.</summary>
    public struct ChaosStatePacket
    {
        public const int MaxRewards = 4;

        /// <summary>Why the last attempt was refused, <see cref="ChaosRejection.None"/> otherwise.</summary>
        public ChaosRejection Rejection;

        public byte TurnsLeft;
        public byte TurnsTotal;

        public byte Bought;
        public byte MaxBought;

        /// <summary>Price of the next purchase.</summary>
        public int NextBuyPrice;

        public int GemCost;

        public bool Fresh;

        /// <summary>Whether the character can invite.</summary>
        public bool CanInvite;

        public byte InviteMax;
        public byte Invited;

        /// <summary>Reward items of the last run, with their counts in <see cref="RewardCounts"/>.</summary>
        public ushort[] RewardGoods;

        public ushort[] RewardCounts;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.ChaosState);
            w.WriteByte((byte)Rejection);
            w.WriteByte(TurnsLeft);
            w.WriteByte(TurnsTotal);
            w.WriteByte(Bought);
            w.WriteByte(MaxBought);
            w.WriteInt(NextBuyPrice);
            w.WriteInt(GemCost);
            // Each bool takes one byte through WriteBool, and ReadBool reads it back as true for
            // any nonzero byte.
            w.WriteBool(Fresh);
            w.WriteBool(CanInvite);
            w.WriteByte(InviteMax);
            w.WriteByte(Invited);
            // Rewards go out as pairs of good id and count, 4 bytes per pair, up to MaxRewards.
            // RewardCounts is indexed by the same i, so it must be non-null and at least as long
            // as the written count.
            int rewards = RewardGoods == null ? 0 : Math.Min(RewardGoods.Length, MaxRewards);
            w.WriteByte((byte)rewards);
            for (int i = 0; i < rewards; i++)
            {
                w.WriteUShort(RewardGoods[i]);
                w.WriteUShort(RewardCounts[i]);
            }
        }

        public static ChaosStatePacket Read(ref PacketReader r)
        {
            var p = new ChaosStatePacket();
            p.Rejection = (ChaosRejection)r.ReadByte();
            p.TurnsLeft = r.ReadByte();
            p.TurnsTotal = r.ReadByte();
            p.Bought = r.ReadByte();
            p.MaxBought = r.ReadByte();
            p.NextBuyPrice = r.ReadInt();
            p.GemCost = r.ReadInt();
            p.Fresh = r.ReadBool();
            p.CanInvite = r.ReadBool();
            p.InviteMax = r.ReadByte();
            p.Invited = r.ReadByte();
            // Both arrays are sized from the same count byte, so after Read their lengths are
            // always equal.
            int rewards = r.ReadByte();
            p.RewardGoods = new ushort[rewards];
            p.RewardCounts = new ushort[rewards];
            for (int i = 0; i < rewards; i++)
            {
                p.RewardGoods[i] = r.ReadUShort();
                p.RewardCounts[i] = r.ReadUShort();
            }
            return p;
        }
    }
}
