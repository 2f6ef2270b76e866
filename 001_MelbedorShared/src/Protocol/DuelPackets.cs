namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Client → server (<c>ClientOpcode.DuelIntent</c>): invite, accept, or
    /// decline. The peer is named.
    /// </summary>
    public struct DuelIntentPacket
    {
        public DuelAction Action;
        public string TargetName;       // the player to challenge / accept-from / decline

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.DuelIntent);
            w.WriteByte((byte)Action);
            // A null name goes out as empty, so Read always returns a non-null string.
            w.WriteString(TargetName ?? "");
        }

        public static DuelIntentPacket Read(ref PacketReader r) => new DuelIntentPacket
        {
            Action = (DuelAction)r.ReadByte(), TargetName = r.ReadString(),
        };
    }

    /// <summary>
    /// Server → target (<c>ServerOpcode.DuelInvite</c>): someone challenged them.
    /// </summary>
    public struct DuelInvitePacket
    {
        public string FromName;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.DuelInvite);
            w.WriteString(FromName ?? "");
        }

        public static DuelInvitePacket Read(ref PacketReader r) => new DuelInvitePacket
        {
            FromName = r.ReadString(),
        };
    }

    /// <summary>
    /// Server → both (<c>ServerOpcode.DuelStarted</c>): the duel is on. <c>Seconds</c> is the
    /// duel's time allowance.
    /// </summary>
    public struct DuelStartedPacket
    {
        public int OpponentEntityId;    // the OTHER player
        public string OpponentName;
        public ushort Seconds;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.DuelStarted);
            w.WriteInt(OpponentEntityId);
            w.WriteString(OpponentName ?? "");
            // Two bytes, so the allowance tops out at 65535 seconds.
            w.WriteUShort(Seconds);
        }

        public static DuelStartedPacket Read(ref PacketReader r) => new DuelStartedPacket
        {
            OpponentEntityId = r.ReadInt(), OpponentName = r.ReadString(), Seconds = r.ReadUShort(),
        };
    }

    /// <summary>
    /// Server → both (<c>ServerOpcode.DuelEnded</c>): the duel is over; the client clears its
    /// duel state and shows the matching result banner.
    /// </summary>
    public struct DuelEndedPacket
    {
        /// <summary>
        /// Each duellist gets its own copy, so Result differs between the two recipients.
        /// </summary>
        public DuelResult Result;       // the recipient's view
        public DuelEndReason Reason;
        public string OpponentName;
        public bool Refilled;           // HP/MP were restored BEFORE this packet

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.DuelEnded);
            w.WriteByte((byte)Result);
            w.WriteByte((byte)Reason);
            w.WriteString(OpponentName ?? "");
            // Read takes the fields in this same order: result, reason, name, refilled.
            w.WriteBool(Refilled);
        }

        public static DuelEndedPacket Read(ref PacketReader r) => new DuelEndedPacket
        {
            Result = (DuelResult)r.ReadByte(), Reason = (DuelEndReason)r.ReadByte(),
            OpponentName = r.ReadString(), Refilled = r.ReadBool(),
        };
    }

    /// <summary>
    /// Server → requester (<c>ServerOpcode.DuelRejected</c>): a duel request the server
    /// refused, with the reason.
    /// </summary>
    public struct DuelRejectedPacket
    {
        public DuelRejection Reason;
        public string Subject;          // the name the client shows in the toast

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.DuelRejected);
            w.WriteByte((byte)Reason);
            // A null subject goes out as empty, so the toast text is never null.
            w.WriteString(Subject ?? "");
        }

        public static DuelRejectedPacket Read(ref PacketReader r) => new DuelRejectedPacket
        {
            Reason = (DuelRejection)r.ReadByte(), Subject = r.ReadString(),
        };
    }
}
