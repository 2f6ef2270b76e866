/*
 * Encodes what the client needs to create, remove and move entities. A spawn carries everything
 * needed to draw and label an entity, and a despawn removes it by id with a reason. The state
 * batch moves many entities under one tick using small fixed-size rows. The spawn reader localizes
 * non-player names, and the batch reader stamps every row with the header's tick.
 */
using Melbedor.Shared;
using Melbedor.Shared.Ids;

namespace Melbedor.Shared.Protocol;

/// <summary>"<c>An entity has spawned</c>"; the client draws the body from what this packet carries.</summary>
public struct EntitySpawnPacket
{
    public int EntityId;
    public EntityKind Kind;
    public ushort ArchetypeId;
    /// <summary>The sprite id of the <b>body</b>; the accessory slots are separate fields.</summary>
    public ushort SpriteId, AnimId;
    /// <summary>Client-resolved visual item ids, 0 for none.</summary>
    public ushort ArmorItemId, HatItemId, WeaponItemId;
    public ushort WeaponGlowSprite, WeaponGlowAnim;
    public ushort ArmorGlowSprite, ArmorGlowAnim;
    public ushort TitleId;
    public string Name;
    public int Level;
    public float X, Y;
    public Direction8 Direction;
    public int Hp, MaxHp;
    public FactionId Faction;
    public BaseClassId BaseClass;
    public Sex Sex;
    public bool Escorting;
    /// <summary>The mount this entity rides, 0 = on foot.</summary>
    public ushort MountId;
    /// <summary>The guild this entity belongs to; empty = none.</summary>
    public string GuildName;
    public int GuildIcon;
    /// <summary>The pet's sprite, 0 = none.</summary>
    public ushort PetSprite;
    /// <summary>The pet's own name.</summary>
    public string PetName;
    public byte PetQuality;

    /// <summary>Monsters may carry a percent scale in <c>GuildIcon</c>; outside the accepted range they draw at full size.</summary>
    public float MonsterScale => Kind == EntityKind.Monster && GuildIcon >= 25 && GuildIcon <= 400 ? GuildIcon / 100f : 1f;

    /// <summary>
    /// The wire order differs from the declaration order: name, level, position and stats come
    /// before the sprite fields. Read follows the wire order, so both methods must change together.
    /// </summary>
    public void Write(ref PacketWriter w)
    {
        w.WriteByte((byte)ServerOpcode.EntitySpawn);
        w.WriteInt(EntityId);
        w.WriteByte((byte)Kind);
        w.WriteUShort(ArchetypeId);
        w.WriteString(Name);
        w.WriteInt(Level);
        w.WriteFixed16(X);
        w.WriteFixed16(Y);
        w.WriteByte((byte)Direction);
        w.WriteInt(Hp);
        w.WriteInt(MaxHp);
        // Faction and base class are sent as their one-byte Value and rebuilt through their
        // constructors on read.
        w.WriteByte(Faction.Value);
        w.WriteByte(BaseClass.Value);
        w.WriteByte((byte)Sex);
        w.WriteString(GuildName ?? "");
        // For monsters this value doubles as the percent scale read by MonsterScale. A value of
        // 150 draws at 1.5x, and 500 falls outside 25..400 and draws at 1x.
        w.WriteInt(GuildIcon);
        w.WriteBool(Escorting);
        w.WriteUShort(SpriteId);
        w.WriteUShort(AnimId);
        w.WriteUShort(ArmorItemId);
        w.WriteUShort(HatItemId);
        w.WriteUShort(WeaponItemId);
        w.WriteUShort(WeaponGlowSprite);
        w.WriteUShort(WeaponGlowAnim);
        w.WriteUShort(ArmorGlowSprite);
        w.WriteUShort(ArmorGlowAnim);
        w.WriteUShort(MountId);
        w.WriteUShort(PetSprite);
        w.WriteString(PetName ?? "");
        w.WriteByte(PetQuality);
        w.WriteUShort(TitleId);
    }

    public static EntitySpawnPacket Read(ref PacketReader r)
    {
        var p = new EntitySpawnPacket();
        p.EntityId = r.ReadInt();
        p.Kind = (EntityKind)r.ReadByte();
        p.ArchetypeId = r.ReadUShort();
        p.Name = r.ReadString();
        // Names of everything but players travel as localization keys.
        if (p.Kind != EntityKind.Player)
            p.Name = Localization.Loc.T(p.Name);
        p.Level = r.ReadInt();
        p.X = r.ReadFixed16();
        p.Y = r.ReadFixed16();
        p.Direction = (Direction8)r.ReadByte();
        p.Hp = r.ReadInt();
        p.MaxHp = r.ReadInt();
        p.Faction = new FactionId(r.ReadByte());
        p.BaseClass = new BaseClassId(r.ReadByte());
        p.Sex = (Sex)r.ReadByte();
        p.GuildName = r.ReadString();
        p.GuildIcon = r.ReadInt();
        p.Escorting = r.ReadBool();
        p.SpriteId = r.ReadUShort();
        p.AnimId = r.ReadUShort();
        p.ArmorItemId = r.ReadUShort();
        p.HatItemId = r.ReadUShort();
        p.WeaponItemId = r.ReadUShort();
        p.WeaponGlowSprite = r.ReadUShort();
        p.WeaponGlowAnim = r.ReadUShort();
        p.ArmorGlowSprite = r.ReadUShort();
        p.ArmorGlowAnim = r.ReadUShort();
        p.MountId = r.ReadUShort();
        p.PetSprite = r.ReadUShort();
        p.PetName = r.ReadString();
        p.PetQuality = r.ReadByte();
        p.TitleId = r.ReadUShort();
        return p;
    }
}

/// <summary>
/// Removes an entity by id, with a one-byte reason.
/// </summary>
public struct EntityDespawnPacket
{
    public int EntityId;
    public DespawnReason Reason;

    public void Write(ref PacketWriter w) { w.WriteByte((byte)ServerOpcode.EntityDespawn); w.WriteInt(EntityId); w.WriteByte((byte)Reason); }

    public static EntityDespawnPacket Read(ref PacketReader r) => new()
    {
        EntityId = r.ReadInt(),
        Reason = (DespawnReason)r.ReadByte(),
    };
}

/// Server->client: the states of many entities under one tick.
public struct EntityStateBatchPacket
{
    public uint Tick;

    /// Fixed wire sizes.
    public const int BytesPerEntity = 10;
    /// <summary>
    /// A full batch of 64 rows takes 64 × 10 = 640 bytes after the opcode, tick and count.
    /// </summary>
    public const int MaxEntitiesPerPacket = 64;

    /// <summary>
    /// Count is a byte and must equal the number of WriteEntity calls that follow, because the
    /// reader takes exactly that many rows.
    /// </summary>
    public static void WriteHeader(ref PacketWriter w, uint tick, byte count)
    {
        w.WriteByte((byte)ServerOpcode.EntityStateBatch);
        w.WriteUInt(tick);
        w.WriteByte(count);
    }

    /// <summary>
    /// Each row holds id, position, direction and a state byte. This layout is what BytesPerEntity
    /// measures.
    /// </summary>
    public static void WriteEntity(ref PacketWriter w, int entityId, float x, float y, Direction8 direction, byte stateId)
    {
        w.WriteInt(entityId);
        w.WriteFixed16(x);
        w.WriteFixed16(y);
        w.WriteByte((byte)direction);
        w.WriteByte(stateId);
    }

    /// <summary>
    /// Returns tick and count. The caller then calls ReadEntity count times, passing this tick to
    /// each call.
    /// </summary>
    public static (uint tick, int count) ReadHeader(ref PacketReader r) => (r.ReadUInt(), r.ReadByte());

    /// <summary>
    /// Rows carry no tick of their own, so the header's tick is copied into every decoded
    /// EntityStatePacket.
    /// </summary>
    public static EntityStatePacket ReadEntity(ref PacketReader r, uint tick) => new()
    {
        EntityId = r.ReadInt(),
        Tick = tick,
        X = r.ReadFixed16(),
        Y = r.ReadFixed16(),
        Direction = (Direction8)r.ReadByte(),
        StateId = r.ReadByte(),
    };
}
