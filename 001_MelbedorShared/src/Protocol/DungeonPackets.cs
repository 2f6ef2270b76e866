namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Client → server (<c>ClientOpcode.DungeonIntent</c>): the dungeon to
    /// enter and whether in hard mode.
    /// </summary>
    public struct DungeonIntentPacket
    {
        public ushort DungeonId;
        public bool Hard;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.DungeonIntent);
            w.WriteUShort(DungeonId);
            // Hard goes out as 1 or 0, and Read treats any nonzero byte as true.
            w.WriteByte((byte)(Hard ? 1 : 0));
        }

        public static DungeonIntentPacket Read(ref PacketReader r) => new DungeonIntentPacket
        {
            DungeonId = r.ReadUShort(), Hard = r.ReadByte() != 0,
        };
    }

    /// <summary>
    /// Server → affected party (<c>ServerOpcode.DungeonNotice</c>): a dungeon notice by id,
    /// which the client localises.
    /// </summary>
    public struct DungeonNoticePacket
    {
        public ushort DungeonId;
        public DungeonNotice Notice;
        public ushort Seconds;          // remaining seconds (0 for other kinds)

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.DungeonNotice);
            w.WriteUShort(DungeonId);
            w.WriteByte((byte)Notice);
            // Two bytes, so at most 65535 seconds can be shown. The value is 0 for notice kinds
            // without a timer.
            w.WriteUShort(Seconds);
        }

        public static DungeonNoticePacket Read(ref PacketReader r) => new DungeonNoticePacket
        {
            DungeonId = r.ReadUShort(), Notice = (DungeonNotice)r.ReadByte(),
            Seconds = r.ReadUShort(),
        };
    }
}
