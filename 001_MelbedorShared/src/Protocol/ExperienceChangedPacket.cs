/*
 * Carries one character's level and experience totals as an opcode byte followed by 29 bytes.
 * LeveledUp tests the flag byte for the level-up bit.
 */
using System;

namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// Sent to the character's own connection when their experience or level changes.
    /// The <see cref="ExperienceFlags.LeveledUp"/> flag marks a level-up.</summary>
    public struct ExperienceChangedPacket
    {
        public int EntityId;
        public int Level;
        public long Experience;
        public long Required;
        public int Gained;
        public ExperienceFlags Flags;

        public bool LeveledUp { get { return (Flags & ExperienceFlags.LeveledUp) != 0; } }

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.ExperienceChanged);
            w.WriteInt(EntityId);
            w.WriteInt(Level);
            w.WriteLong(Experience);
            w.WriteLong(Required);
            w.WriteInt(Gained);
            w.WriteByte((byte)Flags);
        }

        /// <summary>
        /// Read starts after the opcode, which the caller has already consumed, and reads the
        /// fields in the same order Write sends them.
        /// </summary>
        public static ExperienceChangedPacket Read(ref PacketReader r)
        {
            var p = new ExperienceChangedPacket();
            p.EntityId = r.ReadInt();
            p.Level = r.ReadInt();
            p.Experience = r.ReadLong();
            p.Required = r.ReadLong();
            p.Gained = r.ReadInt();
            p.Flags = (ExperienceFlags)r.ReadByte();
            return p;
        }
    }
}
