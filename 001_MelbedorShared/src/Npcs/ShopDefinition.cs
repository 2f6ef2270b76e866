using System.Collections.Generic;
using Melbedor.Shared.Protocol;

namespace Melbedor.Shared.Npcs
{
    /// <summary>
    /// One shop's stock list, keyed by the NPC's key, with an optional
    /// exchange list. Read-only once loaded.
    /// </summary>
    public sealed class ShopDefinition
    {
        private readonly List<ShopEntry> _entries;
        private readonly List<ShopEntry> _exchange;

        /// <summary>The NPC key this list belongs to.</summary>
        public string NpcKey { get; private set; }

        internal ShopDefinition(string npcKey, List<ShopEntry> entries,
            List<ShopEntry> exchange = null)
        {
            this.NpcKey = npcKey;
            this._entries = entries;
            // A missing exchange list becomes an empty one, so Exchange() never returns null.
            this._exchange = exchange ?? new List<ShopEntry>();
        }

        /// <summary>
        /// The shop's exchange list. Empty for a shop that has none.
        /// </summary>
        public IReadOnlyList<ShopEntry> Exchange()
        {
            return this._exchange;
        }

        /// <summary>
        /// The exchange entry for an item, or false when the exchange
        /// list does not hold it.
        /// </summary>
        public bool TryFindExchange(ItemKind kind, ushort itemId,
            out ShopEntry entry)
        {
            // A linear scan where the first match wins. The exchange list is searched separately
            // from the stock list.
            for (int i = 0; i < this._exchange.Count; i++)
            {
                ShopEntry item = this._exchange[i];
                if (item.Kind != kind || item.ItemId != itemId)
                {
                    continue;
                }
                entry = item;
                return true;
            }
            // The default entry is only a placeholder and should be read only when the method
            // returns true.
            entry = default(ShopEntry);
            return false;
        }

        /// <summary>A shop with a list written and nothing in it.</summary>
        public static ShopDefinition Empty(string npcKey)
        {
            // An empty shop also has an empty exchange list.
            return new ShopDefinition(npcKey, new List<ShopEntry>());
        }

        /// <summary>The list, in the order it was loaded.</summary>
        public IReadOnlyList<ShopEntry> Entries()
        {
            return this._entries;
        }

        /// <summary>Whether a (kind, itemId) pair is on this shop's list.</summary>
        public bool Sells(ItemKind kind, ushort itemId)
        {
            ShopEntry entry;
            // Checks the stock list only. An item that appears only on the exchange list is not
            // sold.
            return this.TryFind(kind, itemId, out entry);
        }

        /// <summary>
        /// The first list entry for that (kind, itemId) pair, or false
        /// when the list does not stock it.
        /// </summary>
        public bool TryFind(ItemKind kind, ushort itemId, out ShopEntry entry)
        {
            // If a pair is listed twice, the earlier entry is the one returned.
            for (int i = 0; i < this._entries.Count; i++)
            {
                ShopEntry item = this._entries[i];
                if (item.Kind != kind || item.ItemId != itemId)
                {
                    continue;
                }
                entry = item;
                return true;
            }
            entry = default(ShopEntry);
            return false;
        }
    }
}
