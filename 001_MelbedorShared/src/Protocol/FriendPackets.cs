/*
 * Encodes the friend feature: a client action aimed at a player name, paged lists of friends and
 * of pending invitations, and a rejection reason. Each list packet writes a header whose Count
 * says how many rows follow, and each row is written by its own static method. The reader calls
 * ReadHeader, then the matching row reader Count times, taking fields in the writer's order.
 */
using System;

namespace Melbedor.Shared.Protocol;

/// <summary>A friend action aimed at a named player.</summary>
public struct FriendIntentPacket
{
    public FriendAction Action;
    public string Target;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.FriendIntent);
        w.WriteByte((byte)Action);
        w.WriteString(Target ?? "");
    }

    public static FriendIntentPacket Read(ref PacketReader r) => new()
    {
        Action = (FriendAction)r.ReadByte(),
        Target = r.ReadString(),
    };
}

public struct FriendListPacket
{
    public const int FriendsPerPage = 20;

    public byte Page, PageCount, Count;

    public void WriteHeader(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.FriendList);
        w.WriteByte(Page);
        w.WriteByte(PageCount);
        w.WriteByte(Count);
    }

    /// <summary>Rows arrive right after the header, so a big list streams instead of being built up front.</summary>
    public static void WriteFriend(ref PacketWriter w, string name, int level, string className, bool online, int offlineMinutes)
    {
        w.WriteString(name ?? "");
        w.WriteUShort((ushort)level);
        w.WriteString(className ?? "");
        w.WriteBool(online);
        // Offline minutes are clamped into 0..65535, so a player offline for 100000 minutes is
        // sent as 65535 and a negative value as 0.
        w.WriteUShort((ushort)Math.Clamp(offlineMinutes, 0, ushort.MaxValue));
    }

    public static FriendListPacket ReadHeader(ref PacketReader r) => new()
    {
        Page = r.ReadByte(),
        PageCount = r.ReadByte(),
        Count = r.ReadByte(),
    };

    public static (string name, int level, string className, bool online, int offlineMinutes) ReadFriend(ref PacketReader r) => (
        r.ReadString(), r.ReadUShort(), r.ReadString(), r.ReadBool(), r.ReadUShort());
}

/// <summary>Either direction's pending invitations, one page at a time.</summary>
public struct FriendRequestsPacket
{
    public const int RequestsPerPage = 20;

    public byte Page, PageCount, Count;
    /// <summary>True for invitations addressed TO this player, false for his own.</summary>
    public bool Incoming;

    public void WriteHeader(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.FriendRequests);
        w.WriteByte(Page);
        w.WriteByte(PageCount);
        w.WriteByte(Count);
        // Incoming sits in the header after Count, so one packet carries invitations of a single
        // direction only.
        w.WriteBool(Incoming);
    }

    public static void WriteRequest(ref PacketWriter w, string name, int level, string className, int waitedMinutes)
    {
        w.WriteString(name ?? "");
        w.WriteUShort((ushort)level);
        w.WriteString(className ?? "");
        // Waiting time is clamped into 0..65535 minutes before the cast, as with the friend list's
        // offline time.
        w.WriteUShort((ushort)Math.Clamp(waitedMinutes, 0, ushort.MaxValue));
    }

    public static FriendRequestsPacket ReadHeader(ref PacketReader r) => new()
    {
        Page = r.ReadByte(),
        PageCount = r.ReadByte(),
        Count = r.ReadByte(),
        Incoming = r.ReadBool(),
    };

    public static (string name, int level, string className, int waitedMinutes) ReadRequest(ref PacketReader r) => (
        r.ReadString(), r.ReadUShort(), r.ReadString(), r.ReadUShort());
}

/// <summary>
/// Carries only the rejection reason, one byte after the opcode.
/// </summary>
public struct FriendRejectedPacket
{
    public FriendRejection Reason;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.FriendRejected);
        w.WriteByte((byte)Reason);
    }

    public static FriendRejectedPacket Read(ref PacketReader r) => new() { Reason = (FriendRejection)r.ReadByte() };
}
