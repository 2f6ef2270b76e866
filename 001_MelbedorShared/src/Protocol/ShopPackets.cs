using System;
using System.Collections.Generic;
using Melbedor.Shared.Combat;

namespace Melbedor.Shared.Protocol
{
    /// <summary>
    /// The shop arithmetic, in one place the server (which enforces it) and the client (which
    /// shows it) both read — so the price on the label and the price charged cannot disagree.
    /// Pure functions of catalogue data; no I/O, nothing clock-dependent.
    /// </summary>
    public static class ShopRules
    {
        /// <summary>
        /// A piece of equipment sells back for only a fraction of its buy price, scaled down
        /// further by how worn it is.
        /// </summary>
        public const double SellDivisor = 17.5;

        public const int MaxQuantity = 999;

        /// <summary>The two free daily experience draughts.</summary>
        public const int ExpPillsPerDay = 2;

        /// <summary>Entries per page. A page is a single byte-counted list on the wire.</summary>
        public const int MaxEntries = 90;

        /// <summary>Pages per NPC shop, i.e. the most entries one shop can show.</summary>
        public const int MaxPages = 4;

        /// <summary>The most entries one shop can carry across all its pages.</summary>
        public const int MaxShopEntries = MaxEntries * MaxPages;

        /// <summary>
        /// Weapon/armour resale. A worn-out item sells for next to nothing.
        /// </summary>
        public static long SellPrice(int price, int durability, int maxDurability)
        {
            // Clamp first. A non-positive max becomes 1 so the division cannot be by zero, and
            // durability is held to 0..max so the wear ratio stays within 0–1.
            if (maxDurability <= 0) maxDurability = 1;
            if (durability < 0) durability = 0;
            if (durability > maxDurability) durability = maxDurability;
            // The division is in double, and adding 0.5 before truncating rounds half up. Example:
            // price 3500 at 50/100 durability gives 3500 / 17.5 = 200, × 50 / 100 = 100.
            long value = (long)(price / SellDivisor * durability / maxDurability + 0.5);
            // Never below 1, even at zero durability.
            return value < 1 ? 1 : value;
        }

        /// <summary>Ungraded goods — catalogue price × quantity.</summary>
        public static long GoodsPrice(int price, int quantity) => (long)price * quantity;

        /// <summary>
        /// Health/mana potion resale. Not graded by durability — a bottle is a single-level item.
        /// </summary>
        public static long ConsumableSellPrice(int price, int quantity)
        {
            // Each unit resells for a third of its price, rounded half away from zero, floored at
            // 1 per unit before multiplying by quantity. Example: price 100 gives 33 each, price 5
            // gives 1.67 → 2, and price 1 gives 1.
            long each = (long)Math.Round(price / 3.0, MidpointRounding.AwayFromZero);
            return (each < 1 ? 1 : each) * quantity;
        }

        public static long GoodsSellValue(GoodsDefinition goods, int quantity)
        {
            // Null goods or a non-positive quantity is worth 0. The 1-gold floor does not apply
            // here.
            if (goods == null || quantity <= 0) return 0;
            // Goods with a Use are priced as consumables (a third each); everything else goes at
            // the full catalogue price × quantity.
            if (goods.Use != null) return ConsumableSellPrice(goods.Price, quantity);
            return GoodsPrice(goods.Price, quantity);
        }
    }

    /// <summary>
    /// The quartermaster's swap desk: spend a stack of a forging material,
    /// get back one item of a fixed quality in exchange.
    /// </summary>
    public static class MaterialExchangeRules
    {
        public struct Offer
        {
            /// <summary>Target quality catalogue key.</summary>
            public string QualityKey;
            /// <summary>The material the player hands over.</summary>
            public string MaterialKey;
            public int Count;

            /// <summary>
            /// False: <see cref="Count"/> is the whole, flat cost. True: the cost is whatever the
            /// player's level prices the quality at (<see cref="LegendaryCostByLevel"/>).
            /// </summary>
            public bool RandomTier;
            /// <summary>The handover's own level gate.</summary>
            public int MinLevel;
            /// <summary>
            /// The flat cost when this offer's target is a weapon; 0 falls back to
            /// <see cref="Count"/>.
            /// </summary>
            public int WeaponCount;
        }

        public const int MaxTierLockLevel = 75;

        /// <summary>
        /// The cost for a non-weapon target at <paramref name="needLevel"/>.
        /// </summary>
        public static int CostFor(Offer offer, int needLevel) => CostFor(offer, needLevel, false);

        /// <summary>
        /// The cost, using <see cref="Offer.WeaponCount"/> instead of <see cref="Offer.Count"/>
        /// when <paramref name="weapon"/> is true and it is set. Random-tier costs come from
        /// <see cref="LegendaryCostByLevel"/>.
        /// </summary>
        public static int CostFor(Offer offer, int needLevel, bool weapon)
        {
            // A flat offer ignores needLevel. A weapon uses WeaponCount only when it is positive;
            // otherwise it falls back to Count.
            if (!offer.RandomTier)
            {
                if (!weapon || offer.WeaponCount <= 0) return offer.Count;
                return offer.WeaponCount;
            }

            // A random-tier offer never reads Count or WeaponCount. Starting from the first row
            // means a level below every threshold still pays that row's cost.
            int price = LegendaryCostByLevel[0][1];
            // Every row is scanned and the last threshold reached wins, so rows must stay in
            // ascending order. Example: level 39 → 50, level 55 → 300, level 90 → 600.
            for (int i = 0; i < LegendaryCostByLevel.Length; i++)
                if (needLevel >= LegendaryCostByLevel[i][0]) price = LegendaryCostByLevel[i][1];
            return price;
        }

        /// <summary>
        /// False when <paramref name="materialKey"/> isn't a handover this catalogue offers.
        /// </summary>
        public static bool TryOffer(string materialKey, out Offer offer)
        {
            for (int i = 0; i < Offers.Length; i++)
            {
                // First match wins, by ordinal string equality.
                if (Offers[i].MaterialKey != materialKey) continue;
                offer = Offers[i];
                return true;
            }
            // On a miss, offer is left at its default.
            offer = default;
            return false;
        }

        /// <summary>
        /// The tier draw's relative weights for a pool of <paramref name="tiers"/> groups.
        /// </summary>
        public static int[] TierWeights(int tiers) => DefaultTierWeights(tiers);

        /// <summary>
        /// <see cref="TierWeights"/> for a locked <see cref="Offer.RandomTier"/> row.
        /// </summary>
        public static int[] LockedTierWeights(int tiers) => tiers switch
        {
            2 => new[] { 75, 25 },
            3 => new[] { 50, 35, 15 },
            _ => DefaultTierWeights(tiers),
        };

        /// <summary>
        /// Each fixed row sums to 100. Pools of five or more groups are built by DefaultTiers.
        /// </summary>
        private static int[] DefaultTierWeights(int tiers) => tiers switch
        {
            0 => Array.Empty<int>(),
            1 => new[] { 100 },
            2 => new[] { MaxTierLockLevel, 25 },
            3 => new[] { 40, 50, 10 },
            4 => new[] { 30, 40, 25, 5 },
            _ => DefaultTiers(tiers),
        };

        /// <summary>Half to the first group, the other half shared out over the rest.</summary>
        private static int[] DefaultTiers(int tiers)
        {
            // Example: 5 tiers gives 50 first, then 50 / 4 = 12 for groups 1–3, and the last takes
            // the remaining 14: 50, 12, 12, 12, 14. The last group absorbs the integer-division
            // remainder, so the total stays 100.
            var weights = new int[tiers];
            weights[0] = 50;
            int left = 50;
            for (int i = 1; i < tiers; i++)
            {
                weights[i] = i == tiers - 1 ? left : 50 / (tiers - 1);
                left -= weights[i];
            }
            return weights;
        }

        /// <summary>
        /// The catalogue.
        /// </summary>
        public static readonly Offer[] Offers =
        {
            new Offer { QualityKey = "SuThi", MaterialKey = "LoiDaiDia", Count = 99, RandomTier = false },
            new Offer { QualityKey = "TruyenThuyet", MaterialKey = "ManhVoDiaCau", Count = 300, RandomTier = true },
        };

        /// <summary>Every material that can be handed over — what the bag scanner looks for.</summary>
        public static readonly string[] MaterialKeys =
        {
            "LoiDaiDia", "ManhVoDiaCau",
        };

        /// <summary>
        /// The legendary-tier cost by player level — ascending thresholds, the last
        /// one reached wins.
        /// </summary>
        public static readonly int[][] LegendaryCostByLevel =
        {
            new[] { 1, 50 },
            new[] { 40, 150 },
            new[] { 50, 300 },
            new[] { 60, 450 },
            new[] { 70, 600 },
        };
    }

    /// <summary>
    /// Client → server. One shop action and what it applies to.
    /// </summary>
    public struct ShopIntentPacket
    {
        public ShopAction Action;
        public ItemKind Kind;
        public ushort ItemId;
        public byte BagSlot;
        public ushort Quantity;
        public ShopCurrency PayWith;
        /// <summary>Which NPC's shop this is about.</summary>
        public string NpcKey;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ClientOpcode.ShopIntent);
            w.WriteByte((byte)Action);
            w.WriteByte((byte)Kind);
            w.WriteUShort(ItemId);
            w.WriteByte(BagSlot);
            w.WriteUShort(Quantity);
            w.WriteByte((byte)PayWith);
            // A null key is sent as empty.
            w.WriteString(NpcKey ?? "");
        }

        public static ShopIntentPacket Read(ref PacketReader r) => new()
        {
            Action = (ShopAction)r.ReadByte(),
            Kind = (ItemKind)r.ReadByte(),
            ItemId = r.ReadUShort(),
            BagSlot = r.ReadByte(),
            Quantity = r.ReadUShort(),
            PayWith = (ShopCurrency)r.ReadByte(),
            NpcKey = r.ReadString(),
        };
    }

    /// <summary>
    /// Server → client. One page of one shop's stock.
    /// <para>
    /// A whole catalogue is more than one page's worth, so the server sends it as several
    /// frames and the client folds them back together in order (see <see cref="ShopContentsAssembler"/>).
    /// </para>
    /// </summary>
    public struct ShopContentsPacket
    {
        public string NpcKey;

        /// <summary>Which 90 entries this is.</summary>
        public byte Page;

        /// <summary>How many pages the whole shop takes (≤ <see cref="ShopRules.MaxPages"/>).</summary>
        public byte PageCount;

        public List<ShopEntry> Entries;

        /// <summary>Split a whole catalogue into the frames that carry it.</summary>
        public static List<ShopContentsPacket> Pages(string npcKey, IReadOnlyList<ShopEntry> entries)
        {
            // Entries past MaxShopEntries (90 × 4 = 360) are dropped.
            int total = entries == null ? 0 : Math.Min(entries.Count, ShopRules.MaxShopEntries);
            // This is ceiling division, with at least one page even for an empty shop, so the
            // client still gets a complete (empty) catalogue. Example: 200 entries → 3 pages of
            // 90, 90 and 20.
            int pageCount = Math.Max(1, (total + ShopRules.MaxEntries - 1) / ShopRules.MaxEntries);
            var pages = new List<ShopContentsPacket>(pageCount);

            for (int page = 0; page < pageCount; page++)
            {
                int from = page * ShopRules.MaxEntries;
                int count = Math.Min(ShopRules.MaxEntries, total - from);
                var slice = new List<ShopEntry>(Math.Max(0, count));
                for (int i = 0; i < count; i++) slice.Add(entries[from + i]);
                // Page and PageCount fit a byte because pageCount never exceeds MaxPages.
                pages.Add(new ShopContentsPacket
                {
                    NpcKey = npcKey,
                    Page = (byte)page,
                    PageCount = (byte)pageCount,
                    Entries = slice,
                });
            }

            return pages;
        }

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.ShopContents);
            w.WriteString(NpcKey ?? "");
            w.WriteByte(Page);
            w.WriteByte(PageCount);
            // The count is one byte, and entries past 90 are silently not written, so a whole
            // catalogue must be split through Pages.
            int count = Entries == null ? 0 : Math.Min(Entries.Count, ShopRules.MaxEntries);
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                // Each entry is 12 bytes: kind, id, currency, price, gold price. Read must take
                // them in this order.
                var e = Entries[i];
                w.WriteByte((byte)e.Kind);
                w.WriteUShort(e.ItemId);
                w.WriteByte((byte)e.Currency);
                w.WriteInt(e.Price);
                w.WriteInt(e.GoldPrice);
            }
        }

        public static ShopContentsPacket Read(ref PacketReader r)
        {
            var packet = new ShopContentsPacket
            {
                NpcKey = r.ReadString(),
                Page = r.ReadByte(),
                PageCount = r.ReadByte(),
            };
            int count = r.ReadByte();
            packet.Entries = new List<ShopEntry>(count);
            for (int i = 0; i < count; i++)
            {
                packet.Entries.Add(new ShopEntry
                {
                    Kind = (ItemKind)r.ReadByte(),
                    ItemId = r.ReadUShort(),
                    Currency = (ShopCurrency)r.ReadByte(),
                    Price = r.ReadInt(),
                    GoldPrice = r.ReadInt(),
                });
            }
            return packet;
        }
    }

    /// <summary>Folds pages back into one shop, in order, tolerating a restart mid-stream.</summary>
    public sealed class ShopContentsAssembler
    {
        private readonly List<ShopEntry> _entries = new();
        private string _npcKey;
        private int _next = -1;

        /// <summary>True with the fully assembled shop once the last page has arrived.</summary>
        public bool Add(ShopContentsPacket page, out ShopContentsPacket whole)
        {
            whole = default;

            // Page 0 always starts over and discards any partial shop. This is how a restarted
            // stream recovers.
            if (page.Page == 0)
            {
                _entries.Clear();
                _npcKey = page.NpcKey;
                _next = 0;
            }

            // Out of step (a page lost or reordered) → give up rather than show
            // half a shop and believe it is whole.
            if (page.Page != _next || page.NpcKey != _npcKey)
            {
                // After a mismatch, _next stays -1, so every later page is refused until a fresh
                // page 0 arrives. This includes a page that belongs to a different NPC's shop.
                _entries.Clear();
                _next = -1;
                return false;
            }

            if (page.Entries != null) _entries.AddRange(page.Entries);
            _next++;

            // Completion is judged against the latest page's PageCount, and a count of 0 is
            // treated as 1.
            if (_next < Math.Max(1, (int)page.PageCount)) return false;

            // The assembled shop is reported as a single page 0 of 1.
            whole = new ShopContentsPacket
            {
                NpcKey = _npcKey,
                Page = 0,
                PageCount = 1,
                Entries = new List<ShopEntry>(_entries),
            };
            // Resetting here means a stray page after completion cannot extend a finished shop.
            _entries.Clear();
            _next = -1;
            return true;
        }
    }

    /// <summary>Server → client: what this account/character can currently buy back.</summary>
    public struct BuybackListPacket
    {
        public List<BuybackEntry> Entries;

        /// <summary>At most 20 entries, under the usual byte-count guard.</summary>
        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.BuybackList);
            // At most 20 entries, since the count is one byte.
            int count = Entries == null ? 0 : Math.Min(Entries.Count, 20);
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                var e = Entries[i];
                w.WriteUShort(e.Id);
                w.WriteByte((byte)e.Kind);
                w.WriteUShort(e.ItemId);
                w.WriteUShort(e.Quantity);
                w.WriteUShort(e.Durability);
                w.WriteUShort(e.Gems);
                // Price is a long here, unlike the int prices in ShopContentsPacket.
                w.WriteLong(e.Price);
                w.WriteInt(e.SecondsLeft);
            }
        }

        public static BuybackListPacket Read(ref PacketReader r)
        {
            var packet = new BuybackListPacket();
            int count = r.ReadByte();
            packet.Entries = new List<BuybackEntry>(count);
            for (int i = 0; i < count; i++)
            {
                packet.Entries.Add(new BuybackEntry
                {
                    Id = r.ReadUShort(),
                    Kind = (ItemKind)r.ReadByte(),
                    ItemId = r.ReadUShort(),
                    Quantity = r.ReadUShort(),
                    Durability = r.ReadUShort(),
                    Gems = r.ReadUShort(),
                    Price = r.ReadLong(),
                    SecondsLeft = r.ReadInt(),
                });
            }
            return packet;
        }
    }

    /// <summary>Server → client. An intent refused, and why — the client tells the player instead of dropping it.</summary>
    public struct ShopRejectedPacket
    {
        public ShopAction Action;
        public ShopRejection Reason;

        public void Write(ref PacketWriter w)
        {
            w.WriteByte((byte)ServerOpcode.ShopRejected);
            w.WriteByte((byte)Action);
            w.WriteByte((byte)Reason);
        }

        public static ShopRejectedPacket Read(ref PacketReader r) => new()
        {
            Action = (ShopAction)r.ReadByte(),
            Reason = (ShopRejection)r.ReadByte(),
        };
    }
}
