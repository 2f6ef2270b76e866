/*
 * Serializes pet traffic: the client's verb packet, the server's whole-collection snapshot, and
 * two broadcast frames for a pet appearing and a pet acting. Every Write sends its opcode byte
 * first, and every Read begins after it and mirrors the Write field order. PetStatePacket is the
 * only variable-length packet. It sends a count byte before each list, and on encode it clamps
 * counts and numeric fields to their wire widths, so the receiver always reads exactly as many
 * items as the count says.
 */
using System;
using System.Linq;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Pets;

namespace Melbedor.Shared.Protocol;

/// <summary>Client → Server: a pet verb with the pet it names, an argument byte, a bag slot
/// and a name.</summary>
public struct PetIntentPacket
{
    public PetAction Action;
    public uint PetId;
    public byte Arg;
    public short BagSlot;
    public string Name;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ClientOpcode.PetIntent);
        w.WriteByte((byte)Action);
        w.WriteUInt(PetId);
        w.WriteByte(Arg);
        w.WriteShort(BagSlot);
        w.WriteString(Name ?? "");
    }

    public static PetIntentPacket Read(ref PacketReader r) => new()
    {
        Action = (PetAction)r.ReadByte(),
        PetId = r.ReadUInt(),
        Arg = r.ReadByte(),
        BagSlot = r.ReadShort(),
        Name = r.ReadString(),
    };
}

/// <summary>Server → Client: the whole pet state — every pet record, the fragment counts,
/// the reject reason, and the notice kind with the pet it names.</summary>
public struct PetStatePacket
{
    /// <summary>
    /// Upper bounds on the pets and skills written per record; anything beyond them is dropped on
    /// encode.
    /// </summary>
    public const int MaxPets = 20;
    public const int MaxSkills = 16;

    public PetRejection Rejection;
    public PetNotice Notice;
    public uint NoticePet;
    public PetRecord[] Pets;
    public byte[] FragmentSpecies;
    public int[] FragmentCounts;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.PetState);
        w.WriteByte((byte)Rejection);
        w.WriteByte((byte)Notice);
        w.WriteUInt(NoticePet);
        // A null Pets array sends zero records; longer arrays are cut to MaxPets.
        var pets = Pets == null ? 0 : Math.Min(Pets.Length, MaxPets);
        w.WriteByte((byte)pets);
        for (var i = 0; i < pets; i++)
        {
            var p = Pets[i];
            w.WriteUInt(p.Id);
            w.WriteByte(p.Species);
            w.WriteByte(p.Quality);
            w.WriteByte((byte)p.Stage);
            w.WriteBool(p.Carried);
            w.WriteString(p.Name ?? "");
            // Each counter is clamped to its field width before the cast, so negatives are sent as
            // 0 and large values saturate; for example, LevelMinutes 70000 is sent as 65535 and
            // Level -3 as 0.
            w.WriteByte((byte)Math.Min(255, Math.Max(0, p.Level)));
            w.WriteUShort((ushort)Math.Min(65535, Math.Max(0, p.LevelMinutes)));
            w.WriteUShort((ushort)Math.Min(65535, Math.Max(0, p.Feeding)));
            w.WriteUShort((ushort)Math.Min(65535, Math.Max(0, p.HatchMinutes)));
            w.WriteByte((byte)Math.Min(255, Math.Max(0, p.GrowthPoints)));
            w.WriteUShort((ushort)Math.Min(65535, Math.Max(0, p.FightPoints)));
            w.WriteByte((byte)Math.Min(255, Math.Max(0, p.HealthyMinutes)));
            w.WriteByte((byte)p.Rage);
            w.WriteByte((byte)p.Wit);
            w.WriteByte((byte)p.Agile);
            // Skills is read without a null check, so every record needs a list; at most MaxSkills
            // entries go out.
            var skills = Math.Min(p.Skills.Count, MaxSkills);
            w.WriteByte((byte)skills);
            for (var s = 0; s < skills; s++)
                w.WriteUShort(p.Skills[s]);
            // Exactly four equipment ids are always written with no count byte, so Equip must hold
            // at least four entries and Read takes back exactly four.
            for (var s = 0; s < 4; s++)
                w.WriteUShort(p.Equip[s]);
        }
        // Sends only the pairs present in both arrays, at most 255; once FragmentSpecies is
        // non-null, FragmentCounts must be too.
        var fragments = FragmentSpecies == null
            ? 0
            : Math.Min(Math.Min(FragmentSpecies.Length, FragmentCounts.Length), 255);
        w.WriteByte((byte)fragments);
        for (var i = 0; i < fragments; i++)
        {
            w.WriteByte(FragmentSpecies[i]);
            w.WriteInt(FragmentCounts[i]);
        }
    }

    public static PetStatePacket Read(ref PacketReader r)
    {
        var p = new PetStatePacket
        {
            Rejection = (PetRejection)r.ReadByte(),
            Notice = (PetNotice)r.ReadByte(),
            NoticePet = r.ReadUInt(),
        };
        // The count byte sizes the array directly; Read does not apply MaxPets, so it accepts up
        // to 255 records.
        var pets = r.ReadByte();
        p.Pets = new PetRecord[pets];
        for (var i = 0; i < pets; i++)
        {
            var record = new PetRecord
            {
                Id = r.ReadUInt(),
                Species = r.ReadByte(),
                Quality = r.ReadByte(),
                Stage = (PetStage)r.ReadByte(),
                Carried = r.ReadBool(),
                Name = r.ReadString(),
                Level = r.ReadByte(),
                LevelMinutes = r.ReadUShort(),
                Feeding = r.ReadUShort(),
                HatchMinutes = r.ReadUShort(),
                GrowthPoints = r.ReadByte(),
                FightPoints = r.ReadUShort(),
                HealthyMinutes = r.ReadByte(),
                Rage = r.ReadByte(),
                Wit = r.ReadByte(),
                Agile = r.ReadByte(),
            };
            // Skills and Equip are not set in the initializer, so these loops depend on a new
            // PetRecord already providing a Skills list and a four-slot Equip.
            var skills = r.ReadByte();
            for (var s = 0; s < skills; s++)
                record.Skills.Add(r.ReadUShort());
            for (var s = 0; s < 4; s++)
                record.Equip[s] = r.ReadUShort();
            p.Pets[i] = record;
        }
        // Fragments follow the pet records and are read back as one species byte and one 32-bit
        // count per pair.
        var fragments = r.ReadByte();
        p.FragmentSpecies = new byte[fragments];
        p.FragmentCounts = new int[fragments];
        for (var i = 0; i < fragments; i++)
        {
            p.FragmentSpecies[i] = r.ReadByte();
            p.FragmentCounts[i] = r.ReadInt();
        }
        return p;
    }
}

/// <summary>Server → Client: a pet entity joined the map, so every AOI observer learns its
/// sprite, name and quality.</summary>
public struct EntityPetPacket
{
    /// <summary>
    /// Broadcast frame for a pet entity: its id, sprite, name and quality byte; a null Name is sent
    /// as empty.
    /// </summary>
    public int EntityId;
    public ushort Sprite;
    public string Name;
    public byte Quality;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.EntityPet);
        w.WriteInt(EntityId);
        w.WriteUShort(Sprite);
        w.WriteString(Name ?? "");
        w.WriteByte(Quality);
    }

    public static EntityPetPacket Read(ref PacketReader r) => new()
    {
        EntityId = r.ReadInt(),
        Sprite = r.ReadUShort(),
        Name = r.ReadString(),
        Quality = r.ReadByte(),
    };
}

/// <summary>Server → Client: a pet's action cue — its kind, skill, amount, flags and the
/// target's health afterwards.</summary>
public struct PetStrikePacket
{
    /// <summary>
    /// Owner and Target are entity ids; Flags travels as a single byte, so only AttackFlags bits in
    /// its low eight bits reach the receiver.
    /// </summary>
    public int Owner;
    public int Target;
    public PetStrikeKind Kind;
    public ushort Skill;
    public int Amount;
    public AttackFlags Flags;
    public int TargetHpAfter;

    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.PetStrike);
        w.WriteInt(Owner);
        w.WriteInt(Target);
        w.WriteByte((byte)Kind);
        w.WriteUShort(Skill);
        w.WriteInt(Amount);
        w.WriteByte((byte)Flags);
        w.WriteInt(TargetHpAfter);
    }

    public static PetStrikePacket Read(ref PacketReader r) => new()
    {
        Owner = r.ReadInt(),
        Target = r.ReadInt(),
        Kind = (PetStrikeKind)r.ReadByte(),
        Skill = r.ReadUShort(),
        Amount = r.ReadInt(),
        Flags = (AttackFlags)r.ReadByte(),
        TargetHpAfter = r.ReadInt(),
    };
}
