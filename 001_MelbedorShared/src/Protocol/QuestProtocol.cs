/*
 * Serializes quest traffic: the client's intent, the server's paged state, and a refusal.
 * QuestStatePacket compresses completed quest ids into runs of consecutive ids, each sent as a
 * 16-bit start and a byte holding its length minus one. Pages first sorts and removes duplicate
 * ids so that runs join up, then splits them into numbered page packets. Each page's Write calls
 * Runs again on its own Completed list. Read expands the runs back into single ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melbedor.Shared.Quests;

namespace Melbedor.Shared.Protocol;

/// <summary>Client → Server: a quest action on one quest with a choice byte.</summary>
public struct QuestIntentPacket
{
    public QuestAction Action;
    public ushort QuestId;
    public byte Choice;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.QuestIntent);
        w.WriteByte((byte)Action);
        w.WriteUShort(QuestId);
        w.WriteByte(Choice);
    }

    public static QuestIntentPacket Read(ref PacketReader r) => new()
    {
        Action = (QuestAction)r.ReadByte(),
        QuestId = r.ReadUShort(),
        Choice = r.ReadByte(),
    };
}

/// <summary>Server → Client: one numbered quest list page. Active progress (at most 10), the
/// completed ids encoded as runs of consecutive ids (at most 300 runs, each up to 256 long),
/// today's repeat counts (at most 60) and the current day.</summary>
public struct QuestStatePacket
{
    public byte Page;
    public byte PageCount;
    public List<QuestProgressEntry> Active;
    public List<ushort> Completed;
    public List<QuestRepeatEntry> Repeats;
    public int Today;

    public void Write(ref PacketWriter w)
    {
        // These caps must match the ones in Pages and Runs; Write drops anything beyond them, so
        // it relies on Pages to have split the list first.
        const int maxIdsPerPage = 300;
        const int maxActivePerPage = 10;
        const int maxRepeats = 60;
        w.WriteByte((byte)ServerOpcode.QuestState);
        w.WriteByte(Page);
        w.WriteByte(PageCount);
        var active = Math.Min(Active?.Count ?? 0, maxActivePerPage);
        w.WriteByte((byte)active);
        for (var i = 0; i < active; i++)
        {
            w.WriteUShort(Active[i].QuestId);
            w.WriteUShort(Active[i].Progress);
        }
        // Runs groups Completed in its stored order; unsorted or duplicate ids produce more,
        // shorter runs.
        var runs = Runs(Completed);
        var idCount = Math.Min(runs.Count, maxIdsPerPage);
        w.WriteUShort((ushort)idCount);
        for (var i = 0; i < idCount; i++)
        {
            w.WriteUShort(runs[i].Key);
            // Stores length minus one, so runs of 1..256 fit a byte; the run (100, 3) is sent as
            // 100 and 2.
            w.WriteByte((byte)(runs[i].Value - 1));
        }
        var repeats = Math.Min(Repeats?.Count ?? 0, maxRepeats);
        w.WriteByte((byte)repeats);
        for (var i = 0; i < repeats; i++)
        {
            w.WriteUShort(Repeats[i].QuestId);
            w.WriteByte(Repeats[i].TimesToday);
        }
        w.WriteInt(Today);
    }

    public static QuestStatePacket Read(ref PacketReader r)
    {
        var p = new QuestStatePacket
        {
            Page = r.ReadByte(),
            PageCount = r.ReadByte(),
        };
        var active = r.ReadByte();
        p.Active = new List<QuestProgressEntry>(active);
        for (var i = 0; i < active; i++)
            p.Active.Add(new QuestProgressEntry { QuestId = r.ReadUShort(), Progress = r.ReadUShort() });
        var runs = r.ReadUShort();
        // Presized to the run count, which is the least number of ids that will be added.
        p.Completed = new List<ushort>(runs);
        for (var i = 0; i < runs; i++)
        {
            var start = r.ReadUShort();
            var length = r.ReadByte() + 1;
            // Stops at 65535, so a run starting near the top of the range cannot wrap back to
            // small ids.
            for (var j = 0; j < length && start + j <= ushort.MaxValue; j++)
                p.Completed.Add((ushort)(start + j));
        }
        var repeats = r.ReadByte();
        p.Repeats = new List<QuestRepeatEntry>(repeats);
        for (var i = 0; i < repeats; i++)
            p.Repeats.Add(new QuestRepeatEntry { QuestId = r.ReadUShort(), TimesToday = r.ReadByte() });
        p.Today = r.ReadInt();
        return p;
    }

    /// <summary>Splits the whole list into protocol pages of at most 300 runs of sorted unique
    /// completed ids (at most 255 pages). Every page is a copy of this packet carrying its own
    /// Page, PageCount and Completed.</summary>
    public List<QuestStatePacket> Pages()
    {
        const int maxIdsPerPage = 300;
        // The SortedSet orders and deduplicates the ids, so [5, 3, 4, 4, 9] becomes 3, 4, 5, 9 and
        // yields the runs (3, 3) and (9, 1).
        var runs = Runs(Completed == null ? new List<ushort>() : new List<ushort>(new SortedSet<ushort>(Completed)));
        // Ceiling division with a minimum of one, so an empty list still yields one page; 650 runs
        // give 3 pages. The cap of 255 keeps PageCount within a byte and drops runs past 255 ×
        // 300.
        var pageCount = Math.Max(1, (runs.Count + maxIdsPerPage - 1) / maxIdsPerPage);
        pageCount = Math.Min(pageCount, 255);
        var pages = new List<QuestStatePacket>(pageCount);
        for (var page = 0; page < pageCount; page++)
        {
            var completed = new List<ushort>();
            for (var run = page * maxIdsPerPage; run < Math.Min(runs.Count, (page + 1) * maxIdsPerPage); run++)
                for (var i = 0; i < runs[run].Value; i++)
                    completed.Add((ushort)(runs[run].Key + i));
            // Copies the struct, so each page gets its own Page, PageCount and Completed, but
            // every page shares the same Active and Repeats list references.
            var packet = this;
            packet.Page = (byte)page;
            packet.PageCount = (byte)pageCount;
            packet.Completed = completed;
            pages.Add(packet);
        }
        return pages;
    }

    /// <summary>Groups ids into runs of consecutive ids (start, length), each at most 256 long.</summary>
    public static List<KeyValuePair<ushort, int>> Runs(List<ushort> ids)
    {
        // 256 is the longest run that the length-minus-one byte can express.
        const int maxRunLength = 256;
        var runs = new List<KeyValuePair<ushort, int>>();
        if (ids == null)
            return runs;
        for (var i = 0; i < ids.Count; i++)
        {
            var last = runs.Count - 1;
            // A run grows only when the id equals start plus length; a duplicate or descending id
            // opens a new run, and so does a full 256-long run.
            if (last >= 0 && runs[last].Value < maxRunLength && ids[i] == runs[last].Key + runs[last].Value)
                runs[last] = new KeyValuePair<ushort, int>(runs[last].Key, runs[last].Value + 1);
            else
                runs.Add(new KeyValuePair<ushort, int>(ids[i], 1));
        }
        return runs;
    }
}

/// <summary>Server → Client: a targeted, player-readable quest refusal.</summary>
public struct QuestRejectedPacket
{
    /// <summary>
    /// Echoes the refused action and quest id alongside the reason.
    /// </summary>
    public QuestAction Action;
    public QuestRejection Reason;
    public ushort QuestId;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.QuestRejected);
        w.WriteByte((byte)Action);
        w.WriteByte((byte)Reason);
        w.WriteUShort(QuestId);
    }

    public static QuestRejectedPacket Read(ref PacketReader r) => new()
    {
        Action = (QuestAction)r.ReadByte(),
        Reason = (QuestRejection)r.ReadByte(),
        QuestId = r.ReadUShort(),
    };
}
