namespace Melbedor.Shared.Protocol
{
    /// <summary>Client → server. Every field not named by the action is ignored server-side.</summary>
    public struct TitleIntentPacket
    {
        public TitleAction Action;
        /// <summary>The catalogue title the action applies to.</summary>
        public ushort Title;
        /// <summary>Always three bytes on the wire; missing ones are written as 0.</summary>
        public byte[] Picks;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.TitleIntent);
            w.WriteByte((byte)Action);
            w.WriteUShort(Title);
            // Always exactly three pick bytes. Null or short arrays are padded with 0, and extras
            // are dropped.
            for (int i = 0; i < 3; i++) w.WriteByte(Picks != null && i < Picks.Length ? Picks[i] : (byte)0);
        }

        public static TitleIntentPacket Read(ref PacketReader r)
        {
            var packet = new TitleIntentPacket
            {
                Action = (TitleAction)r.ReadByte(),
                Title = r.ReadUShort(),
                Picks = new byte[3],
            };
            // Read always yields a three-byte Picks, whatever the sender held.
            for (int i = 0; i < packet.Picks.Length; i++) packet.Picks[i] = r.ReadByte();
            return packet;
        }
    }

    /// <summary>
    /// Server → client — the whole of the character's title state: which are held, how long
    /// each has left, which is worn.
    /// </summary>
    public struct TitleStatePacket
    {
        public ushort Active;
        /// <summary>Failures ride along with the state.</summary>
        public TitleRejection Rejection;
        public ushort[] Titles;
        public uint[] SecondsLeft;
        /// <summary>Parallel to <see cref="Titles"/>, three bytes per entry.</summary>
        public byte[] Picks;

        /// <summary>At most 32 titles are written.</summary>
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.TitleState);
            w.WriteUShort(Active);
            w.WriteByte((byte)Rejection);
            // At most 32 titles, since the count is one byte.
            int count = Titles == null ? 0 : System.Math.Min(Titles.Length, 32);
            w.WriteByte((byte)count);
            // Each entry is 9 bytes: title id, seconds left, three picks. Picks is flat, so entry
            // 2's picks are Picks[6], Picks[7] and Picks[8].
            for (int i = 0; i < count; i++)
            {
                w.WriteUShort(Titles[i]);
                // A null SecondsLeft sends 0 for every title.
                w.WriteUInt(SecondsLeft == null ? 0u : SecondsLeft[i]);
                // Always three bytes per entry, so every entry after it stays aligned.
                for (int p = 0; p < 3; p++) w.WriteByte(
                    Picks != null && i * 3 + p < Picks.Length ? Picks[i * 3 + p] : (byte)0);
            }
        }

        public static TitleStatePacket Read(ref PacketReader r)
        {
            var packet = new TitleStatePacket
            {
                Active = r.ReadUShort(),
                Rejection = (TitleRejection)r.ReadByte(),
            };
            int count = r.ReadByte();
            packet.Titles = new ushort[count];
            packet.SecondsLeft = new uint[count];
            // Picks is rebuilt flat at three bytes per title, matching Write's layout.
            packet.Picks = new byte[count * 3];
            for (int i = 0; i < count; i++)
            {
                packet.Titles[i] = r.ReadUShort();
                packet.SecondsLeft[i] = r.ReadUInt();
                for (int p = 0; p < 3; p++) packet.Picks[i * 3 + p] = r.ReadByte();
            }
            return packet;
        }
    }

    /// <summary>
    /// Server → client broadcast: which title an entity wears now.
    /// </summary>
    public struct EntityTitlePacket
    {
        public int EntityId;
        public ushort Title;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.EntityTitle);
            w.WriteInt(EntityId);
            w.WriteUShort(Title);
        }

        public static EntityTitlePacket Read(ref PacketReader r) => new()
        {
            EntityId = r.ReadInt(),
            Title = r.ReadUShort(),
        };
    }
}
