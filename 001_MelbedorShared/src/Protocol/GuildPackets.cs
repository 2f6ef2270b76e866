/*
 * Defines the guild protocol. It covers a client action with a text target, server notices of
 * invites, applications and rejections, and the player's own guild snapshot. It also covers paged
 * lists of guilds, of applications, and of a viewed guild's roster. Paged packets write a header
 * whose Count tells the reader how many row calls follow. Profile roster rows are delegated to
 * GuildRosterPacket, so their layout is whatever that type writes and reads.
 */
using Melbedor.Shared.Social;
using System;

namespace Melbedor.Shared.Protocol;

/// <summary>
/// One client action. Target is sent for every action, as an empty string when null.
/// </summary>
public struct GuildIntentPacket
{
    public GuildAction Action;
    public string Target;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.GuildIntent);
        w.WriteByte((byte)Action);
        w.WriteString(Target ?? "");
    }

    public static GuildIntentPacket Read(ref PacketReader r) => new()
    {
        Action = (GuildAction)r.ReadByte(),
        Target = r.ReadString(),
    };
}

/// <summary>
/// Tells a player who invited them and to which guild. Null names are sent as empty strings.
/// </summary>
public struct GuildInvitePacket
{
    public string FromName;
    public string GuildName;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.GuildInvite);
        w.WriteString(FromName ?? "");
        w.WriteString(GuildName ?? "");
    }

    public static GuildInvitePacket Read(ref PacketReader r) => new()
    {
        FromName = r.ReadString(),
        GuildName = r.ReadString(),
    };
}

public struct GuildRejectedPacket
{
    public GuildRejection Reason;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.GuildRejected);
        w.WriteByte((byte)Reason);
    }

    public static GuildRejectedPacket Read(ref PacketReader r) => new()
    {
        Reason = (GuildRejection)r.ReadByte(),
    };
}

/// <summary>
/// The player's own guild snapshot as one fixed sequence of fields. Rank travels as a single byte
/// cast from GuildRank.
/// </summary>
public struct GuildStatePacket
{
    public long GuildId;
    public string GuildName;
    public byte GuildLevel;
    public GuildRank Rank;
    public ushort MemberCount;
    public string Motto;
    public long Fund;
    public int Icon;
    public long Contribution;
    public long ContributedTotal;
    public long DonatedToday;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.GuildState);
        w.WriteLong(GuildId);
        w.WriteString(GuildName ?? "");
        w.WriteByte(GuildLevel);
        w.WriteByte((byte)Rank);
        w.WriteUShort(MemberCount);
        w.WriteString(Motto ?? "");
        w.WriteLong(Fund);
        w.WriteInt(Icon);
        w.WriteLong(Contribution);
        w.WriteLong(ContributedTotal);
        w.WriteLong(DonatedToday);
    }

    public static GuildStatePacket Read(ref PacketReader r) => new()
    {
        GuildId = r.ReadLong(),
        GuildName = r.ReadString(),
        GuildLevel = r.ReadByte(),
        Rank = (GuildRank)r.ReadByte(),
        MemberCount = r.ReadUShort(),
        Motto = r.ReadString(),
        Fund = r.ReadLong(),
        Icon = r.ReadInt(),
        Contribution = r.ReadLong(),
        ContributedTotal = r.ReadLong(),
        DonatedToday = r.ReadLong(),
    };
}

/// <summary>
/// Header for a page of guilds. WriteGuild then adds up to Count rows, each read back by ReadGuild.
/// </summary>
public struct GuildListPacket
{
    public const int GuildsPerPage = 20;

    public byte Page;
    public byte PageCount;
    public byte Count;

    public void WriteHeader(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.GuildList);
        w.WriteByte(Page);
        w.WriteByte(PageCount);
        w.WriteByte(Count);
    }

    public static void WriteGuild(ref PacketWriter w, string name, byte level, ushort memberCount, ushort capacity, string presidentName, bool applied,
        int icon = 0, string faction = "")
    {
        w.WriteString(name ?? "");
        w.WriteByte(level);
        w.WriteUShort(memberCount);
        w.WriteUShort(capacity);
        w.WriteString(presidentName ?? "");
        // Applied is sent as a byte 1 or 0, and ReadGuild treats any nonzero byte as true.
        w.WriteByte((byte)(applied ? 1 : 0));
        // Icon and faction are always written, as 0 and an empty string when the caller omits
        // them, so every row has the same layout.
        w.WriteInt(icon);
        w.WriteString(faction ?? "");
    }

    public static GuildListPacket ReadHeader(ref PacketReader r) => new()
    {
        Page = r.ReadByte(),
        PageCount = r.ReadByte(),
        Count = r.ReadByte(),
    };

    /// <summary>
    /// The three ReadGuild overloads all lead to the last one. Every row's icon and faction are
    /// consumed even when the caller discards them, which keeps the next row aligned.
    /// </summary>
    public static (string Name, int Level, int MemberCount, int Capacity, string PresidentName, bool Applied) ReadGuild(ref PacketReader r) => ReadGuild(ref r, out _);

    public static (string Name, int Level, int MemberCount, int Capacity, string PresidentName, bool Applied) ReadGuild(ref PacketReader r, out int icon)
        => ReadGuild(ref r, out icon, out _);

    public static (string Name, int Level, int MemberCount, int Capacity, string PresidentName, bool Applied) ReadGuild(
        ref PacketReader r, out int icon, out string faction)
    {
        string name = r.ReadString();
        int level = r.ReadByte();
        int members = r.ReadUShort();
        int capacity = r.ReadUShort();
        string president = r.ReadString();
        bool applied = r.ReadByte() != 0;
        icon = r.ReadInt();
        faction = r.ReadString();
        return (name, level, members, capacity, president, applied);
    }
}

/// <summary>
/// Notice of a single application. FromLevel is sent as an int here, while the applications list
/// sends levels as ushort.
/// </summary>
public struct GuildApplicationPacket
{
    public string FromName;
    public int FromLevel;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.GuildApplication);
        w.WriteString(FromName ?? "");
        w.WriteInt(FromLevel);
    }

    public static GuildApplicationPacket Read(ref PacketReader r) => new()
    {
        FromName = r.ReadString(),
        FromLevel = r.ReadInt(),
    };
}

/// <summary>
/// Paged pending applications, PerPage rows per page, each row written by WriteApplication after
/// the header.
/// </summary>
public struct GuildApplicationsPacket
{
    public const int PerPage = 20;

    public byte Page;
    public byte PageCount;
    public byte Count;

    public void WriteHeader(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.GuildApplications);
        w.WriteByte(Page);
        w.WriteByte(PageCount);
        w.WriteByte(Count);
    }

    public static void WriteApplication(ref PacketWriter w, string name, ushort level, int waitedSeconds)
    {
        w.WriteString(name ?? "");
        w.WriteUShort(level);
        // Waiting time goes out in seconds as an int, whereas friend request rows send minutes
        // clamped to ushort.
        w.WriteInt(waitedSeconds);
    }

    public static GuildApplicationsPacket ReadHeader(ref PacketReader r) => new()
    {
        Page = r.ReadByte(),
        PageCount = r.ReadByte(),
        Count = r.ReadByte(),
    };

    public static (string FromName, int FromLevel, int WaitedSeconds) ReadApplication(ref PacketReader r) => (
        r.ReadString(), r.ReadUShort(), r.ReadInt());
}

/// <summary>
/// Header for a viewed guild's profile. It carries the guild summary and the page position
/// together, so every roster page resends the summary fields.
/// </summary>
public struct GuildProfilePacket
{
    /// <summary>Roster rows per page.</summary>
    public const int MembersPerPage = 20;

    public string GuildName;
    public byte GuildLevel;
    public ushort MemberCount;
    public ushort Capacity;
    public string President;
    public string Motto;
    public int Icon;
    public byte Page;
    public byte PageCount;
    /// <summary>Rows following in this page.</summary>
    public byte Count;

    public void WriteHeader(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.GuildProfile);
        w.WriteString(GuildName ?? "");
        w.WriteByte(GuildLevel);
        w.WriteUShort(MemberCount);
        w.WriteUShort(Capacity);
        w.WriteString(President ?? "");
        w.WriteString(Motto ?? "");
        w.WriteInt(Icon);
        w.WriteByte(Page);
        w.WriteByte(PageCount);
        w.WriteByte(Count);
    }

    public static GuildProfilePacket ReadHeader(ref PacketReader r) => new()
    {
        GuildName = r.ReadString(),
        GuildLevel = r.ReadByte(),
        MemberCount = r.ReadUShort(),
        Capacity = r.ReadUShort(),
        President = r.ReadString(),
        Motto = r.ReadString(),
        Icon = r.ReadInt(),
        Page = r.ReadByte(),
        PageCount = r.ReadByte(),
        Count = r.ReadByte(),
    };

    /// <summary>One roster row, appended after the header.</summary>
    public static void WriteMember(ref PacketWriter w, string name, GuildRank rank, int level, bool online, int offlineMinutes, long contributed = 0)
        => GuildRosterPacket.WriteMember(ref w, name, rank, level, online, offlineMinutes, contributed);

    /// <summary>
    /// Delegates to GuildRosterPacket.ReadMember, so rows are decoded the same way that type
    /// decodes its own roster rows.
    /// </summary>
    public static (string Name, GuildRank Rank, int Level, bool Online, int OfflineMinutes) ReadMember(ref PacketReader r)
        => GuildRosterPacket.ReadMember(ref r);
}
