// Stand-in for the game's servers: the config/ tables it reads through the shared catalogs.
using Melbedor.Shared.Combat;
using Melbedor.Shared.Data;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Skills;

namespace Melbedor.Stubs.GameServer
{
    public sealed class GameData
    {
        public ServerCatalog Servers { get; private set; }
        public IdCatalog Ids { get; private set; }
        public MapCatalog Maps { get; private set; }
        public MonsterCatalog Monsters { get; private set; }
        public ItemCatalog Items { get; private set; }
        public WeaponCatalog Weapons { get; private set; }
        public GoodsCatalog Goods { get; private set; }
        public SkillCatalog Skills { get; private set; }
        public ShopCatalog Shops { get; private set; }
        public EnhanceCatalog Enhance { get; private set; }

        /// <summary>Throws the catalogs' ConfigException when a table is missing or broken.</summary>
        public static GameData Load(string configDirectory)
        {
            string Read(string name) => File.ReadAllText(Path.Combine(configDirectory, name));
            var ids = IdCatalog.Load(Read("roles.json"));
            var data = new GameData
            {
                Servers = ServerCatalog.LoadFromDirectory(configDirectory),
                Ids = ids,
                Maps = MapCatalog.Load(Read("maps.json"), "maps.json"),
                Monsters = MonsterCatalog.Load(Read("monsters.json"), "monsters.json"),
                Items = ItemCatalog.Load(Read("items.json"), "items.json"),
                Weapons = WeaponCatalog.Load(Read("weapons.json"), ids, "weapons.json"),
                Goods = GoodsCatalog.Load(Read("goods.json")),
                Skills = SkillCatalog.Parse(Read("skills.json"), ids),
                Enhance = EnhanceCatalog.Parse(Read("enhance.json")),
            };
            var npcs = NpcCatalog.Parse(Read("npcs.json"), data.Maps, "npcs.json");
            data.Shops = ShopCatalog.Parse(Read("shops.json"), npcs, data.Weapons, data.Items, data.Goods, "shops.json");
            return data;
        }
    }
}
