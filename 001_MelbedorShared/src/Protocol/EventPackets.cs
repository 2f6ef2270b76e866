/*
 * Defines the wire format for events, loot notices and gem exchange. Each struct's Write puts its
 * opcode byte first and then its fields, while its Read starts at the first field, so the opcode
 * must already be taken off the reader and both sides must keep the same field order. Lists go out
 * as a one-byte count followed by that many entries. Writers cap each count so it fits the byte,
 * and readers build exactly as many entries as the count they receive.
 */
using System.Collections.Generic;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// One client request about an event. Every field is written whatever the Action, so fields an
/// action does not use still take their fixed-width slots.
/// </summary>
public struct EventIntentPacket
{
    public EventAction Action;
    public long EventId;
    public ushort GoodsId;
    public ushort Count;
    /// <summary>The visited NPC.</summary>
    public string NpcKey;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.EventIntent);
        w.WriteByte((byte)Action);
        w.WriteLong(EventId);
        w.WriteUShort(GoodsId);
        w.WriteUShort(Count);
        w.WriteString(NpcKey ?? "");
    }

    public static EventIntentPacket Read(ref PacketReader r) => new()
    {
        Action = (EventAction)r.ReadByte(),
        EventId = r.ReadLong(),
        GoodsId = r.ReadUShort(),
        Count = r.ReadUShort(),
        NpcKey = r.ReadString(),
    };
}

/// <summary>
/// Server reply about an event. EventId ties it to the event it answers, Rejection carries the
/// outcome byte, and MyBoxes carries the player's box count.
/// </summary>
public struct EventResultPacket
{
    public EventAction Action;
    public EventRejection Rejection;
    /// <summary>The event this answers.</summary>
    public long EventId;
    public int MyBoxes;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.EventResult);
        w.WriteByte((byte)Action);
        w.WriteByte((byte)Rejection);
        w.WriteLong(EventId);
        w.WriteInt(MyBoxes);
    }

    public static EventResultPacket Read(ref PacketReader r) => new()
    {
        Action = (EventAction)r.ReadByte(),
        Rejection = (EventRejection)r.ReadByte(),
        EventId = r.ReadLong(),
        MyBoxes = r.ReadInt(),
    };
}

/// <summary>
/// Asks for one page of an event's ranking. Page is a single byte, so only pages 0..255 can be
/// addressed.
/// </summary>
public struct EventRankingIntentPacket
{
    public long EventId;
    public byte Page;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.EventRankingIntent);
        w.WriteLong(EventId);
        w.WriteByte(Page);
    }

    public static EventRankingIntentPacket Read(ref PacketReader r) => new()
    {
        EventId = r.ReadLong(),
        Page = r.ReadByte(),
    };
}

public struct EventRankingPacket
{
    public long EventId;
    public byte Page;
    public byte PageCount;
    public ushort MyRank;
    public int MyBoxes;
    public List<EventRankRow> Rows;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.EventRanking);
        w.WriteLong(EventId);
        w.WriteByte(Page);
        w.WriteByte(PageCount);
        w.WriteUShort(MyRank);
        w.WriteInt(MyBoxes);
        // At most 10 rows go out per page. A 13-row list sends rows 0..9 with count 10, and a null
        // list sends count 0.
        int count = Rows == null ? 0 : System.Math.Min(Rows.Count, 10);
        w.WriteByte((byte)count);
        for (int i = 0; i < count; i++)
        {
            EventRankRow row = Rows[i];
            w.WriteUShort(row.Rank);
            // A null name becomes empty and then passes through MailRules.Clip with a limit of 24
            // before it is written.
            w.WriteString(MailRules.Clip(row.Name ?? "", 24));
            w.WriteInt(row.Boxes);
        }
    }

    public static EventRankingPacket Read(ref PacketReader r)
    {
        var packet = new EventRankingPacket
        {
            EventId = r.ReadLong(),
            Page = r.ReadByte(),
            PageCount = r.ReadByte(),
            MyRank = r.ReadUShort(),
            MyBoxes = r.ReadInt(),
        };
        // Rows are read in the writer's Rank, Name, Boxes order, and the list is sized to the
        // received count, at most 255.
        int count = r.ReadByte();
        packet.Rows = new List<EventRankRow>(count);
        for (int i = 0; i < count; i++)
        {
            packet.Rows.Add(new EventRankRow { Rank = r.ReadUShort(), Name = r.ReadString(), Boxes = r.ReadInt() });
        }
        return packet;
    }
}

/// <summary>
/// Full description of one event: notice, level limits, NPC keys, cost, shop entries, and reward
/// tiers with nested item lists.
/// </summary>
public struct EventDetailPacket
{
    public long Id;
    public string Notice;
    public ushort MinLevel;
    public ushort MonsterMinLevel;
    public ushort LevelWindow;
    public ushort BoxGoodsId;
    public List<string> NpcKeys;
    public List<EventGoodsCount> Cost;
    public List<EventShopEntry> Shop;
    public List<EventRankTier> Tiers;
    public int MyBoxes;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.EventDetail);
        w.WriteLong(Id);
        // A null notice becomes empty and is passed through MailRules.Clip with a limit of 160.
        w.WriteString(MailRules.Clip(Notice ?? "", 160));
        w.WriteUShort(MinLevel);
        w.WriteUShort(MonsterMinLevel);
        w.WriteUShort(LevelWindow);
        w.WriteUShort(BoxGoodsId);
        w.WriteInt(MyBoxes);

        // Caps on write are 4 NPC keys, 5 cost entries, 5 shop entries, 5 tiers and 6 items per
        // tier. Entries past a cap are dropped rather than rejected.
        int npcCount = NpcKeys == null ? 0 : System.Math.Min(NpcKeys.Count, 4);
        w.WriteByte((byte)npcCount);
        for (int i = 0; i < npcCount; i++)
        {
            w.WriteString(NpcKeys[i] ?? "");
        }

        int costCount = Cost == null ? 0 : System.Math.Min(Cost.Count, 5);
        w.WriteByte((byte)costCount);
        for (int i = 0; i < costCount; i++)
        {
            w.WriteUShort(Cost[i].GoodsId);
            w.WriteUShort(Cost[i].Count);
        }

        int shopCount = Shop == null ? 0 : System.Math.Min(Shop.Count, 5);
        w.WriteByte((byte)shopCount);
        for (int i = 0; i < shopCount; i++)
        {
            w.WriteUShort(Shop[i].GoodsId);
            w.WriteInt(Shop[i].Gems);
        }

        int tierCount = Tiers == null ? 0 : System.Math.Min(Tiers.Count, 5);
        w.WriteByte((byte)tierCount);
        for (int i = 0; i < tierCount; i++)
        {
            EventRankTier tier = Tiers[i];
            w.WriteUShort(tier.From);
            w.WriteUShort(tier.To);
            w.WriteUShort(tier.MinBoxes);
            w.WriteLong(tier.Gold);
            w.WriteInt(tier.Gems);
            // Each tier's item count and items follow that tier's gold and gems directly. The
            // reader must therefore finish one tier's items before it starts the next tier.
            int itemCount = tier.Items == null ? 0 : System.Math.Min(tier.Items.Count, 6);
            w.WriteByte((byte)itemCount);
            for (int j = 0; j < itemCount; j++)
            {
                w.WriteByte((byte)tier.Items[j].Kind);
                w.WriteUShort(tier.Items[j].ItemId);
                w.WriteUShort(tier.Items[j].Count);
            }
        }
    }

    /// <summary>
    /// Mirrors Write field for field. MyBoxes is read right after BoxGoodsId because Write puts it
    /// there, although it is declared last.
    /// </summary>
    public static EventDetailPacket Read(ref PacketReader r)
    {
        var packet = new EventDetailPacket
        {
            Id = r.ReadLong(),
            // The notice may travel as a localization key.
            Notice = Localization.Loc.Server(r.ReadString()),
            MinLevel = r.ReadUShort(),
            MonsterMinLevel = r.ReadUShort(),
            LevelWindow = r.ReadUShort(),
            BoxGoodsId = r.ReadUShort(),
            MyBoxes = r.ReadInt(),
        };
        int npcCount = r.ReadByte();
        packet.NpcKeys = new List<string>(npcCount);
        for (int i = 0; i < npcCount; i++)
        {
            packet.NpcKeys.Add(r.ReadString());
        }
        int costCount = r.ReadByte();
        packet.Cost = new List<EventGoodsCount>(costCount);
        for (int i = 0; i < costCount; i++)
        {
            packet.Cost.Add(new EventGoodsCount { GoodsId = r.ReadUShort(), Count = r.ReadUShort() });
        }
        int shopCount = r.ReadByte();
        packet.Shop = new List<EventShopEntry>(shopCount);
        for (int i = 0; i < shopCount; i++)
        {
            packet.Shop.Add(new EventShopEntry { GoodsId = r.ReadUShort(), Gems = r.ReadInt() });
        }
        int tierCount = r.ReadByte();
        packet.Tiers = new List<EventRankTier>(tierCount);
        for (int i = 0; i < tierCount; i++)
        {
            var tier = new EventRankTier
            {
                From = r.ReadUShort(),
                To = r.ReadUShort(),
                MinBoxes = r.ReadUShort(),
                Gold = r.ReadLong(),
                Gems = r.ReadInt(),
            };
            int itemCount = r.ReadByte();
            tier.Items = new List<EventRewardItem>(itemCount);
            for (int j = 0; j < itemCount; j++)
            {
                tier.Items.Add(new EventRewardItem { Kind = (ItemKind)r.ReadByte(), ItemId = r.ReadUShort(), Count = r.ReadUShort() });
            }
            packet.Tiers.Add(tier);
        }
        return packet;
    }
}

/// <summary>
/// Announces a gained bundle at a map position. X and Y go through the Fixed16 encoding, so their
/// precision and range are those of WriteFixed16, not of a full float.
/// </summary>
public struct LootGainedPacket
{
    public LootSource Source;
    public float X;
    public float Y;
    /// <summary>What was gained, the whole bundle.</summary>
    public List<EventRewardItem> Items;
    /// <summary>The auto-sold total; only present for <see cref="LootSource.AutoSold"/>.</summary>
    public long Gold;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.LootGained);
        w.WriteByte((byte)Source);
        w.WriteFixed16(X);
        w.WriteFixed16(Y);
        // At most 8 items go out, so a 10-item bundle arrives as its first 8.
        int count = this.Items == null ? 0 : System.Math.Min(this.Items.Count, 8);
        w.WriteByte((byte)count);
        for (int i = 0; i < count; i++)
        {
            w.WriteByte((byte)this.Items[i].Kind);
            w.WriteUShort(this.Items[i].ItemId);
            w.WriteUShort(this.Items[i].Count);
        }
        // Gold is appended only for AutoSold, so the packet's length depends on Source. Read
        // checks the same condition after the items, and both sides must keep that test identical
        // or the trailing bytes misalign.
        if (Source == LootSource.AutoSold)
            w.WriteLong(Gold);
    }

    public static LootGainedPacket Read(ref PacketReader r)
    {
        var packet = new LootGainedPacket
        {
            Source = (LootSource)r.ReadByte(),
            X = r.ReadFixed16(),
            Y = r.ReadFixed16(),
        };
        int count = r.ReadByte();
        packet.Items = new List<EventRewardItem>(count);
        for (int i = 0; i < count; i++)
        {
            packet.Items.Add(new EventRewardItem { Kind = (ItemKind)r.ReadByte(), ItemId = r.ReadUShort(), Count = r.ReadUShort() });
        }
        // For any other source no bytes are consumed here and Gold is left at 0.
        packet.Gold = packet.Source == LootSource.AutoSold ? r.ReadLong() : 0;
        return packet;
    }
}

/// <summary>
/// Client request carrying a gem amount. The int is sent exactly as given, with no range check in
/// this struct.
/// </summary>
public struct ExchangeIntentPacket
{
    public int Gems;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.ExchangeIntent);
        w.WriteInt(Gems);
    }

    public static ExchangeIntentPacket Read(ref PacketReader r) => new()
    {
        Gems = r.ReadInt(),
    };
}

/// <summary>
/// Reply carrying the exchange outcome byte together with a gem amount and a gold amount.
/// </summary>
public struct ExchangeResultPacket
{
    public ExchangeResult Result;
    public int Gems;
    public long Gold;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.ExchangeResult);
        w.WriteByte((byte)Result);
        w.WriteInt(Gems);
        w.WriteLong(Gold);
    }

    public static ExchangeResultPacket Read(ref PacketReader r) => new()
    {
        Result = (ExchangeResult)r.ReadByte(),
        Gems = r.ReadInt(),
        Gold = r.ReadLong(),
    };
}
