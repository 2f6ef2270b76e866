/*
 * Defines the mail limits and the wire layout of the mailbox traffic: one client request that acts
 * on a mail, and server packets for an inbox page, one mail's content and an action's outcome. The
 * writers clip text with MailRules.Clip and cap attachment rows, so no string or count goes past
 * its limit. Each Read takes fields in exactly the order its writer put them, and the title and
 * body pass through Loc.Server on arrival. An inbox page is written in pieces: the caller writes
 * the header, then exactly as many rows as the header's count.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Items;

namespace Melbedor.Shared.Protocol
{
    public static class MailRules
    {
        public const int InboxLimit = 100;
        public const int DefaultLifetimeDays = 30;
        public const int ExpiryWarningDays = 3;
        public const int PurgeGraceDays = 7;
        public const int MaxTitleChars = 30;
        public const int MaxBodyChars = 300;
        public const int MaxSenderChars = 24;
        public const int MaxAttachmentItems = 10;
        public const int MaxItemCount = 9999;
        public const double MinSecondsBetweenActions = 0.25;

        /// <summary>
        /// Null and empty both become "", so writers never pass null to WriteString; a longer text
        /// keeps its first maxChars UTF-16 chars, so a 45-char title becomes its first 30.
        /// </summary>
        public static string Clip(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length > maxChars ? text.Substring(0, maxChars) : text;
        }
    }

    /// <summary>Client asks to settle a mail - see <see cref="MailAction"/> for what each
    /// value does.</summary>
    public struct MailIntentPacket
    {
        public MailAction Action;
        public long MailId; // 0 for Action = ClaimAll

        /// <summary>
        /// Always writes the three fields in this order, MailId included, so Read can take them
        /// back without knowing the action.
        /// </summary>
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.Mail);
            w.WriteByte((byte)Action);
            w.WriteLong(MailId);
        }

        public static MailIntentPacket Read(ref PacketReader r) => new MailIntentPacket
        {
            Action = (MailAction)r.ReadByte(),
            MailId = r.ReadLong(),
        };
    }

    /// <summary>
    /// A page of the inbox. The client tells expired mails apart from ExpiresAtUnix.
    /// </summary>
    public struct MailListPacket
    {
        public byte Page; // 0-based
        public byte PageCount;
        public List<MailHeader> Rows;

        /// <summary>
        /// Writes no rows itself: count must equal the number of WriteRow calls that follow,
        /// because Read loops exactly count times and anything else shifts every later field.
        /// </summary>
        public static void WriteHeader(ref PacketWriter w, byte page, byte pageCount, byte count)
        {
            w.WriteByte((byte)ServerOpcode.MailList);
            w.WriteByte(page);
            w.WriteByte(pageCount);
            w.WriteByte(count);
        }

        /// <summary>
        /// The field order here must match the initializer in Read, which reads id, kind, flags,
        /// title, sender, sent time and expiry in this sequence.
        /// </summary>
        public static void WriteRow(ref PacketWriter w, MailHeader row)
        {
            w.WriteLong(row.MailId);
            w.WriteByte((byte)row.Kind);
            w.WriteByte((byte)row.Flags);
            w.WriteString(MailRules.Clip(row.Title, MailRules.MaxTitleChars));
            w.WriteString(MailRules.Clip(row.Sender, MailRules.MaxSenderChars));
            w.WriteLong(row.SentAtUnix);
            w.WriteLong(row.ExpiresAtUnix);
        }

        public static MailListPacket Read(ref PacketReader r)
        {
            var p = new MailListPacket { Page = r.ReadByte(), PageCount = r.ReadByte() };
            // The count is a single byte, so one page holds 0 to 255 rows; zero gives an empty
            // list, not null.
            int count = r.ReadByte();
            p.Rows = new List<MailHeader>(count);
            for (int i = 0; i < count; i++)
            {
                // Object initializer members run in the order they are written, which is what
                // keeps these reads aligned with WriteRow.
                p.Rows.Add(new MailHeader
                {
                    MailId = r.ReadLong(),
                    Kind = (MailKind)r.ReadByte(),
                    Flags = (MailFlags)r.ReadByte(),
                    Title = Localization.Loc.Server(r.ReadString()),
                    Sender = r.ReadString(),
                    SentAtUnix = r.ReadLong(),
                    ExpiresAtUnix = r.ReadLong(),
                });
            }
            return p;
        }
    }

    /// <summary>
    /// One mail's full content: the body, the attached gold and gems, and the
    /// attached item rows.
    /// </summary>
    public struct MailDetailPacket
    {
        public long MailId;
        public string Body;
        public long Gold;
        public long Gems;
        public List<MailAttachmentItem> Items;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.MailDetail);
            w.WriteLong(MailId);
            w.WriteString(MailRules.Clip(Body, MailRules.MaxBodyChars));
            w.WriteLong(Gold);
            w.WriteLong(Gems);
            // Null Items sends zero rows, and more than ten are cut to the first ten, e.g. 14
            // attachments go out as 10, which also keeps n inside the byte cast.
            int n = Items == null ? 0 : Math.Min(Items.Count, MailRules.MaxAttachmentItems);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++)
            {
                w.WriteByte((byte)Items[i].Kind);
                w.WriteUShort(Items[i].Id);
                w.WriteUShort(Items[i].Count);
            }
        }

        public static MailDetailPacket Read(ref PacketReader r)
        {
            var p = new MailDetailPacket
            {
                MailId = r.ReadLong(),
                Body = Localization.Loc.Server(r.ReadString()),
                Gold = r.ReadLong(),
                Gems = r.ReadLong(),
            };
            // Items is always built as a list here, even when n is zero.
            int n = r.ReadByte();
            p.Items = new List<MailAttachmentItem>(n);
            for (int i = 0; i < n; i++)
            {
                p.Items.Add(new MailAttachmentItem
                {
                    Kind = (ItemKind)r.ReadByte(),
                    Id = r.ReadUShort(),
                    Count = r.ReadUShort(),
                });
            }
            return p;
        }
    }

    /// <summary>
    /// Outcome of a mailbox action. `Claimed`/`Skipped` carry what an auto-claim did
    /// (Skipped = mails left for lack of bag space).
    /// </summary>
    public struct MailResultPacket
    {
        public MailAction Action;
        public MailResult Result;
        public long MailId;
        public byte Claimed; // auto-claimed count; 0 for single actions
        public byte Skipped; // mails auto-claim left (bag full); 0 otherwise

        /// <summary>
        /// Claimed and Skipped are always written, even for single actions, so every result packet
        /// has the same fixed length.
        /// </summary>
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.MailResult);
            w.WriteByte((byte)Action);
            w.WriteByte((byte)Result);
            w.WriteLong(MailId);
            w.WriteByte(Claimed);
            w.WriteByte(Skipped);
        }

        public static MailResultPacket Read(ref PacketReader r) => new MailResultPacket
        {
            Action = (MailAction)r.ReadByte(),
            Result = (MailResult)r.ReadByte(),
            MailId = r.ReadLong(),
            Claimed = r.ReadByte(),
            Skipped = r.ReadByte(),
        };
    }
}
