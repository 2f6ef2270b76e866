using Melbedor.Shared.Ids;

namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Client asks to advance to the role in <see cref="Role"/> via the class master
    /// (<c>ClientOpcode.ClassAdvanceIntent</c>). The server re-validates and
    /// answers with <see cref="ClassAdvanceRejectedPacket"/> on failure.
    /// </summary>
    public struct ClassAdvanceIntentPacket
    {
        public RoleId Role;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.ClassAdvanceIntent);
            // RoleId goes out as two bytes, and Read rebuilds it from the same ushort.
            w.WriteUShort(Role.Value);
        }

        public static ClassAdvanceIntentPacket Read(ref PacketReader r) => new ClassAdvanceIntentPacket
        {
            Role = new RoleId(r.ReadUShort()),
        };
    }

    /// <summary>
    /// Server refused a class-advancement request (<c>ServerOpcode.ClassAdvanceRejected</c>),
    /// with the reason.
    /// </summary>
    public struct ClassAdvanceRejectedPacket
    {
        public ClassAdvanceRejection Reason;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.ClassAdvanceRejected);
            // The reason is one byte, so ClassAdvanceRejection values must fit in 0–255.
            w.WriteByte((byte)Reason);
        }

        public static ClassAdvanceRejectedPacket Read(ref PacketReader r) => new ClassAdvanceRejectedPacket
        {
            Reason = (ClassAdvanceRejection)r.ReadByte(),
        };
    }

    /// <summary>
    /// Asks the server for a player's full appearance/inspect profile
    /// (<c>ClientOpcode.RequestPlayerInfo</c>). The target is given by entity id +
    /// name, answered by <see cref="PlayerInfoPacket"/> or <see cref="PlayerInfoMissingPacket"/>.
    /// </summary>
    public struct RequestPlayerInfoPacket
    {
        public int EntityId;
        public string Name;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.RequestPlayerInfo);
            w.WriteInt(EntityId);
            // A null name goes out as empty. Read takes EntityId before Name, matching this order.
            w.WriteString(Name ?? "");
        }

        public static RequestPlayerInfoPacket Read(ref PacketReader r) => new RequestPlayerInfoPacket
        {
            EntityId = r.ReadInt(),
            Name = r.ReadString(),
        };
    }

    /// <summary>
    /// Reply to a stale <see cref="RequestPlayerInfoPacket"/> (<c>ServerOpcode.PlayerInfoMissing</c>):
    /// the requested name no longer matches any player known to the server. The
    /// client tells the player instead of opening anything.
    /// </summary>
    public struct PlayerInfoMissingPacket
    {
        public string Name;     // the unknown name the request carried (echoed back)

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.PlayerInfoMissing);
            w.WriteString(Name ?? "");
        }

        public static PlayerInfoMissingPacket Read(ref PacketReader r) => new PlayerInfoMissingPacket
        {
            Name = r.ReadString(),
        };
    }

    /// <summary>
    /// A player's inspectable appearance profile (<c>ServerOpcode.PlayerInfo</c>):
    /// who they are (name, level, faction, base class + current role, sex), their combat bars
    /// and derived stats, and what they're wearing.
    ///
    /// Body: header (<see cref="WriteHeader"/>), then exactly <see cref="WornCount"/> worn
    /// entries (<see cref="WriteWorn"/>), keyed by equip-slot index.
    /// </summary>
    public struct PlayerInfoPacket
    {
        /// <summary>
        /// Neither WriteHeader nor ReadHeader checks WornCount against this cap.
        /// </summary>
        public const int MaxWornSlots = 16;     // equip slots 0-15

        public int EntityId;
        public string Name;
        public int Level;
        public FactionId Faction;
        public BaseClassId BaseClass;
        public RoleId Role;                    // the TARGET's current class (sprite + panel)
        public Sex Sex;
        public int Hp, MaxHp, Mp, MaxMp;
        public string GuildName;               // "" = unguilded
        public bool Online;
        public CharacterStatsPacket Stats;     // the target's combat numbers (×100 wire encoding)
        /// <summary>
        /// Must equal the number of WriteWorn calls that follow. The reader reads exactly this many
        /// 4-byte entries, so any mismatch misaligns everything after.
        /// </summary>
        public byte WornCount;                 // header: how many worn entries follow

        /// <summary>Writes the header + stats block (everything except the worn entries).</summary>
        public void WriteHeader(ref PacketWriter w)
        {
            // Despite the name, this writes the ServerOpcode tag too. ReadHeader does not read it
            // back, because the caller has already taken it.
            w.WriteByte((byte)ServerOpcode.PlayerInfo);
            w.WriteInt(EntityId);
            w.WriteString(Name ?? "");
            w.WriteInt(Level);
            // Faction and base class are one byte each and the role is two. ReadHeader rebuilds
            // the ids from the same widths in the same order.
            w.WriteByte(Faction.Value);
            w.WriteByte(BaseClass.Value);
            w.WriteUShort(Role.Value);
            w.WriteByte((byte)Sex);
            w.WriteInt(Hp); w.WriteInt(MaxHp);
            w.WriteInt(Mp); w.WriteInt(MaxMp);
            w.WriteString(GuildName ?? "");
            w.WriteByte((byte)(Online ? 1 : 0));
            // The stats block goes in untagged through WriteBody, so WornCount follows its 104
            // bytes directly.
            Stats.WriteBody(ref w);
            w.WriteByte(WornCount);
        }

        /// <summary>One worn entry: equip slot, item kind, id.</summary>
        public static void WriteWorn(ref PacketWriter w, byte slot, ItemKind kind, ushort itemId)
        {
            // Each worn entry is 4 bytes: slot, kind, then the two-byte item id. The doc on
            // MaxWornSlots puts slots in 0–15.
            w.WriteByte(slot);
            w.WriteByte((byte)kind);
            w.WriteUShort(itemId);
        }

        /// <summary>Reads the header + stats block, leaving <see cref="WornCount"/> for the caller
        /// (who reads that many <see cref="ReadWorn"/> entries).</summary>
        public static PlayerInfoPacket ReadHeader(ref PacketReader r) => new PlayerInfoPacket
        {
            EntityId = r.ReadInt(),
            Name = r.ReadString(),
            Level = r.ReadInt(),
            Faction = new FactionId(r.ReadByte()),
            BaseClass = new BaseClassId(r.ReadByte()),
            Role = new RoleId(r.ReadUShort()),
            Sex = (Sex)r.ReadByte(),
            Hp = r.ReadInt(), MaxHp = r.ReadInt(),
            Mp = r.ReadInt(), MaxMp = r.ReadInt(),
            GuildName = r.ReadString(),
            Online = r.ReadByte() != 0,
            Stats = CharacterStatsPacket.ReadBody(ref r),
            WornCount = r.ReadByte(),
        };

        /// <summary>One worn entry: (equip slot, item kind, id).</summary>
        public static (byte, ItemKind, ushort) ReadWorn(ref PacketReader r)
        {
            // Fields come back in WriteWorn's order. The caller calls this exactly WornCount times
            // after ReadHeader.
            byte slot = r.ReadByte();
            var kind = (ItemKind)r.ReadByte();
            ushort itemId = r.ReadUShort();
            return (slot, kind, itemId);
        }
    }

    /// <summary>
    /// Client asks to change to a master's offered role
    /// (<c>ClientOpcode.ClassChangeIntent</c>). Re-validated server-side;
    /// failure answers with <see cref="ClassChangeResultPacket"/>.
    /// </summary>
    public struct ClassChangeIntentPacket
    {
        public RoleId Role;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.ClassChangeIntent);
            // Same two-byte RoleId encoding as ClassAdvanceIntentPacket.
            w.WriteUShort(Role.Value);
        }

        public static ClassChangeIntentPacket Read(ref PacketReader r) => new ClassChangeIntentPacket
        {
            Role = new RoleId(r.ReadUShort()),
        };
    }

    /// <summary>
    /// Server's verdict on a class change (<c>ServerOpcode.ClassChangeResult</c>):
    /// the result, the requested role, and for <see cref="ClassChangeResult.Missing"/> the name
    /// of the item the player lacks (localised on read).
    /// </summary>
    public struct ClassChangeResultPacket
    {
        public ClassChangeResult Result;
        public RoleId Role;              // the role the request named (echoed back)
        public string ItemName;          // Missing: the item's name; otherwise ""

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.ClassChangeResult);
            w.WriteByte((byte)Result);
            w.WriteUShort(Role.Value);
            // Always written, empty for results other than Missing, so the layout never varies.
            w.WriteString(ItemName ?? "");
        }

        public static ClassChangeResultPacket Read(ref PacketReader r) => new ClassChangeResultPacket
        {
            Result = (ClassChangeResult)r.ReadByte(),
            Role = new RoleId(r.ReadUShort()),
            ItemName = Localization.Loc.T(r.ReadString()),
        };
    }
}
