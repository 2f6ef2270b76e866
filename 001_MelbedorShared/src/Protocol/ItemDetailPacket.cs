/*
 * Carries the server's view of one inventory or equipped item, either as its own ItemDetail
 * message or, through WriteBody and ReadBody without the tag, as the item segment inside a chat
 * broadcast. The body opens with slot, equipped, inspect and found flags. When Found is false the
 * body ends there and the reader returns with an empty hole array. Otherwise it continues with
 * item identity, durability, flags, a capped hole list, bloodiness counters, permille factors,
 * levels and a combat score.
 */
namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// The server's answer to <see cref="RequestItemDetailPacket"/>
    /// (<c>ServerOpcode.ItemDetail</c>): the item in that slot plus its per-item
    /// drift — bloodiness counters, current holes, and the unlocked hole count. <c>Found</c>
    /// false means the slot was empty (the client clears its view). The body is
    /// <see cref="WriteBody"/>/<see cref="ReadBody"/> so the packet doubles as the chat-link
    /// ITEM segment.
    /// </summary>
    public struct ItemDetailPacket
    {
        /// <summary>
        /// Limits the hole list on both sides: the writer sends at most 16, and the reader clamps a
        /// larger count byte down to 16.
        /// </summary>
        public const int MaxHoles = 16;

        public byte Slot;
        public bool Equipped;
        public bool Inspect;                 // chat-link one-shot reply
        public bool Found;
        public ItemKind Kind;
        public ushort ItemId;
        public ushort Durability;
        public ushort MaxDurability;
        public ItemDetailFlags Flags;
        public sbyte[] Holes;                // current holes; value = gem slot kind
        public int BloodyPveKills, BloodyPvpKills;
        public ushort EnhancePermille;       // 1075 = +7.5%
        public ushort ChippedPermille;       // 995 = −0.5%
        public ushort SuccessPermille;       // 555 = 55.5%
        public byte BloodyPveLevel, BloodyPvpLevel, BloodyMaxLevel;
        public int CombatPower;              // display-only score

        /// <summary>
        /// These three read single bits of the Flags byte; more than one can be set at once.
        /// </summary>
        public bool Bound => (Flags & ItemDetailFlags.Bound) != 0;
        public bool IsSealed => (Flags & ItemDetailFlags.Sealed) != 0;
        public bool Broken => (Flags & ItemDetailFlags.Broken) != 0;

        /// <summary>
        /// Builds the reply for an empty slot. Holes is set to an empty array, so code that reads
        /// Holes never needs a null check.
        /// </summary>
        public static ItemDetailPacket Empty(byte slot, bool equipped, bool inspect = false) => new ItemDetailPacket
        {
            Slot = slot, Equipped = equipped, Inspect = inspect, Found = false, Holes = new sbyte[0],
        };

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.ItemDetail);
            WriteBody(ref w);
        }

        /// <summary>The wire body (no tag) — the chat-link ITEM segment reuses it verbatim.</summary>
        public void WriteBody(ref PacketWriter w)
        {
            w.WriteByte(Slot);
            w.WriteBool(Equipped);
            w.WriteBool(Inspect);
            w.WriteBool(Found);
            // An empty-slot body is just these four bytes, and ReadBody stops at the same point.
            if (!Found) return;

            w.WriteByte((byte)Kind);
            w.WriteUShort(ItemId);
            w.WriteUShort(Durability);
            w.WriteUShort(MaxDurability);
            w.WriteByte((byte)Flags);

            // A null Holes array is written as zero holes; an array of 20 sends only its first 16.
            var holes = Holes ?? new sbyte[0];
            int n = holes.Length > MaxHoles ? MaxHoles : holes.Length;
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++) w.WriteSByte(holes[i]);

            w.WriteInt(BloodyPveKills);
            w.WriteInt(BloodyPvpKills);
            w.WriteUShort(EnhancePermille);
            w.WriteUShort(ChippedPermille);
            w.WriteUShort(SuccessPermille);
            w.WriteByte(BloodyPveLevel);
            w.WriteByte(BloodyPvpLevel);
            w.WriteByte(BloodyMaxLevel);
            w.WriteInt(CombatPower);
        }

        /// <summary>
        /// Same bytes as ReadBody; the ItemDetail tag was consumed before this call.
        /// </summary>
        public static ItemDetailPacket Read(ref PacketReader r) => ReadBody(ref r);

        public static ItemDetailPacket ReadBody(ref PacketReader r)
        {
            var p = new ItemDetailPacket();
            p.Slot = r.ReadByte();
            p.Equipped = r.ReadBool();
            p.Inspect = r.ReadBool();
            p.Found = r.ReadBool();
            // Set before the early return, so a not-found result also carries an empty, non-null
            // hole array.
            p.Holes = new sbyte[0];
            if (!p.Found) return p;

            p.Kind = (ItemKind)r.ReadByte();
            p.ItemId = r.ReadUShort();
            p.Durability = r.ReadUShort();
            p.MaxDurability = r.ReadUShort();
            p.Flags = (ItemDetailFlags)r.ReadByte();

            int n = r.ReadByte();
            // Clamped so the hole array never exceeds MaxHoles, whatever the count byte says.
            if (n > MaxHoles) n = MaxHoles;
            var holes = new sbyte[n];
            for (int i = 0; i < n; i++) holes[i] = r.ReadSByte();
            p.Holes = holes;

            p.BloodyPveKills = r.ReadInt();
            p.BloodyPvpKills = r.ReadInt();
            p.EnhancePermille = r.ReadUShort();
            p.ChippedPermille = r.ReadUShort();
            p.SuccessPermille = r.ReadUShort();
            p.BloodyPveLevel = r.ReadByte();
            p.BloodyPvpLevel = r.ReadByte();
            p.BloodyMaxLevel = r.ReadByte();
            p.CombatPower = r.ReadInt();
            return p;
        }
    }
}
