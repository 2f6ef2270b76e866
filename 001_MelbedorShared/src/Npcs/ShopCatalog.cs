using System;
using System.Collections.Generic;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;
using Melbedor.Shared.Protocol;

namespace Melbedor.Shared.Npcs
{
    /// <summary>
    /// Bảng cửa hàng — mỗi NPC buôn bán bán những gì, với giá nào (<c>shops.json</c>).
    ///
    /// Chủ cửa hàng nào cũng là một NPC có trong bảng NPC, và NPC đó phải khai
    /// chức năng Shop; mỗi NPC chỉ có một cửa hàng.
    /// </summary>
    public sealed class ShopCatalog
    {
        /// <summary>
        /// The file name used in error messages when Parse is given no origin.
        /// </summary>
        public const string FileName = "config/shops.json";

        /// <summary>
        /// Keyed by NPC key with ordinal comparison. Parse rejects a second shop for the same NPC,
        /// so each key holds exactly one shop.
        /// </summary>
        private readonly Dictionary<string, ShopDefinition> _byNpc;

        private ShopCatalog(Dictionary<string, ShopDefinition> byNpc)
        {
            _byNpc = byNpc;
        }

        /// <summary>Món chỉ mua được bằng ngọc — không cần khai giá vàng.</summary>
        public static readonly string[] GemOnlyKeys =
        {
            "LoaNho", "DaDichChuyen", "TheThanhLapBang", "SachVoVong", "SachThienSu",
            "BinhKinhNghiemX2_1h", "BinhKinhNghiemX2_2h", "BinhKinhNghiemX2_4h",
            "BinhSucManhX2_1h", "BinhSucManhX2_2h", "BinhSucManhX2_4h",
            "TayTuyDan", "TheDoiTen", "LinhDanDiThuSo", "LinhDanDiThuTrung", "LinhDanDiThuCao",
        };

        /// <summary>Số cửa hàng đang mở.</summary>
        public int Count { get { return _byNpc.Count; } }

        /// <summary>
        /// A null key returns false here instead of reaching the dictionary, which would throw on a
        /// null key.
        /// </summary>
        public bool TryGet(string npcKey, out ShopDefinition shop)
        {
            if (npcKey == null)
            {
                shop = null;
                return false;
            }
            return _byNpc.TryGetValue(npcKey, out shop);
        }

        /// <param name="npcs">Bảng NPC — chủ của mỗi cửa hàng phải có ở đây.</param>
        /// <param name="weapons">Bảng vũ khí — vũ khí bán ở cửa hàng phải có ở đây.</param>
        /// <param name="items">Bảng trang bị — trang bị bán ở cửa hàng phải có ở đây.</param>
        public static ShopCatalog LoadFromFile(string path, NpcCatalog npcs, WeaponCatalog weapons, ItemCatalog items, GoodsCatalog goods)
        {
            if (!System.IO.File.Exists(path))
            {
                throw new ConfigException(FileName, "không tìm thấy file: " + path);
            }
            return Parse(System.IO.File.ReadAllText(path), npcs, weapons, items, goods);
        }

        /// <summary>
        /// All four catalogs are required because every sold key is resolved against one of them.
        /// The first bad entry throws ConfigException, so no partly loaded catalog is ever
        /// returned. origin only changes the file name shown in errors.
        /// </summary>
        public static ShopCatalog Parse(string json, NpcCatalog npcs, WeaponCatalog weapons, ItemCatalog items, GoodsCatalog goods, string origin = null)
        {
            if (npcs == null) throw new ArgumentNullException("npcs");
            if (weapons == null) throw new ArgumentNullException("weapons");
            if (items == null) throw new ArgumentNullException("items");
            if (goods == null) throw new ArgumentNullException("goods");

            string file = origin ?? FileName;
            JsonValue root = ConfigReader.ParseObject(file, json);
            JsonValue array = ConfigReader.RequireArray(file, root, "shops");

            var byNpc = new Dictionary<string, ShopDefinition>(StringComparer.Ordinal);
            foreach (JsonValue element in array.Items())
            {
                ConfigReader.RequireObjectElement(file, element, "shops");
                string npcKey = ConfigReader.ReadString(file, element, "npc", "shops", "?");

                NpcDefinition npc;
                if (!npcs.TryGet(npcKey, out npc))
                {
                    throw new ConfigException(file, "cửa hàng trỏ tới NPC \"" + npcKey + "\" không có trong bảng NPC", ConfigReader.LineOf(element, "npc"));
                }
                if (!npc.Offers(NpcFunction.Shop))
                {
                    throw new ConfigException(file, "NPC \"" + npcKey + "\" có cửa hàng nhưng không khai chức năng Shop trong bảng NPC", ConfigReader.LineOf(element, "npc"));
                }
                // This runs after the NPC checks, so an unknown NPC is reported as unknown even
                // when it appears twice.
                if (byNpc.ContainsKey(npcKey))
                {
                    throw new ConfigException(file, "NPC \"" + npcKey + "\" có hai cửa hàng", ConfigReader.LineOf(element, "npc"));
                }

                var entries = new List<ShopEntry>();

                foreach (var key in ReadKeys(file, element, "weapons", npcKey))
                {
                    WeaponDefinition weapon;
                    if (!weapons.TryGet(key.Name, out weapon))
                    {
                        throw new ConfigException(file, "cửa hàng \"" + npcKey + "\" bán vũ khí \"" + key.Name + "\" không có trong bảng vũ khí");
                    }
                    entries.Add(EquipmentEntry(file, npcKey, key.Name, ItemKind.Weapon, weapon.Id, weapon.Price, key.Gems, key.Gold));
                }

                foreach (var key in ReadKeys(file, element, "items", npcKey))
                {
                    ItemDefinition armor;
                    if (!items.TryGet(key.Name, out armor))
                    {
                        throw new ConfigException(file, "cửa hàng \"" + npcKey + "\" bán trang bị \"" + key.Name + "\" không có trong bảng trang bị");
                    }
                    entries.Add(EquipmentEntry(file, npcKey, key.Name, ItemKind.Armor, armor.Id, armor.Price, key.Gems, key.Gold));
                }

                foreach (var key in ReadKeys(file, element, "goods", npcKey))
                {
                    GoodsDefinition goodsDef;
                    if (!goods.TryGet(key.Name, out goodsDef))
                    {
                        throw new ConfigException(file, "cửa hàng \"" + npcKey + "\" bán vật phẩm \"" + key.Name + "\" không có trong bảng vật phẩm");
                    }
                    // Mounts may be sold for gems alone, like the keys in GemOnlyKeys.
                    bool mount = goodsDef.Use != null && goodsDef.Use.Kind == GoodsUseKind.Mount;
                    if (key.Gems > 0 && key.Gold <= 0 && !mount && Array.IndexOf(GemOnlyKeys, key.Name) < 0)
                    {
                        throw new ConfigException(file, "cửa hàng \"" + npcKey + "\": món bán bằng ngọc \"" + key.Name + "\" phải có giá vàng (\"gold\")");
                    }
                    // This is the gold price a player sees. A declared gold price wins. A gem-only
                    // entry shows 0. A plain entry shows the table price. For example, gold 0 and
                    // gems 5 gives 0; gold 0 and gems 0 gives goodsDef.Price.
                    long shownGold = key.Gold > 0 ? key.Gold : (key.Gems > 0 ? 0 : goodsDef.Price);
                    // This is the resale value of one unit. It is 0 when the goods cannot be sold.
                    // Goods with a Use go through the consumable rule.
                    long shownSell = !goodsDef.Sellable
                        ? 0
                        : goodsDef.Use != null
                            ? ShopRules.ConsumableSellPrice(goodsDef.Price, 1)
                            : ShopRules.GoodsPrice(goodsDef.Price, 1);
                    // Gem-only entries are skipped because their shown gold is 0. A gold price
                    // equal to the resale value passes this check.
                    if ((key.Gold > 0 || key.Gems <= 0) && shownGold < shownSell)
                    {
                        throw new ConfigException(file, "cửa hàng \"" + npcKey + "\": vật phẩm \"" + key.Name + "\" giá " + shownGold + " vàng thấp hơn giá bán lại " + shownSell + " — mua rồi bán lại thành lời");
                    }
                    // Món bán bằng ngọc mang giá vàng trong GoldPrice; món bán bằng vàng thì không.
                    entries.Add(key.Gems > 0
                        ? new ShopEntry { Kind = ItemKind.Goods, ItemId = goodsDef.Id, Currency = ShopCurrency.Gems, Price = key.Gems, GoldPrice = key.Gold }
                        : new ShopEntry { Kind = ItemKind.Goods, ItemId = goodsDef.Id, Currency = ShopCurrency.Gold, Price = key.Gold > 0 ? key.Gold : goodsDef.Price });
                }

                // A shop with no weapons, items or goods is a config error.
                if (entries.Count == 0)
                {
                    throw new ConfigException(file, "cửa hàng \"" + npcKey + "\" không bán gì cả", element.Line);
                }
                // Only sold entries count toward this limit. The exchange entries built below are
                // not counted.
                if (entries.Count > 360)
                {
                    throw new ConfigException(file, "cửa hàng \"" + npcKey + "\" có " + entries.Count + " mặt hàng, gói chỉ chở được " + 360, element.Line);
                }

                // The exchange list is derived from the final sold list, so it follows the same
                // order: weapons, then items, then goods.
                byNpc[npcKey] = new ShopDefinition(npcKey, entries, BuildExchange(entries, weapons, items, goods));
            }

            return new ShopCatalog(byNpc);
        }

        /// <summary>
        /// Bảng trao đổi của cửa hàng: với mỗi <see cref="MaterialExchangeRules.Offers"/> mà
        /// bảng vật phẩm có mảnh tương ứng, mỗi vũ khí/trang bị bán ở đây (cùng các nguồn của nó,
        /// xem <see cref="Sources"/>) cho ra một món cùng nhóm, đổi bằng mảnh thay cho vàng.
        /// Mỗi món đích chỉ bày một lần.
        /// </summary>
        private static List<ShopEntry> BuildExchange(List<ShopEntry> sold, WeaponCatalog weapons, ItemCatalog items, GoodsCatalog goods)
        {
            // The offered set is rebuilt for each offer, so one target can appear once per offer.
            var entries = new List<ShopEntry>();
            foreach (MaterialExchangeRules.Offer offer in MaterialExchangeRules.Offers)
            {
                GoodsDefinition drop;
                if (!goods.TryGet(offer.MaterialKey, out drop))
                {
                    continue; // bảng vật phẩm không khai món này — không bày
                }
                // Holds targets already seen for this offer, keyed by kind and id.
                var offered = new HashSet<int>();
                for (int i = 0; i < sold.Count; i++)
                {
                    // Goods entries never produce exchange entries.
                    if (sold[i].Kind != ItemKind.Weapon && sold[i].Kind != ItemKind.Armor)
                    {
                        continue; // chỉ vũ khí và trang bị mới đổi được
                    }
                    foreach (ushort sourceId in Sources(sold[i], offer.QualityKey, items))
                    {
                    List<ExchangeTier> tiers = MaterialExchange.TiersOf(sold[i].Kind, sourceId, offer.QualityKey, weapons, items);
                    if (tiers.Count == 0)
                    {
                        continue; // món không có bậc nào — không đổi từ nó
                    }
                    // A RandomTier offer shows the weakest tier, and the player's tier is picked
                    // later. Any other offer shows the strongest tier.
                    ushort target = offer.RandomTier ? tiers[0].ItemId : tiers[tiers.Count - 1].ItemId; // RandomTier: bậc thấp nhất, còn lại bậc cao nhất
                    // Kind goes in the bits above 16 and the ushort id in the low 16 bits, so a
                    // weapon and an armor with the same id stay separate. The target is marked
                    // before the level check, so a target rejected there is not tried again from
                    // another source.
                    if (offered.Add((byte)sold[i].Kind << 16 | target))
                    {
                        int targetLevel = 0;
                        WeaponDefinition targetWeapon;
                        if (sold[i].Kind == ItemKind.Weapon && weapons.TryGetById(target, out targetWeapon)) targetLevel = targetWeapon.NeedLevel;
                        else { ItemDefinition targetItem; if (sold[i].Kind == ItemKind.Armor && items.TryGetById(target, out targetItem)) targetLevel = targetItem.NeedLevel; }
                        // A target whose level cannot be found counts as level 0. Offers with a
                        // MinLevel also need a family of at least two tiers.
                        if (targetLevel < offer.MinLevel || (offer.MinLevel > 0 && tiers.Count < 2)) continue;
                        // For Material currency, GoldPrice carries the material's goods id, not an
                        // amount of gold.
                        entries.Add(new ShopEntry
                        {
                            Kind = sold[i].Kind,
                            ItemId = target,
                            Currency = ShopCurrency.Material,
                            Price = MaterialExchangeRules.CostFor(offer, targetLevel, sold[i].Kind == ItemKind.Weapon),
                            GoldPrice = drop.Id,
                        });
                    }
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Các món làm nguồn trao đổi cho một món bán ở cửa hàng: chính nó, cộng với mọi trang bị
        /// có dòng nghề, cùng nhóm phẩm chất, cùng cấp, cùng ô, cùng kiểu và có tên gốc trùng tên
        /// món bán (mỗi tên một lần).
        /// </summary>
        private static List<ushort> Sources(ShopEntry sold, string qualityKey, ItemCatalog items)
        {
            // Weapons, and armor missing from the catalog, have only this one source.
            var sources = new List<ushort> { sold.ItemId }; // món bán luôn đi đầu
            ItemDefinition def;
            if (sold.Kind != ItemKind.Armor || !items.TryGetById(sold.ItemId, out def))
            {
                return sources;
            }
            // Only the first item with each display name is added, in items.All() order.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (ItemDefinition family in items.All())
            {
                if (family.ClassLine != null && family.Quality.Key == qualityKey && family.NeedLevel == def.NeedLevel && family.Slot == def.Slot
                    && family.Type == def.Type && family.BaseName == def.DisplayName && names.Add(family.DisplayName))
                {
                    sources.Add(family.Id);
                }
            }
            return sources;
        }

        /// <summary>
        /// Equipment is sold for gold only. Gold 0 means the table price is used, and that price is
        /// not checked against resale.
        /// </summary>
        private static ShopEntry EquipmentEntry(string fileName, string npcKey, string key, ItemKind kind, ushort id, int tablePrice, int gems, int gold)
        {
            if (gems > 0)
            {
                throw new ConfigException(fileName, "cửa hàng \"" + npcKey + "\": trang bị \"" + key + "\" không bán bằng ngọc — ghi { key, gold }");
            }
            // Giá vàng khai riêng phải cao hơn giá bán lại, không thì mua rồi bán lại thành lời.
            if (gold > 0 && gold <= ShopRules.SellPrice(tablePrice, 1, 1))
            {
                throw new ConfigException(fileName, "cửa hàng \"" + npcKey + "\": trang bị \"" + key + "\" giá " + gold + " vàng không cao hơn giá bán lại " + ShopRules.SellPrice(tablePrice, 1, 1) + " — mua rồi bán lại thành lời");
            }
            return new ShopEntry { Kind = kind, ItemId = id, Currency = ShopCurrency.Gold, Price = gold > 0 ? gold : tablePrice };
        }

        /// <summary>
        /// Danh sách món bán của một cửa hàng. Thiếu khóa là hợp lệ (cửa hàng không
        /// bán loại đó); nhưng nếu khóa có mặt mà không phải mảng, hoặc một mục
        /// trong mảng mà không có tên — lỗi.
        /// </summary>
        private static List<(string Name, int Gems, int Gold)> ReadKeys(string fileName, JsonValue element, string field, string npcKey)
        {
            // A bare string entry becomes (name, 0, 0), which means it is sold for gold at its
            // table price.
            var result = new List<(string Name, int Gems, int Gold)>();
            JsonValue array = element.Member(field);
            if (array == null) return result;
            if (array.Kind != JsonKind.Array)
            {
                throw new ConfigException(fileName, "\"" + field + "\" của cửa hàng \"" + npcKey + "\" phải là mảng", array.Line);
            }
            foreach (JsonValue entry in array.Items())
            {
                if (entry.Kind == JsonKind.String) { result.Add((entry.AsString(), 0, 0)); continue; }
                if (entry.Kind != JsonKind.Object)
                {
                    throw new ConfigException(fileName, "mỗi mục trong \"" + field + "\" của cửa hàng \"" + npcKey + "\" phải là chuỗi key, { key, gems } hoặc { key, gold }", entry.Line);
                }
                string name = ConfigReader.ReadString(fileName, entry, "key", "shops", npcKey);
                bool hasGems = entry.Member("gems") != null, hasGold = entry.Member("gold") != null;
                if (!hasGems && !hasGold)
                {
                    throw new ConfigException(fileName, "mục \"" + name + "\" của cửa hàng \"" + npcKey + "\" phải có \"gems\" và/hoặc \"gold\"", entry.Line);
                }
                // Ranges are gems 1..1,000,000 and gold 1..1,000,000,000. A field that is present
                // cannot be 0, so a 0 in the tuple always means the field was absent.
                int gems = hasGems ? (int)ConfigReader.ReadInt(fileName, entry, "gems", "shops", name, 1, 1000000) : 0;
                int gold = hasGold ? (int)ConfigReader.ReadInt(fileName, entry, "gold", "shops", name, 1, 1000000000) : 0;
                result.Add((name, gems, gold));
            }
            return result;
        }
    }
}
