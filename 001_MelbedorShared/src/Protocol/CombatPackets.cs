using Melbedor.Shared.Ids;

namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// A single primary attack (<c>ClientOpcode.AttackIntent</c>) on a target.
    /// The server requires a valid target.
    /// </summary>
    public struct AttackIntentPacket
    {
        public uint Tick;             // client's local predicted tick
        /// <summary>
        /// The target's id is truncated to 4 bytes on the wire. Matching against full EntityIds
        /// uses only these low bits.
        /// </summary>
        public int TargetEntityId;    // low 32 bits of the target's EntityId
        public byte ComboIndex;       // which step of the class's combo chain

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.AttackIntent);
            w.WriteUInt(Tick);
            w.WriteInt(TargetEntityId);
            // One byte, so the wire can name at most 256 combo steps.
            w.WriteByte(ComboIndex);
        }

        public static AttackIntentPacket Read(ref PacketReader r) => new AttackIntentPacket
        {
            Tick = r.ReadUInt(),
            TargetEntityId = r.ReadInt(),
            ComboIndex = r.ReadByte(),
        };
    }

    /// <summary>Outcome of an attack for one target (<c>ServerOpcode.AttackResult</c>).</summary>
    public struct AttackResultPacket
    {
        public int AttackerEntityId;  // low 32 bits of the attacker's EntityId
        public int TargetEntityId;    // low 32 bits of the victim's EntityId
        public int Damage;            // 0 when missed / no damage
        public AttackFlags Flags;
        public int TargetHpAfter;     // current HP (0 if killed)

        public bool Critical  => (Flags & AttackFlags.Critical) != 0;
        public bool Missed    => (Flags & AttackFlags.Missed)   != 0;
        public bool Killed    => (Flags & AttackFlags.Killed)   != 0;
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.AttackResult);
            w.WriteInt(AttackerEntityId);
            w.WriteInt(TargetEntityId);
            w.WriteInt(Damage);
            // Flags are a single byte, so AttackFlags must fit in 8 bits. Critical, Missed and
            // Killed are all read out of this byte.
            w.WriteByte((byte)Flags);
            w.WriteInt(TargetHpAfter);
        }

        public static AttackResultPacket Read(ref PacketReader r) => new AttackResultPacket
        {
            AttackerEntityId = r.ReadInt(),
            TargetEntityId = r.ReadInt(),
            Damage = r.ReadInt(),
            Flags = (AttackFlags)r.ReadByte(),
            TargetHpAfter = r.ReadInt(),
        };
    }

    /// <summary>
    /// An entity's level / HP / MP changed (<c>ServerOpcode.StatChanged</c>) — the HP-bar
    /// overlay and (for players) the stats panel key on this. Server-authoritative; the client never derives it.
    /// </summary>
    public struct StatChangedPacket
    {
        public int EntityId;   // low 32 bits of the entity's EntityId
        public int Level;
        public int Hp, MaxHp;
        public int Mp, MaxMp;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.StatChanged);
            WriteBody(ref w);
        }

        /// <summary>
        /// Reads only the untagged body, because the caller consumes the tag. That lets
        /// StatChangedBatchPacket reuse this for each entry. The order must match WriteBody.
        /// </summary>
        public static StatChangedPacket Read(ref PacketReader r) => new StatChangedPacket
        {
            EntityId = r.ReadInt(),
            Level = r.ReadInt(),
            Hp = r.ReadInt(), MaxHp = r.ReadInt(),
            Mp = r.ReadInt(), MaxMp = r.ReadInt(),
        };

        /// <summary>
        /// Internal so the batch writer emits the same body without a tag.
        /// </summary>
        internal void WriteBody(ref PacketWriter w)
        {
            w.WriteInt(EntityId);
            w.WriteInt(Level);
            w.WriteInt(Hp); w.WriteInt(MaxHp);
            w.WriteInt(Mp); w.WriteInt(MaxMp);
        }
    }

    /// <summary>
    /// Several <see cref="StatChangedPacket"/> bodies in one frame: a count header, then that many
    /// untagged entity bodies.
    /// </summary>
    public struct StatChangedBatchPacket
    {
        /// <summary>
        /// WriteBody's six 4-byte ints: 6 × 4 = 24.
        /// </summary>
        public const int BytesPerEntity = 24;
        /// <summary>
        /// A full batch is 2 header bytes + 48 × 24 = 1152, so 1154 bytes in all.
        /// </summary>
        public const int MaxEntitiesPerPacket = 48;

        /// <summary>
        /// count must equal the number of WriteEntity calls that follow. The reader loops exactly
        /// that many times and has no other boundary.
        /// </summary>
        public static void WriteHeader(ref PacketWriter w, byte count)
        {
            w.WriteByte((byte)ServerOpcode.StatChangedBatch);
            w.WriteByte(count);
        }

        public static void WriteEntity(ref PacketWriter w, StatChangedPacket stats)
        {
            stats.WriteBody(ref w);
        }

        public static int ReadHeader(ref PacketReader r) => r.ReadByte();

        public static StatChangedPacket ReadEntity(ref PacketReader r) => StatChangedPacket.Read(ref r);
    }

    /// <summary>
    /// The server denied an attack intent (<c>ServerOpcode.AttackRejected</c>), with the reason.
    /// </summary>
    public struct AttackRejectedPacket
    {
        public PkRejection Reason;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.AttackRejected);
            // The reason is one byte, so PkRejection values must fit in 0–255.
            w.WriteByte((byte)Reason);
        }

        public static AttackRejectedPacket Read(ref PacketReader r) => new AttackRejectedPacket
        {
            Reason = (PkRejection)r.ReadByte(),
        };
    }
}
