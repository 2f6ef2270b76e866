/*
 * Serialises effect, damage, movement and entity-position messages. Each struct's Write emits its
 * opcode tag and then the fields in a fixed order, and its static Read consumes the same fields in
 * the same order without the tag, which the caller has already taken. Any field added or moved
 * must change both sides together. EffectListPacket owns the per-entry layout and its MaxEntries
 * cap, and TargetEffectsPacket reuses both, so the two lists stay byte-identical per entry.
 * Fractional values such as speed and coordinates travel as ×100 fixed-point.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Ids;

namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// The player's own effect state (<c>ServerOpcode.EffectChanged</c>): state flags, movement
    /// speed factor (×100 on the wire) and the active effect entries.
    /// </summary>
    public struct EffectListPacket
    {
        /// <summary>
        /// Only the writers enforce this cap; the readers build a list of whatever count byte
        /// arrives.
        /// </summary>
        public const int MaxEntries = 24;

        public EffectStateFlags Flags;
        /// <summary>
        /// Sent ×100, so a factor of 1.25 goes on the wire as 125 and comes back with two-decimal
        /// resolution.
        /// </summary>
        public float SpeedFactor;
        public List<ActiveEffectEntry> Entries;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.EffectChanged);
            w.WriteByte((byte)Flags);
            w.WriteFixed16(SpeedFactor, 100f);
            // A null list sends zero entries, and a list of 30 sends only its first 24, with the
            // count byte saying 24, so the count always matches what follows.
            int n = Entries == null ? 0 : Math.Min(Entries.Count, MaxEntries);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++) WriteEntry(ref w, Entries[i]);
        }

        public static EffectListPacket Read(ref PacketReader r)
        {
            var flags = (EffectStateFlags)r.ReadByte();
            // Must be read right after the flags byte and before the count, mirroring Write.
            float speed = r.ReadFixed16(100f);
            int n = r.ReadByte();
            // The capacity comes from the received count byte, so it is at most 255.
            var list = new List<ActiveEffectEntry>(n);
            for (int i = 0; i < n; i++) list.Add(ReadEntry(ref r));
            return new EffectListPacket { Flags = flags, SpeedFactor = speed, Entries = list };
        }

        /// <summary>
        /// Per-entry layout shared with TargetEffectsPacket: int id, ushort seconds left, byte
        /// stacks, int absorb left. Changing it changes both packets.
        /// </summary>
        internal static void WriteEntry(ref PacketWriter w, ActiveEffectEntry e)
        {
            w.WriteInt(e.EffectId);
            w.WriteUShort(e.SecondsLeft);
            w.WriteByte(e.Stacks);
            w.WriteInt(e.AbsorbLeft);
        }

        internal static ActiveEffectEntry ReadEntry(ref PacketReader r) => new ActiveEffectEntry
        {
            EffectId = r.ReadInt(),
            SecondsLeft = r.ReadUShort(),
            Stacks = r.ReadByte(),
            AbsorbLeft = r.ReadInt(),
        };
    }

    /// <summary>
    /// Asks to watch another entity's effect list — the StatsPanel target-info bubbles.
    /// </summary>
    public struct WatchEffectsIntentPacket
    {
        /// <summary>
        /// Entity whose effect list the client wants to receive as TargetEffectsPacket.
        /// </summary>
        public int EntityId;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.WatchEffectsIntent);
            w.WriteInt(EntityId);
        }

        public static WatchEffectsIntentPacket Read(ref PacketReader r) => new WatchEffectsIntentPacket
        {
            EntityId = r.ReadInt(),
        };
    }

    /// <summary>
    /// Another entity's effect list for its StatsPanel bubbles — absolute snapshot.
    /// </summary>
    public struct TargetEffectsPacket
    {
        public int EntityId;
        /// <summary>
        /// A full replacement list rather than a delta, so the receiver can drop its previous
        /// entries for this entity.
        /// </summary>
        public List<ActiveEffectEntry> Entries;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.TargetEffects);
            w.WriteInt(EntityId);
            // Uses the same 24-entry cap and null-means-empty rule as the player's own list.
            int n = Entries == null ? 0 : Math.Min(Entries.Count, EffectListPacket.MaxEntries);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++) EffectListPacket.WriteEntry(ref w, Entries[i]);
        }

        public static TargetEffectsPacket Read(ref PacketReader r)
        {
            int id = r.ReadInt();
            int n = r.ReadByte();
            var list = new List<ActiveEffectEntry>(n);
            for (int i = 0; i < n; i++) list.Add(EffectListPacket.ReadEntry(ref r));
            return new TargetEffectsPacket { EntityId = id, Entries = list };
        }
    }

    /// <summary>
    /// Per-tick effect damage by a source on a target (<c>ServerOpcode.EffectDamage</c>),
    /// with the target's HP afterwards.
    /// </summary>
    public struct EffectDamagePacket
    {
        /// <summary>The source's entity id (low 32 bits).</summary>
        public int SourceEntityId;
        /// <summary>The target's entity id (low 32 bits).</summary>
        public int TargetEntityId;
        public int Damage;
        /// <summary>
        /// Carries the post-damage HP so the receiver can set the bar directly instead of
        /// subtracting Damage itself.
        /// </summary>
        public int TargetHpAfter;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.EffectDamage);
            w.WriteInt(SourceEntityId);
            w.WriteInt(TargetEntityId);
            w.WriteInt(Damage);
            w.WriteInt(TargetHpAfter);
        }

        public static EffectDamagePacket Read(ref PacketReader r) => new EffectDamagePacket
        {
            SourceEntityId = r.ReadInt(),
            TargetEntityId = r.ReadInt(),
            Damage = r.ReadInt(),
            TargetHpAfter = r.ReadInt(),
        };
    }

    /// <summary>
    /// Client movement input (<c>ClientOpcode.MoveInput</c>).
    /// </summary>
    public struct MoveInputPacket
    {
        public ushort Sequence;
        /// <summary>
        /// The server echoes this tick back so the client can match its predicted position against
        /// the authoritative one.
        /// </summary>
        public uint Tick;             // client's local predicted tick — echoed for prediction reconciliation
        public float X, Y;
        public Direction8 Direction;

        /// <summary>
        /// Declared byte size of this message as framed by callers; keep it in step with the fields
        /// Write emits.
        /// </summary>
        public const int Size = 12;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.MoveInput);
            w.WriteUShort(Sequence);
            w.WriteUInt(Tick);
            // Coordinates also use ×100 fixed-point, so a position of 12.34 is sent as 1234.
            w.WriteFixed16(X, 100f);
            w.WriteFixed16(Y, 100f);
            w.WriteByte((byte)Direction);
        }

        public static MoveInputPacket Read(ref PacketReader r) => new MoveInputPacket
        {
            Sequence = r.ReadUShort(),
            Tick = r.ReadUInt(),
            X = r.ReadFixed16(100f),
            Y = r.ReadFixed16(100f),
            Direction = (Direction8)r.ReadByte(),
        };
    }

    /// <summary>
    /// Authoritative entity snapshot (<c>ServerOpcode.EntityState</c>); receivers interpolate.
    /// </summary>
    public struct EntityStatePacket
    {
        public int EntityId;
        /// <summary>
        /// Server tick of the snapshot; receivers interpolate between snapshots by this value.
        /// </summary>
        public uint Tick;
        public float X, Y;
        public Direction8 Direction;
        public byte StateId;          // animation state

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.EntityState);
            w.WriteInt(EntityId);
            w.WriteUInt(Tick);
            w.WriteFixed16(X, 100f);
            w.WriteFixed16(Y, 100f);
            w.WriteByte((byte)Direction);
            w.WriteByte(StateId);
        }

        public static EntityStatePacket Read(ref PacketReader r) => new EntityStatePacket
        {
            EntityId = r.ReadInt(),
            Tick = r.ReadUInt(),
            X = r.ReadFixed16(100f),
            Y = r.ReadFixed16(100f),
            Direction = (Direction8)r.ReadByte(),
            StateId = r.ReadByte(),
        };
    }
}
