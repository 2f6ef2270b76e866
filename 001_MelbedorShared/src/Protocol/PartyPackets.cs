using System.Text;
using Melbedor.Shared.Social;

namespace Melbedor.Shared.Protocol;

/// <summary>Client → Server: a party action with an optional character name as its target.</summary>
public struct PartyIntentPacket
{
    public PartyAction Action;
    public string Target;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.PartyIntent);
        w.WriteByte((byte)Action);
        // A null Target goes out as an empty name, for actions that name nobody.
        w.WriteString(Target ?? "");
    }

    public static PartyIntentPacket Read(ref PacketReader r) => new()
    {
        Action = (PartyAction)r.ReadByte(),
        Target = r.ReadString(),
    };
}

/// <summary>Server → Client: an invite addressed to this connection, naming the inviter.</summary>
public struct PartyInvitePacket
{
    public string FromName;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.PartyInvite);
        w.WriteString(FromName ?? "");
    }

    public static PartyInvitePacket Read(ref PacketReader r) => new()
    {
        FromName = r.ReadString(),
    };
}

/// <summary>Server → Client: a targeted, player-facing refusal of a party action.</summary>
public struct PartyRejectedPacket
{
    public PartyRejection Reason;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.PartyRejected);
        w.WriteByte((byte)Reason);
    }

    public static PartyRejectedPacket Read(ref PacketReader r) => new()
    {
        Reason = (PartyRejection)r.ReadByte(),
    };
}

/// <summary>Server → Client: the party roster — a header, then one row per member with the
/// entity, name, rank, level and gauges, whether the member shares the observer's zone, and
/// the member's map key and zone index.</summary>
public struct PartyStatePacket
{
    public const int MaxMembers = 10;
    /// <summary>Cap on a name's encoded UTF-8 byte count (see <see cref="FitName"/>).</summary>
    public const int MaxNameBytes = 64;

    public int PartyId;
    public byte MemberCount;

    /// <summary>Truncates a name so its encoded UTF-8 never exceeds <see cref="MaxNameBytes"/>,
    /// cutting only at a whole-character boundary (never splitting a surrogate pair). Short
    /// names pass through unchanged.</summary>
    public static string FitName(string name)
    {
        // This is the fast path: null becomes "", and a name within 64 bytes is returned
        // unchanged.
        if (string.IsNullOrEmpty(name) || Encoding.UTF8.GetByteCount(name) <= MaxNameBytes)
            return name ?? "";
        var bytes = 0;
        var i = 0;
        while (i < name.Length)
        {
            // A surrogate pair is measured and kept as one unit, so its 4-byte UTF-8 form is never
            // split. A high surrogate in last place is measured alone.
            var len = char.IsHighSurrogate(name[i]) && i + 1 < name.Length ? 2 : 1;
            var w = Encoding.UTF8.GetByteCount(name.Substring(i, len));
            // Stops at the first character that would overflow. For example, 22 three-byte
            // characters (66 bytes) keep 21 characters (63 bytes).
            if (bytes + w > MaxNameBytes)
                break;
            bytes += w;
            i += len;
        }
        return name.Substring(0, i);
    }

    /// <summary>
    /// After the header come exactly MemberCount rows from WriteMember; the reader trusts this
    /// count.
    /// </summary>
    public void WriteHeader(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.PartyState);
        w.WriteInt(PartyId);
        w.WriteByte(MemberCount);
    }

    public static void WriteMember(
        ref PacketWriter w,
        int entityId,
        string name,
        PartyRank rank,
        int level,
        int hp,
        int maxHp,
        int mp,
        int maxMp,
        bool sameZone,
        string mapKey,
        int zoneIndex)
    {
        w.WriteInt(entityId);
        // Names go through FitName, so every member row carries at most 64 name bytes.
        w.WriteString(FitName(name));
        w.WriteByte((byte)rank);
        // Level and zoneIndex are cast to ushort, so values outside 0..65535 wrap; for example,
        // 70000 becomes 4464.
        w.WriteUShort((ushort)level);
        w.WriteInt(hp);
        w.WriteInt(maxHp);
        w.WriteInt(mp);
        w.WriteInt(maxMp);
        w.WriteBool(sameZone);
        w.WriteString(mapKey ?? "");
        w.WriteUShort((ushort)zoneIndex);
    }

    /// <summary>
    /// The caller must then call ReadMember exactly MemberCount times.
    /// </summary>
    public static PartyStatePacket ReadHeader(ref PacketReader r) => new()
    {
        PartyId = r.ReadInt(),
        MemberCount = r.ReadByte(),
    };

    public static (int entityId, string name, PartyRank rank, int level, int hp, int maxHp, int mp, int maxMp, bool sameZone, string mapKey, int zoneIndex) ReadMember(
        ref PacketReader r)
    {
        var entityId = r.ReadInt();
        var name = r.ReadString();
        var rank = (PartyRank)r.ReadByte();
        var level = r.ReadUShort();
        var hp = r.ReadInt();
        var maxHp = r.ReadInt();
        var mp = r.ReadInt();
        var maxMp = r.ReadInt();
        var sameZone = r.ReadBool();
        var mapKey = r.ReadString();
        var zoneIndex = r.ReadUShort();
        return (entityId, name, rank, level, hp, maxHp, mp, maxMp, sameZone, mapKey, zoneIndex);
    }
}

/// <summary>Server → Client: the leader's incoming application queue, one row per waiting
/// applicant with name, level and seconds waited.</summary>
public struct PartyApplicationsPacket
{
    public const int MaxApplications = 10;

    public byte Count;

    public void WriteHeader(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.PartyApplications);
        // Count must equal the number of WriteApplication rows that follow.
        w.WriteByte(Count);
    }

    public static void WriteApplication(ref PacketWriter w, string name, ushort level, int waitedSeconds)
    {
        w.WriteString(name ?? "");
        w.WriteUShort(level);
        w.WriteInt(waitedSeconds);
    }

    /// <summary>
    /// Consumes only the count byte. The caller then calls ReadApplication that many times.
    /// </summary>
    public static int ReadCount(ref PacketReader r) => r.ReadByte();

    public static (string name, int level, int waitedSeconds) ReadApplication(ref PacketReader r)
    {
        var name = r.ReadString();
        var level = r.ReadUShort();
        var waited = r.ReadInt();
        return (name, level, waited);
    }
}
