using System;

namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// The player's own derived combat numbers (<c>ServerOpcode.CharacterStats</c>).
    /// The server computes these from the character's level + stats, so a UI just
    /// displays them.
    /// </summary>
    public struct CharacterStatsPacket
    {
        public int EntityId;          // the player these belong to

        public int Level;
        public int MinPhysicalAttack, MaxPhysicalAttack;
        public int MagicAttack;
        public int Defense;
        public int HitLevel;          // accuracy vs defense's duck
        public int CriticalLevel, DuckLevel, MagicCriticalLevel;

        public int MaxHp, MaxMp;
        public int ResistSanctity, ResistUmbra, ResistWater, ResistFire, ResistSoil;

        public int Strength, Agility, Stamina, Intellect, Spirit, Lucky;  // effective (all bonuses in)

        public float AttackRange;     // tiles
        public float AttackInterval;  // seconds per attack (×100 on the wire)

        public int SkillPoints;

        public int CombatPower;       // display-only combat rating (server-computed)

        /// <summary>
        /// Counts the whole tagged message: 1 tag byte + 25 four-byte ints (100) + two 16-bit fixed
        /// values (4) = 105. WriteBody alone writes 104.
        /// </summary>
        public const int Size = 105;  // tag + 25 ints + range + interval

        /// <summary>
        /// <c>ServerOpcode.CharacterStats</c> (server→client). Range and interval
        /// travel as ×100 fixed-point values.
        /// </summary>
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.CharacterStats);
            WriteBody(ref w);
        }

        /// <summary>
        /// The wire order differs from the field order: resists come before base stats, and
        /// MaxHp/MaxMp come after them. ReadBody must keep exactly this order, and PlayerInfoPacket
        /// embeds this body untagged.
        /// </summary>
        public void WriteBody(ref PacketWriter w)
        {
            w.WriteInt(EntityId);
            w.WriteInt(Level);
            w.WriteInt(MinPhysicalAttack); w.WriteInt(MaxPhysicalAttack);
            w.WriteInt(MagicAttack);
            w.WriteInt(Defense);
            w.WriteInt(HitLevel);
            w.WriteInt(CriticalLevel); w.WriteInt(DuckLevel); w.WriteInt(MagicCriticalLevel);
            w.WriteInt(ResistSanctity); w.WriteInt(ResistUmbra);
            w.WriteInt(ResistWater); w.WriteInt(ResistFire); w.WriteInt(ResistSoil);
            w.WriteInt(Strength); w.WriteInt(Agility); w.WriteInt(Stamina);
            w.WriteInt(Intellect); w.WriteInt(Spirit); w.WriteInt(Lucky);
            w.WriteInt(MaxHp); w.WriteInt(MaxMp);
            // Both values are ×100 fixed-point, so a 1.5-tile range goes out as 150 and an
            // interval of 0.85 s as 85. Anything finer than 0.01 is lost.
            w.WriteFixed16(AttackRange, 100f);
            w.WriteFixed16(AttackInterval, 100f);
            w.WriteInt(SkillPoints);
            w.WriteInt(CombatPower);
        }
        /// <summary>
        /// No tag is read here. The caller has already consumed the ServerOpcode byte that Write
        /// puts in front.
        /// </summary>
        public static CharacterStatsPacket Read(ref PacketReader r) => ReadBody(ref r);

        /// <summary>Reads the fixed-size body (no tag).</summary>
        public static CharacterStatsPacket ReadBody(ref PacketReader r)
        {
            return new CharacterStatsPacket
            {
                EntityId = r.ReadInt(), Level = r.ReadInt(),
                MinPhysicalAttack = r.ReadInt(), MaxPhysicalAttack = r.ReadInt(),
                MagicAttack = r.ReadInt(), Defense = r.ReadInt(), HitLevel = r.ReadInt(),
                CriticalLevel = r.ReadInt(), DuckLevel = r.ReadInt(), MagicCriticalLevel = r.ReadInt(),
                ResistSanctity = r.ReadInt(), ResistUmbra = r.ReadInt(),
                ResistWater = r.ReadInt(), ResistFire = r.ReadInt(), ResistSoil = r.ReadInt(),
                Strength = r.ReadInt(), Agility = r.ReadInt(), Stamina = r.ReadInt(),
                Intellect = r.ReadInt(), Spirit = r.ReadInt(), Lucky = r.ReadInt(),
                MaxHp = r.ReadInt(), MaxMp = r.ReadInt(),
                AttackRange = r.ReadFixed16(100f), AttackInterval = r.ReadFixed16(100f),
                SkillPoints = r.ReadInt(), CombatPower = r.ReadInt(),
            };
        }
    }
}
