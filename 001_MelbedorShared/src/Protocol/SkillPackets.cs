namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Server → client. A cast lifecycle edge of one caster's skill.
    /// </summary>
    public struct SkillCastPacket
    {
        public int CasterEntityId;
        public int SkillId;
        public SkillCastPhase Phase;
        /// <summary>0 for Interrupted or Execute.</summary>
        public ushort DurationMs;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.SkillCast);
            w.WriteInt(CasterEntityId);
            w.WriteInt(SkillId);
            w.WriteByte((byte)Phase);
            // A ushort caps a cast duration at 65535 ms.
            w.WriteUShort(DurationMs);
        }

        public static SkillCastPacket Read(ref PacketReader r) => new()
        {
            CasterEntityId = r.ReadInt(),
            SkillId = r.ReadInt(),
            Phase = (SkillCastPhase)r.ReadByte(),
            DurationMs = r.ReadUShort(),
        };
    }

    /// <summary>
    /// Server → client. The character's known skills and the skill-point pool. Each skill is a
    /// <c>(catalogue id, points)</c> pair.
    /// </summary>
    public struct SkillListPacket
    {
        public int SkillPoints;

        /// <summary>The most skill pairs one frame carries.</summary>
        public const int MaxSkillsPerPacket = 200;

        /// <summary>
        /// Writes the header: the pool, then how many skills follow, each as a 5-byte
        /// <c>(int id, byte points)</c> pair.
        /// </summary>
        public void WriteHeader(ref PacketWriter w, byte count)
        {
            // The header and the pairs are written separately so the caller can stream skills.
            // count must equal the number of WriteSkill calls that follow, and at most
            // MaxSkillsPerPacket (200).
            w.WriteByte((byte)ServerOpcode.SkillList);
            w.WriteInt(SkillPoints);
            w.WriteByte(count);
        }

        /// <summary>One skill pair — see <see cref="WriteHeader"/>.</summary>
        public static void WriteSkill(ref PacketWriter w, int skillId, byte level)
        {
            w.WriteInt(skillId);
            // Points travel as one byte, 0–255.
            w.WriteByte(level);
        }

        public static SkillListPacket ReadHeader(ref PacketReader r, out byte count)
        {
            SkillListPacket packet = new() { SkillPoints = r.ReadInt() };
            // The caller must call ReadSkill exactly count times, or everything after is misread.
            count = r.ReadByte();
            return packet;
        }

        public static void ReadSkill(ref PacketReader r, out int skillId, out byte level)
        {
            skillId = r.ReadInt();
            level = r.ReadByte();
        }
    }

    /// <summary>Client → server: put one of the character's own skill points into a skill.</summary>
    public struct LearnSkillIntentPacket
    {
        public int SkillId;

        public void Write(ref PacketWriter w) { w.WriteByte((byte)ClientOpcode.LearnSkillIntent); w.WriteInt(SkillId); }
        public static LearnSkillIntentPacket Read(ref PacketReader r) => new() { SkillId = r.ReadInt() };
    }

    /// <summary>
    /// Server → client: the character's current skill bar — its 10 slot bindings. A missing bar
    /// means the character has no bar saved yet.
    /// </summary>
    public struct SkillBarPacket
    {
        public const int Slots = 10;

        public static void Write(ref PacketWriter w, int[] skillIds)
        {
            w.WriteByte((byte)ServerOpcode.SkillBar);
            // A null bar still writes all 10 slots as 0, so the frame length never changes. A
            // longer array is cut at 10, and a shorter one is padded with 0.
            bool hasBar = skillIds != null;
            w.WriteBool(hasBar);
            for (int i = 0; i < Slots; i++)
                w.WriteInt(hasBar && i < skillIds.Length ? skillIds[i] : 0);
        }

        /// <summary>Fills <paramref name="into"/>, which must already be <c>Slots</c> long.</summary>
        public static bool Read(ref PacketReader r, int[] into)
        {
            bool hasBar = r.ReadBool();
            // Slots are read even when hasBar is false, to consume the fixed 10. into must hold at
            // least Slots entries.
            for (int i = 0; i < Slots; i++) into[i] = r.ReadInt();
            return hasBar;
        }
    }

    /// <summary>
    /// Client → server: replaces the character's entire 10-slot bar binding. Fixed-length — the
    /// frame has no count prefix; missing slots are written as 0 (empty slot).
    /// </summary>
    public struct SkillBarIntentPacket
    {
        public static void Write(ref PacketWriter w, int[] skillIds)
        {
            // skillIds must be non-null. Slots beyond its length are sent as 0.
            w.WriteByte((byte)ClientOpcode.SkillBarIntent);
            for (int i = 0; i < SkillBarPacket.Slots; i++)
                w.WriteInt(i < skillIds.Length ? skillIds[i] : 0);
        }

        /// <summary>Always <c>SkillBarPacket.Slots</c> long.</summary>
        public static int[] Read(ref PacketReader r)
        {
            var ids = new int[SkillBarPacket.Slots];
            for (int i = 0; i < ids.Length; i++) ids[i] = r.ReadInt();
            return ids;
        }
    }

    /// <summary>Client → server: cast this skill at this target, if the caster can. Fixed-length.</summary>
    public struct UseSkillIntentPacket
    {
        public int SkillId;
        public int TargetEntityId;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.UseSkillIntent);
            w.WriteInt(SkillId);
            w.WriteInt(TargetEntityId);
        }

        public static UseSkillIntentPacket Read(ref PacketReader r) => new()
        {
            SkillId = r.ReadInt(),
            TargetEntityId = r.ReadInt(),
        };
    }

    /// <summary>
    /// Server → client. The casting character was denied, and why.
    /// </summary>
    public struct SkillRejectedPacket
    {
        public SkillRejection Reason;
        public int SkillId;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.SkillRejected);
            w.WriteByte((byte)Reason);
            w.WriteInt(SkillId);
        }

        public static SkillRejectedPacket Read(ref PacketReader r) => new()
        {
            Reason = (SkillRejection)r.ReadByte(),
            SkillId = r.ReadInt(),
        };
    }

    /// <summary>
    /// Server → client: the outcome of one cast and, when it landed on anything, each victim's new HP.
    /// <para>
    /// A cast that landed on nobody still sends a result with <see cref="TargetCount"/> = 0.
    /// </para>
    /// </summary>
    public struct SkillResultPacket
    {
        public int CasterEntityId;
        public int SkillId;
        public byte SkillLevel;
        public byte TargetCount;

        /// <summary>The most targets one frame carries.</summary>
        public const int MaxTargetsPerPacket = 32;

        public void WriteHeader(ref PacketWriter w)
        {
            // The tag is ServerOpcode.SkillResult. TargetCount must equal the WriteTarget calls that follow, at
            // most MaxTargetsPerPacket (32).
            w.WriteByte((byte)ServerOpcode.SkillResult);
            w.WriteInt(CasterEntityId);
            w.WriteInt(SkillId);
            w.WriteByte(SkillLevel);
            w.WriteByte(TargetCount);
        }

        public static void WriteTarget(ref PacketWriter w, int entityId, int damage, int remainingHp, bool died, AttackFlags flags = AttackFlags.None)
        {
            // Each target is 14 bytes: id, damage, remaining HP, died flag, attack flags.
            w.WriteInt(entityId);
            w.WriteInt(damage);
            w.WriteInt(remainingHp);
            w.WriteBool(died);
            w.WriteByte((byte)flags);
        }

        public static SkillResultPacket ReadHeader(ref PacketReader r) => new()
        {
            CasterEntityId = r.ReadInt(),
            SkillId = r.ReadInt(),
            SkillLevel = r.ReadByte(),
            TargetCount = r.ReadByte(),
        };

        /// <summary>Reads one target and discards its flags.</summary>
        public static void ReadTarget(ref PacketReader r, out int entityId, out int damage, out int remainingHp, out bool died)
            => ReadTarget(ref r, out entityId, out damage, out remainingHp, out died, out _);

        public static void ReadTarget(ref PacketReader r, out int entityId, out int damage, out int remainingHp, out bool died, out AttackFlags flags)
        {
            entityId = r.ReadInt();
            damage = r.ReadInt();
            remainingHp = r.ReadInt();
            died = r.ReadBool();
            // The flags byte is always consumed, even by the overload that discards it, so the
            // next target stays aligned.
            flags = (AttackFlags)r.ReadByte();
        }
    }
}
