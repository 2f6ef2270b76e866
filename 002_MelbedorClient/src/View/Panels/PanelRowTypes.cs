/*
 * Plain value types and enums for panel rows: NPC dialog options with enable state and reason,
 * quest marks and statuses, and shelf items with group, section, level need and price, with no
 * behaviour of their own.
 */
using Melbedor.Shared.Npcs;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// A default NpcDialogRow has a null Label and Reason, Enabled false, and zero QuestId and
    /// EventId.
    /// </summary>
    public struct NpcDialogRow
    {
        public NpcFunction Function;
        public string Label;
        public bool Enabled;
        public string Reason;
        public ushort QuestId;
        public bool Hard;
        public bool Repair;
        public bool Exchange;
        public bool Storage;
        public long EventId;
    }

    public enum NpcQuestMark
    {
        None,
        OfferLocked,
        InProgress,
        Offer,
        Ready,
    }

    public enum QuestStatus
    {
        Unavailable,
        Available,
        InProgress,
        Ready,
        Done,
        DoneToday,
        Closed,
        Outgrown,
    }

    /// <summary>
    /// Stored as a byte, and All is zero, so a default ShelfItem falls in the All group.
    /// </summary>
    public enum ShelfGroup : byte
    {
        All,
        Weapon,
        Armour,
        Jewelry,
        Goods,
    }

    public struct ShelfItem
    {
        public int Entry;
        public ShelfGroup Group;
        public int Section;
        public string SectionTitle;
        public int NeedLevel;
        public int QualityRank;
        public string QualityKey;
        public ushort Id;
        public int GoodsLine;
        public long Price;
        public bool Unfit;
    }
}
