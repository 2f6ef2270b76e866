namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// A daily reward intent (<c>ClientOpcode.DailyGiftIntent</c>): the player
    /// claims the attendance or online reward.
    /// </summary>
    public struct DailyGiftIntentPacket
    {
        public DailyGiftKind Kind;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.DailyGiftIntent);
            // Kind is a single byte, so DailyGiftKind values must stay within 0–255.
            w.WriteByte((byte)Kind);
        }

        public static DailyGiftIntentPacket Read(ref PacketReader r) => new DailyGiftIntentPacket
        {
            Kind = (DailyGiftKind)r.ReadByte(),
        };
    }

    /// <summary>
    /// Window state (<c>ServerOpcode.DailyGiftState</c>): per-slot READY flag —
    /// server-computed, so the client never derives elapsed days/minutes.
    /// </summary>
    public struct DailyGiftStatePacket
    {
        public bool AttendanceReady;       // today's attendance slot is open
        public byte AttendanceDay;         // current streak day (label only)
        public bool OnlineReady;           // an online slot is open
        public ushort OnlineMinutes;       // minutes since last claim (label / progress bar)

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.DailyGiftState);
            // Readiness comes as server-computed flags. AttendanceDay and OnlineMinutes are only
            // shown, never used to decide a claim.
            w.WriteBool(AttendanceReady);
            w.WriteByte(AttendanceDay);
            w.WriteBool(OnlineReady);
            // Two bytes, so the minute count can show at most 65535.
            w.WriteUShort(OnlineMinutes);
        }

        /// <summary>
        /// Read order is attendance flag, day, online flag, minutes, and it must match Write.
        /// </summary>
        public static DailyGiftStatePacket Read(ref PacketReader r) => new DailyGiftStatePacket
        {
            AttendanceReady = r.ReadBool(), AttendanceDay = r.ReadByte(),
            OnlineReady = r.ReadBool(), OnlineMinutes = r.ReadUShort(),
        };
    }
}
