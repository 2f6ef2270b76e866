using System;
using System.Collections.Generic;
using Melbedor.Shared.Items;
using Melbedor.Shared.Social;

namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// One page of guild members (opcode 0x4c). A player in no guild gets Count = 0.
    /// </summary>
    public struct GuildRosterPacket
    {
        /// <summary>
        /// Count is written as given, not checked against this limit; the caller keeps it at or
        /// under 20.
        /// </summary>
        public const int MembersPerPage = 20; // roster rows visible at once in the panel.

        public byte Page;      // 0-based, echoed from the request.
        public byte PageCount;
        public byte Count;

        /// <summary>
        /// Writes only the opcode and the three header bytes. The caller then appends exactly Count
        /// rows with WriteMember, because the reader loops on Count to know how many ReadMember
        /// calls to make.
        /// </summary>
        public void WriteHeader(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.GuildRoster);
            w.WriteByte(Page);
            w.WriteByte(PageCount);
            w.WriteByte(Count);
        }

        /// <summary>
        /// Field order must match ReadMember exactly: name, rank, level, online flag, offline
        /// minutes, contribution. A null name goes out as an empty string. Level travels as an
        /// unsigned 16-bit value, so callers keep it within 0 to 65535.
        /// </summary>
        public static void WriteMember(ref PacketWriter w, string name, GuildRank rank,
            int level, bool online, int offlineMinutes, long contributed = 0)
        {
            w.WriteString(name ?? "");
            w.WriteByte((byte)rank);
            w.WriteUShort((ushort)level);
            w.WriteBool(online);
            // A long absence saturates at the field's maximum instead of wrapping.
            w.WriteUShort((ushort)Math.Clamp(offlineMinutes, 0, ushort.MaxValue));
            w.WriteLong(contributed); // the guild panel's contribution column.
        }

        /// <summary>
        /// Reads the three bytes after the opcode. The opcode itself is consumed by whatever
        /// dispatched the packet, so every Read here starts at the first field.
        /// </summary>
        public static GuildRosterPacket ReadHeader(ref PacketReader r) => new GuildRosterPacket
        {
            Page = r.ReadByte(),
            PageCount = r.ReadByte(),
            Count = r.ReadByte(),
        };

        /// <summary>
        /// For callers that don't need the contribution. It still reads the long, so the reader
        /// stays aligned on the next row.
        /// </summary>
        public static (string name, GuildRank rank, int level, bool online, int offlineMinutes)
            ReadMember(ref PacketReader r) => ReadMember(ref r, out _);

        /// <summary>
        /// Every row carries the contribution long. Each row must therefore be read through one of
        /// these two overloads, in the order WriteMember writes it.
        /// </summary>
        public static (string name, GuildRank rank, int level, bool online, int offlineMinutes)
            ReadMember(ref PacketReader r, out long contributed)
        {
            var name = r.ReadString();
            var rank = (GuildRank)r.ReadByte();
            int level = r.ReadUShort();
            bool online = r.ReadBool();
            int offlineMinutes = r.ReadUShort();
            contributed = r.ReadLong();
            return (name, rank, level, online, offlineMinutes);
        }
    }

    /// <summary>
    /// One page of the guild's activity history (opcode 0x6d). Time is sent as minutes
    /// ago rather than wall-clock, so the two machines' clocks do not have to agree.
    /// </summary>
    public struct GuildLogPacket
    {
        public const int RowsPerPage = 25; // log rows visible at once in the panel.

        public byte Page;
        public byte PageCount;
        public byte Count;

        /// <summary>
        /// Same header layout as the roster: opcode, page, page count, row count. Count must equal
        /// the number of WriteRow calls that follow.
        /// </summary>
        public void WriteHeader(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.GuildLog);
            w.WriteByte(Page);
            w.WriteByte(PageCount);
            w.WriteByte(Count);
        }

        /// <summary>
        /// Null actor or detail is sent as an empty string, so ReadRow never sees a missing string.
        /// Field order must match ReadRow.
        /// </summary>
        public static void WriteRow(ref PacketWriter w, GuildLogKind kind, string actor,
            long amount, string detail, int minutesAgo)
        {
            w.WriteByte((byte)kind);
            w.WriteString(actor ?? "");
            w.WriteLong(amount);
            w.WriteString(detail ?? "");
            // A negative age, such as a row stamped after the send time, is sent as 0 minutes ago.
            w.WriteInt(Math.Max(0, minutesAgo));
        }

        public static GuildLogPacket ReadHeader(ref PacketReader r) => new GuildLogPacket
        {
            Page = r.ReadByte(),
            PageCount = r.ReadByte(),
            Count = r.ReadByte(),
        };

        public static (GuildLogKind kind, string actor, long amount, string detail, int minutesAgo)
            ReadRow(ref PacketReader r)
        {
            var kind = (GuildLogKind)r.ReadByte();
            var actor = r.ReadString();
            var amount = r.ReadLong();
            var detail = r.ReadString();
            int minutesAgo = r.ReadInt();
            return (kind, actor, amount, detail, minutesAgo);
        }
    }

    /// <summary>
    /// The guild goods shop (opcode 0x6e): what the caller's guild can buy with its
    /// contribution. Contribution rides along so the client can compare it against
    /// each price. At most 60 entries.
    /// </summary>
    public struct GuildShopPacket
    {
        public const int MaxEntries = 60;

        public long Contribution;
        public System.Collections.Generic.List<GuildShopEntry> Entries;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.GuildShop);
            w.WriteLong(Contribution);
            // A null list sends zero entries, and a longer list is cut to its first 60. For
            // example, 75 entries go out as 60. The count then always fits its one-byte prefix.
            int n = Entries == null ? 0 : Math.Min(Entries.Count, MaxEntries);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++)
            {
                // Entry order is goods id, price, needed guild level. Read consumes them in
                // exactly this order.
                w.WriteUShort(Entries[i].GoodsId);
                w.WriteInt(Entries[i].Price);
                w.WriteByte(Entries[i].NeedGuildLevel);
            }
        }

        public static GuildShopPacket Read(ref PacketReader r)
        {
            var p = new GuildShopPacket { Contribution = r.ReadLong() };
            // The count comes from a single byte, so the list never starts with more than 255
            // slots.
            int n = r.ReadByte();
            p.Entries = new System.Collections.Generic.List<GuildShopEntry>(n);
            for (int i = 0; i < n; i++)
            {
                p.Entries.Add(new GuildShopEntry
                {
                    GoodsId = r.ReadUShort(),
                    Price = r.ReadInt(),
                    NeedGuildLevel = r.ReadByte(),
                });
            }
            return p;
        }
    }

    /// <summary>
    /// The guild wars state (opcode 0x6f), sent as one packet.
    /// </summary>
    public struct GuildWarStatePacket
    {
        public const int MaxHistory = 10;

        public GuildWarPhase Phase;
        /// <summary>Seconds until the next change; 0 when nothing scheduled.</summary>
        public int SecondsToNext;
        public bool Registered;
        public byte RegisteredCount;
        public long RegisterCost;
        public ushort StartMinute;
        public byte DaysMask;
        public byte Round;
        public bool CanEnter;
        public byte Boxes;
        public System.Collections.Generic.List<GuildWarHistoryEntry> History;
        /// <summary>Guild-lock countdown for the panel banner; sent as zero when idle.</summary>
        public int EventLockSeconds;

        /// <summary>
        /// Every field is always written in a fixed order, so Read consumes them all
        /// unconditionally in the same sequence.
        /// </summary>
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.GuildWarState);
            w.WriteByte((byte)Phase);
            w.WriteInt(SecondsToNext);
            w.WriteBool(Registered);
            w.WriteByte(RegisteredCount);
            w.WriteLong(RegisterCost);
            w.WriteUShort(StartMinute);
            w.WriteByte(DaysMask);
            w.WriteByte(Round);
            w.WriteBool(CanEnter);
            w.WriteByte(Boxes);
            // At most 10 history rows go out, and a null list sends none. Each row carries
            // opponent, result, minutes ago.
            int n = History == null ? 0 : Math.Min(History.Count, MaxHistory);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++)
            {
                // A null opponent name is written as an empty string.
                w.WriteString(History[i].Opponent ?? "");
                w.WriteByte((byte)History[i].Result);
                w.WriteInt(History[i].MinutesAgo);
            }
            // EventLockSeconds comes after the history rows, so a reader only reaches it once the
            // whole history is consumed. A negative value goes out as 0.
            w.WriteInt(Math.Max(0, EventLockSeconds));
        }

        public static GuildWarStatePacket Read(ref PacketReader r)
        {
            var p = new GuildWarStatePacket
            {
                Phase = (GuildWarPhase)r.ReadByte(),
                SecondsToNext = r.ReadInt(),
                Registered = r.ReadBool(),
                RegisteredCount = r.ReadByte(),
                RegisterCost = r.ReadLong(),
                StartMinute = r.ReadUShort(),
                DaysMask = r.ReadByte(),
                Round = r.ReadByte(),
                CanEnter = r.ReadBool(),
                Boxes = r.ReadByte(),
            };
            int n = r.ReadByte();
            p.History = new System.Collections.Generic.List<GuildWarHistoryEntry>(n);
            for (int i = 0; i < n; i++)
            {
                p.History.Add(new GuildWarHistoryEntry
                {
                    Opponent = r.ReadString(),
                    Result = (GuildWarResult)r.ReadByte(),
                    MinutesAgo = r.ReadInt(),
                });
            }
            // Must follow the history loop, matching the order Write uses.
            p.EventLockSeconds = r.ReadInt();
            return p;
        }
    }

    /// <summary>
    /// The live score banner inside a round (opcode 0x70).
    /// </summary>
    public struct GuildWarScorePacket
    {
        public string MyGuild;
        public string EnemyGuild;
        public ushort MyAlive;
        public ushort EnemyAlive;
        public ushort MyKills;
        public ushort EnemyKills;
        public ushort SecondsLeft;
        public bool Ended;
        public GuildWarResult Result; // meaningful only when Ended
        /// <summary>True during the pre-battle countdown.</summary>
        public bool Preparing;

        /// <summary>
        /// Result is always written, even mid-round. Readers look at it only once Ended is true.
        /// </summary>
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.GuildWarScore);
            w.WriteString(MyGuild ?? "");
            w.WriteString(EnemyGuild ?? "");
            w.WriteUShort(MyAlive);
            w.WriteUShort(EnemyAlive);
            w.WriteUShort(MyKills);
            w.WriteUShort(EnemyKills);
            w.WriteUShort(SecondsLeft);
            w.WriteBool(Ended);
            w.WriteByte((byte)Result);
            w.WriteBool(Preparing);
        }

        public static GuildWarScorePacket Read(ref PacketReader r) => new GuildWarScorePacket
        {
            MyGuild = r.ReadString(),
            EnemyGuild = r.ReadString(),
            MyAlive = r.ReadUShort(),
            EnemyAlive = r.ReadUShort(),
            MyKills = r.ReadUShort(),
            EnemyKills = r.ReadUShort(),
            SecondsLeft = r.ReadUShort(),
            Ended = r.ReadBool(),
            Result = (GuildWarResult)r.ReadByte(),
            Preparing = r.ReadBool(),
        };
    }

    /// <summary>
    /// Client asks to equip the item in the given bag slot.
    /// </summary>
    public struct EquipIntentPacket
    {
        public byte BagSlot;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.EquipItem);
            w.WriteByte(BagSlot);
        }

        public static EquipIntentPacket Read(ref PacketReader r) => new EquipIntentPacket
        {
            BagSlot = r.ReadByte(),
        };
    }

    /// <summary>
    /// Client asks to throw away items from the given bag slot.
    /// </summary>
    public struct DropItemIntentPacket
    {
        public byte BagSlot;
        public ushort Quantity;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.DropItem);
            w.WriteByte(BagSlot);
            w.WriteUShort(Quantity);
        }

        public static DropItemIntentPacket Read(ref PacketReader r) => new DropItemIntentPacket
        {
            BagSlot = r.ReadByte(),
            Quantity = r.ReadUShort(),
        };
    }

    /// <summary>Client asks to take an equipped piece off.</summary>
    public struct UnequipIntentPacket
    {
        public byte EquipSlot; // an EquipmentSlots value

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.UnequipItem);
            w.WriteByte(EquipSlot);
        }

        public static UnequipIntentPacket Read(ref PacketReader r) => new UnequipIntentPacket
        {
            EquipSlot = r.ReadByte(),
        };
    }

    /// <summary>
    /// Why an equip request was refused. Everything except Accepted is a refusal worth
    /// telling the player about.
    /// </summary>
    public enum EquipRejection : byte
    {
        Accepted = 0,
        EmptySlot = 1,
        NotWayGear = 2,
        LevelTooLow = 3,
        StrengthTooLow = 4,
        AgilityTooLow = 5,
        BagNotFound = 6,
        BagFull = 7,
        NotEnoughGems = 8,
        ClassRefused = 9,
        VaultLocked = 10,
    }

    /// <summary>
    /// The server's answer to an un/equip request, carrying the reason and the slot.
    /// </summary>
    public struct EquipRejectedPacket
    {
        public EquipRejection Reason;
        public byte Slot; // the bag or equip slot the request named

        public void Write(ref PacketWriter w)
        {
            // Accepted and refusals share this opcode, and Reason = Accepted is the success case.
            w.WriteByte((byte)ServerOpcode.EquipRejected);
            w.WriteByte((byte)Reason);
            w.WriteByte(Slot);
        }

        public static EquipRejectedPacket Read(ref PacketReader r) => new EquipRejectedPacket
        {
            Reason = (EquipRejection)r.ReadByte(),
            Slot = r.ReadByte(),
        };
    }

    /// <summary>
    /// The caller's inventory: a header with bag capacity, row count and currencies,
    /// then bag slot rows, then a count-prefixed run of equip rows.
    /// </summary>
    public struct InventorySnapshotPacket
    {
        public const int MaxBagSlots = 100;

        /// <summary>
        /// Sequence on the wire: this header, then bagCount WriteSlot rows, then WriteEquipCount
        /// and that many equip rows. The reader walks the same sequence.
        /// </summary>
        public static void WriteHeader(ref PacketWriter w, byte bagCapacity, byte bagCount,
            long gold, long gems)
        {
            w.WriteByte((byte)ServerOpcode.InventorySnapshot);
            w.WriteByte(bagCapacity);
            w.WriteByte(bagCount);
            w.WriteLong(gold);
            w.WriteLong(gems);
        }

        /// <summary>One bag slot, row form.</summary>
        public static void WriteSlot(ref PacketWriter w,
            byte slot, ItemKind kind, ushort itemId, ushort quantity, ushort durability,
            ushort gems = 0)
        {
            // The slot index leads each row, so rows need not cover every slot or arrive in order.
            w.WriteByte(slot);
            // Row layout: [kind][id][qty][dur][gems].
            w.WriteByte((byte)kind);
            w.WriteUShort(itemId);
            w.WriteUShort(quantity);
            w.WriteUShort(durability);
            // Always written, as 0 when the caller omits it, so every row has the same shape for
            // ReadSlot.
            w.WriteUShort(gems);
        }

        /// <summary>How many equip rows follow the bag slots.</summary>
        public static void WriteEquipCount(ref PacketWriter w, byte count) => w.WriteByte(count);

        /// <summary>
        /// bagCount is widened to int so callers can loop on it directly.
        /// </summary>
        public static (byte bagCapacity, int bagCount, long gold, long gems) ReadHeader(
            ref PacketReader r)
        {
            byte cap = r.ReadByte();
            int count = r.ReadByte();
            long gold = r.ReadLong();
            long gems = r.ReadLong();
            return (cap, count, gold, gems);
        }

        public static (byte slot, ItemKind kind, ushort itemId, ushort quantity,
            ushort durability, ushort gems) ReadSlot(ref PacketReader r)
        {
            byte slot = r.ReadByte();
            var kind = (ItemKind)r.ReadByte();
            ushort itemId = r.ReadUShort();
            ushort qty = r.ReadUShort();
            ushort dur = r.ReadUShort();
            ushort gems = r.ReadUShort();
            return (slot, kind, itemId, qty, dur, gems);
        }

        public static int ReadEquipCount(ref PacketReader r) => r.ReadByte();
    }

    /// <summary>
    /// Use a consumable. `Choice` is the entry the client picked; 0 means "no caller choice".
    ///
    /// `Count` is how many to use at once. A packet without it still parses - a missing
    /// or zero Count means 1.
    /// </summary>
    public struct UseItemIntentPacket
    {
        public byte BagSlot;
        public ushort GoodsId; // the goods id the client believes is in the slot
        public byte Choice;
        public byte Count;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.UseItem);
            w.WriteByte(BagSlot);
            w.WriteUShort(GoodsId);
            w.WriteByte(Choice);
            // A Count of 0 is written as is; the reader turns it into 1.
            w.WriteByte(Count);
        }

        public static UseItemIntentPacket Read(ref PacketReader r)
        {
            byte bag = r.ReadByte();
            ushort goodsId = r.ReadUShort();
            byte choice = r.ReadByte();
            // Remaining is checked only for Count, the last field. The fields before it are always
            // required.
            byte count = r.Remaining > 0 ? r.ReadByte() : (byte)1;
            if (count == 0) count = 1; // zero reads as one
            return new UseItemIntentPacket
            {
                BagSlot = bag,
                GoodsId = goodsId,
                Choice = choice,
                Count = count
            };
        }
    }

    /// <summary>
    /// Server reply to an applied use. Gains are the delta as the server applied it -
    /// 0 for a stat that was already full. The cooldown travels in tenths of a second,
    /// with the group the server resolved for it.
    /// </summary>
    public struct ItemUsedPacket
    {
        public ushort GoodsId;            // echoes the use
        public string CooldownGroup;      // empty = nothing to start
        public float CooldownSeconds;     // 0 when the use started no cooldown
        public int HpGained;
        public int MpGained;
        public int GemsGained;
        public long GoldGained;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.ItemUsed);
            w.WriteUShort(GoodsId);
            w.WriteString(CooldownGroup ?? "");
            // Sent as whole tenths via Tenths, so the reader sees a value rounded up to the next
            // 0.1 s.
            w.WriteUShort(Tenths(CooldownSeconds));
            w.WriteInt(HpGained);
            w.WriteInt(MpGained);
            w.WriteInt(GemsGained);
            w.WriteLong(GoldGained);
        }

        /// <summary>Seconds to the packet's integer tenths, rounded up and saturated -
        /// a window shorter than one tenth must not read back as "no cooldown at all".</summary>
        public static ushort Tenths(float seconds)
        {
            // For example, 2.5 s becomes 25, and 0.04 s becomes 0.4 and rounds up to 1, which
            // reads back as 0.1 s. 7000 s reaches the 65535 cap and reads back as 6553.5 s.
            float tenths = seconds * 10f;
            // Zero and negative inputs both mean no cooldown and go out as 0.
            if (tenths <= 0f) return 0;
            return tenths >= 65535f ? ushort.MaxValue : (ushort)Math.Ceiling(tenths);
        }

        public static ItemUsedPacket Read(ref PacketReader r)
        {
            // Dividing by 10 restores seconds. The value read back is the rounded-up one, never
            // below what the sender held.
            return new ItemUsedPacket
            {
                GoodsId = r.ReadUShort(),
                CooldownGroup = r.ReadString(),
                CooldownSeconds = r.ReadUShort() / 10f,
                HpGained = r.ReadInt(),
                MpGained = r.ReadInt(),
                GemsGained = r.ReadInt(),
                GoldGained = r.ReadLong()
            };
        }
    }

    /// <summary>
    /// Server reply when a use was refused. SecondsLeft carries the remaining cooldown,
    /// 0 when unknown.
    /// </summary>
    public struct ItemUseRejectedPacket
    {
        public ItemUseRejection Reason;
        public ushort GoodsId;                 // 0 when not tied to one goods id
        public float SecondsLeft;              // live cooldown remainder (0 = unknown)

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.ItemUseRejected);
            w.WriteByte((byte)Reason);
            w.WriteUShort(GoodsId);
            // Same rounding as ItemUsedPacket, so a remainder under 0.1 s still reads back as
            // nonzero.
            w.WriteUShort(ItemUsedPacket.Tenths(SecondsLeft));
        }

        public static ItemUseRejectedPacket Read(ref PacketReader r)
        {
            return new ItemUseRejectedPacket
            {
                Reason = (ItemUseRejection)r.ReadByte(),
                GoodsId = r.ReadUShort(),
                SecondsLeft = r.ReadUShort() / 10f
            };
        }
    }

    /// <summary>
    /// Active EXP boost - opcode 131. Remaining seconds as of the packet's send; the client
    /// counts down locally between packets.
    /// </summary>
    public struct ExpBoostPacket
    {
        public uint SecondsLeft;  // 0 = no active boost (the client hides the timer)
        public byte Multiplier;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.ExpBoost);
            w.WriteUInt(SecondsLeft);
            w.WriteByte(Multiplier);
        }

        public static ExpBoostPacket Read(ref PacketReader r) => new ExpBoostPacket
        {
            SecondsLeft = r.ReadUInt(),
            Multiplier = r.ReadByte(),
        };
    }

    /// <summary>Damage twin of <see cref="ExpBoostPacket"/> - opcode 132.</summary>
    public struct DamageBoostPacket
    {
        public uint SecondsLeft;  // 0 = inactive
        public byte Multiplier;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.DamageBoost);
            w.WriteUInt(SecondsLeft);
            w.WriteByte(Multiplier);
        }

        public static DamageBoostPacket Read(ref PacketReader r) => new DamageBoostPacket
        {
            SecondsLeft = r.ReadUInt(),
            Multiplier = r.ReadByte()
        };
    }

    /// <summary>
    /// Client asks for one page of a board (opcode 85).
    /// </summary>
    public struct LeaderboardIntentPacket
    {
        public LeaderboardBoard Board;
        public byte Page;                // 0-based

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.Leaderboard);
            w.WriteByte((byte)Board);
            w.WriteByte(Page);
        }

        public static LeaderboardIntentPacket Read(ref PacketReader r) => new LeaderboardIntentPacket
        {
            Board = (LeaderboardBoard)r.ReadByte(),
            Page = r.ReadByte(),
        };
    }

    /// <summary>
    /// One page of a board (opcode 114): up to 10 rows, plus the caller's own rank
    /// (MyRank, 0 = not ranked) and value.
    /// </summary>
    public struct LeaderboardPacket
    {
        public LeaderboardBoard Board;
        public byte Page;                // echoed
        /// <summary>
        /// How many pages the board has - what the client arms its Left/Right
        /// arrows from.
        /// </summary>
        public byte PageCount;
        public ushort MyRank;            // caller's own board rank; 0 = not ranked
        public long MyValue;             // caller's own raw value
        public List<LeaderboardRow> Rows;

        /// <summary>
        /// Names longer than this are truncated on the wire.
        /// </summary>
        public const int MaxNameChars = 24;

        /// <summary>
        /// Scale factor for level values on the level board.
        /// </summary>
        public const long LevelScale = 1000000000000L;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.Leaderboard);
            w.WriteByte((byte)Board);
            w.WriteByte(Page);
            w.WriteByte(PageCount);
            w.WriteUShort(MyRank);
            w.WriteLong(MyValue);
            // At most 10 rows go out per page; a null list sends none.
            int n = Rows == null ? 0 : Math.Min(Rows.Count, 10);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++)
            {
                var row = Rows[i];
                // Null names become empty, and longer names keep only their first 24 characters.
                // For example, a 30-character name is cut to 24.
                string safeName = row.Name ?? "";
                if (safeName.Length > MaxNameChars) safeName = safeName.Substring(0, MaxNameChars);
                w.WriteUShort(row.Rank);
                w.WriteString(safeName);
                w.WriteUShort(row.Extra);
                w.WriteLong(row.Value);
            }
        }

        public static LeaderboardPacket Read(ref PacketReader r)
        {
            var p = new LeaderboardPacket
            {
                Board = (LeaderboardBoard)r.ReadByte(),
                Page = r.ReadByte(),
                PageCount = r.ReadByte(),
                MyRank = r.ReadUShort(),
                MyValue = r.ReadLong(),
            };
            int n = r.ReadByte();
            p.Rows = new System.Collections.Generic.List<LeaderboardRow>(n);
            for (int i = 0; i < n; i++)
            {
                p.Rows.Add(new LeaderboardRow
                {
                    Rank = r.ReadUShort(),
                    Name = r.ReadString(),
                    Extra = r.ReadUShort(),
                    Value = r.ReadLong(),
                });
            }
            return p;
        }
    }

    /// <summary>
    /// Active live events (opcode 124). Titles are clipped to 40 characters.
    /// </summary>
    public struct LiveEventsPacket
    {
        public const int MaxEvents = 7;
        public const int MaxTitleChars = 40;

        public List<LiveEventInfo> Events;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.LiveEvents);
            // At most 7 events go out; a null list sends none.
            int n = Events == null ? 0 : Math.Min(Events.Count, MaxEvents);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++)
            {
                var e = Events[i];
                w.WriteLong(e.Id);
                w.WriteByte((byte)e.Type);
                w.WriteUShort(e.MultiplierPercent);
                // Clip also turns a null title into an empty string before writing.
                w.WriteString(MailRules.Clip(e.Title, MaxTitleChars));
                w.WriteLong(e.StartsAtUnix);
                w.WriteLong(e.EndsAtUnix);
            }
        }

        public static LiveEventsPacket Read(ref PacketReader r)
        {
            var p = new LiveEventsPacket();
            int n = r.ReadByte();
            p.Events = new List<LiveEventInfo>(n);
            for (int i = 0; i < n; i++)
            {
                p.Events.Add(new LiveEventInfo
                {
                    Id = r.ReadLong(),
                    Type = (LiveEventType)r.ReadByte(),
                    MultiplierPercent = r.ReadUShort(),
                    Title = Melbedor.Shared.Localization.Loc.Server(r.ReadString()),
                    StartsAtUnix = r.ReadLong(),
                    EndsAtUnix = r.ReadLong()
                });
            }
            return p;
        }
    }

    /// <summary>
    /// One top-up gift's full milestone table (opcode 133): for each milestone the
    /// amount, the gold and gems, and up to six reward items.
    /// </summary>
    public struct TopUpGiftDetailPacket
    {
        public const int MaxMilestones = 16;
        public const int MaxItems = 6;

        public long Id;
        public System.Collections.Generic.List<TopUpGiftMilestone> Milestones;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.TopUpGiftDetail);
            w.WriteLong(Id);
            // Both levels are capped independently: at most 16 milestones, each with at most 6
            // items. Null lists send a count of 0.
            int n = Milestones == null ? 0 : Math.Min(Milestones.Count, MaxMilestones);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++)
            {
                var m = Milestones[i];
                w.WriteLong(m.AmountVnd);
                w.WriteLong(m.Gold);
                w.WriteInt(m.Gems);
                int items = m.Items == null ? 0 : Math.Min(m.Items.Count, MaxItems);
                w.WriteByte((byte)items);
                for (int j = 0; j < items; j++)
                {
                    w.WriteByte((byte)m.Items[j].Kind);
                    w.WriteUShort(m.Items[j].ItemId);
                    w.WriteUShort(m.Items[j].Count);
                }
            }
        }

        public static TopUpGiftDetailPacket Read(ref PacketReader r)
        {
            var p = new TopUpGiftDetailPacket { Id = r.ReadLong() };
            int n = r.ReadByte();
            p.Milestones = new System.Collections.Generic.List<TopUpGiftMilestone>(n);
            for (int i = 0; i < n; i++)
            {
                var m = new TopUpGiftMilestone
                {
                    AmountVnd = r.ReadLong(),
                    Gold = r.ReadLong(),
                    Gems = r.ReadInt(),
                };
                // Each milestone carries its own item count. The inner loop must finish before the
                // next milestone's fields are read.
                int items = r.ReadByte();
                m.Items = new System.Collections.Generic.List<EventRewardItem>(items);
                for (int j = 0; j < items; j++)
                {
                    m.Items.Add(new EventRewardItem
                    {
                        Kind = (ItemKind)r.ReadByte(),
                        ItemId = r.ReadUShort(),
                        Count = r.ReadUShort()
                    });
                }
                p.Milestones.Add(m);
            }
            return p;
        }
    }

    /// <summary>
    /// One streak's per-day reward table (opcode 144) - the streak twin of
    /// <see cref="TopUpGiftDetailPacket"/>. `DailyVnd` is the daily threshold.
    /// </summary>
    public struct TopUpStreakDetailPacket
    {
        public const int MaxDays = 7;
        public const int MaxItems = 6;

        public long Id;
        public long DailyVnd;
        public System.Collections.Generic.List<TopUpStreakReward> Days;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.TopUpStreakDetail);
            w.WriteLong(Id);
            w.WriteLong(DailyVnd);
            // At most 7 days and at most 6 items per day. Null lists send a count of 0.
            int n = Days == null ? 0 : Math.Min(Days.Count, MaxDays);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++)
            {
                var d = Days[i];
                w.WriteLong(d.Gold);
                w.WriteInt(d.Gems);
                int items = d.Items == null ? 0 : Math.Min(d.Items.Count, MaxItems);
                w.WriteByte((byte)items);
                for (int j = 0; j < items; j++)
                {
                    w.WriteByte((byte)d.Items[j].Kind);
                    w.WriteUShort(d.Items[j].ItemId);
                    w.WriteUShort(d.Items[j].Count);
                }
            }
        }

        public static TopUpStreakDetailPacket Read(ref PacketReader r)
        {
            // Id then DailyVnd, the same order Write puts them in.
            var p = new TopUpStreakDetailPacket { Id = r.ReadLong(), DailyVnd = r.ReadLong() };
            int n = r.ReadByte();
            p.Days = new System.Collections.Generic.List<TopUpStreakReward>(n);
            for (int i = 0; i < n; i++)
            {
                var d = new TopUpStreakReward { Gold = r.ReadLong(), Gems = r.ReadInt() };
                // Each day carries its own item count, read after its gold and gems.
                int items = r.ReadByte();
                d.Items = new System.Collections.Generic.List<EventRewardItem>(items);
                for (int j = 0; j < items; j++)
                {
                    d.Items.Add(new EventRewardItem
                    {
                        Kind = (ItemKind)r.ReadByte(),
                        ItemId = r.ReadUShort(),
                        Count = r.ReadUShort()
                    });
                }
                p.Days.Add(d);
            }
            return p;
        }
    }
}
