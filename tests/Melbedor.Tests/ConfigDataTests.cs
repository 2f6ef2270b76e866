/*
 * Checks the shipped config files against each other. ConfigDirectory finds the config folder
 * beside Melbedor.sln, Text reads a file from it, and LoadAll parses each file into a Tables
 * field. The order is fixed because later catalogs take earlier ones as arguments. The first test
 * calls LoadAll itself; the others share one result through the Lazy Loaded and check that keys
 * and ids named in one file resolve in another file's catalog.
 */
using System.Runtime.CompilerServices;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Data;
using Melbedor.Shared.Dungeons;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Pets;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Quests;
using Melbedor.Shared.Skills;
using Melbedor.Shared.Social;

namespace Melbedor.Tests;

/// <summary>The real config/ files, each read by its own catalog in the order the client loads them.</summary>
public class ConfigDataTests
{
    /// <summary>
    /// Plain holder with one field per catalog; LoadAll assigns every one.
    /// </summary>
    sealed class Tables
    {
        public IdCatalog Ids; public ItemCatalog Items; public SetCatalog Sets; public WeaponCatalog Weapons;
        public GoodsCatalog Goods; public PetCatalog Pets; public SkillCatalog Skills; public EffectCatalog Effects;
        public ScriptureCatalog Scripture; public MapCatalog Maps; public NpcCatalog Npcs; public QuestCatalog Quests;
        public QuestExperienceTable QuestRewards; public GlowCatalog Glow; public WorldMapCatalog WorldMap;
        public DungeonCatalog Dungeons; public ServerCatalog Servers; public MonsterCatalog Monsters;
        public ShopCatalog Shops; public EnhanceCatalog Enhance; public ChatFilter ChatFilter;
    }

    // Walks up to the folder holding Melbedor.sln, from the test's base directory and, for a build
    // whose output lies outside the tree (-p:BaseOutputPath=/tmp/...), from this source file's folder.
    static string ConfigDirectory([CallerFilePath] string sourceFile = "")
    {
        // The base directory is tried first. From each start the walk climbs parent by parent, and
        // the first folder holding Melbedor.sln wins, so a nearer solution file shadows a farther
        // one.
        foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(sourceFile) })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Melbedor.sln"))) return Path.Combine(dir.FullName, "config");
        throw new DirectoryNotFoundException("Melbedor.sln not found above " + AppContext.BaseDirectory + " or " + sourceFile);
    }

    /// <summary>
    /// Each call repeats the directory walk and reads the whole file.
    /// </summary>
    static string Text(string name) => File.ReadAllText(Path.Combine(ConfigDirectory(), name));

    // Parse, not Load: the catalogs' Current stays untouched for the other tests.
    static Tables LoadAll()
    {
        var t = new Tables();
        // Ids comes first because Weapons and Skills are parsed against it.
        t.Ids = IdCatalog.Build(Text("roles.json"));
        t.Items = ItemCatalog.Parse(Text("items.json"), "items.json");
        t.Sets = SetCatalog.Parse(Text("sets.json"), t.Items, "sets.json");
        t.Weapons = WeaponCatalog.Parse(Text("weapons.json"), t.Ids);
        t.Goods = GoodsCatalog.Parse(Text("goods.json"));
        t.Pets = PetCatalog.Parse(Text("pets.json"));
        t.Skills = SkillCatalog.Parse(Text("skills.json"), t.Ids, Text("monster-skills.json"), Text("scripture-skills.json"));
        t.Effects = EffectCatalog.Parse(Text("effects.json"), Text("scripture-effects.json"));
        t.Scripture = ScriptureCatalog.Parse(Text("scripture.json"));
        t.Maps = MapCatalog.Parse(Text("maps.json"), "maps.json");
        // Npcs needs Maps, and Quests below needs both Npcs and Monsters, which fixes their
        // relative order.
        t.Npcs = NpcCatalog.Parse(Text("npcs.json"), t.Maps, "npcs.json");
        t.Monsters = MonsterCatalog.Parse(Text("monsters.json"));
        t.Quests = QuestCatalog.Parse(Text("quests.json"), t.Npcs, t.Monsters, "quests.json");
        t.QuestRewards = QuestExperienceTable.Parse(Text("questrewards.json"));
        t.Glow = GlowCatalog.Parse(Text("glow.json"), "glow.json");
        t.WorldMap = WorldMapCatalog.Parse(Text("worldmap.json"), t.Maps, "worldmap.json");
        t.Dungeons = DungeonCatalog.Parse(Text("dungeons.json"), t.Maps, t.Npcs, "dungeons.json");
        t.Servers = ServerCatalog.Parse(Text("servers.json"));
        // Shops resolves against Npcs, Weapons, Items and Goods, so all four must be parsed before
        // it.
        t.Shops = ShopCatalog.Parse(Text("shops.json"), t.Npcs, t.Weapons, t.Items, t.Goods);
        t.Enhance = EnhanceCatalog.Parse(Text("enhance.json"));
        t.ChatFilter = ChatFilter.Parse(Text("chat_filter.json"));
        return t;
    }

    /// <summary>
    /// Lazy runs LoadAll at most once for the tests that read Value; with this constructor an
    /// exception from LoadAll is cached and rethrown to each later reader.
    /// </summary>
    static readonly Lazy<Tables> Loaded = new(LoadAll);

    [Fact]
    public void EveryFileLoadsThroughItsCatalogInClientOrder()
    {
        // Calls LoadAll directly instead of going through Loaded, so this test reparses every file
        // and reports any parse failure itself.
        Tables t = LoadAll();

        // Pins exactly two factions, one phrase the filter must catch and at least one server
        // starting Online.
        Assert.Equal(2, t.Ids.Factions.Count);
        Assert.True(t.ChatFilter.IsDirty("đồ ngu"));
        Assert.Contains(t.Servers.All(), s => s.InitialStatus == ServerStatus.Online);
    }

    [Fact]
    public void EachFactionHasATownWhereEveryNpcFunctionIsOfferedAndEveryShopResolves()
    {
        Tables t = Loaded.Value;
        // For each faction, its home map must pass TownFinder, have a gate to a non-instanced map
        // and host a healer shop.
        foreach (IdEntry<FactionId> faction in t.Ids.Factions.All())
        {
            MapDefinition home = t.Maps.HomeFor(faction.Key);
            Assert.True(TownFinder.IsTown(home, t.Npcs, faction.Key), faction.Key);
            Assert.Contains(home.Gates(), g => g.ToMap != null && !g.ToMap.Instanced);
            // The client sends players to Thần Y for potions and mount cards, and trades as him on the go.
            NpcDefinition healer = t.Npcs.OnMap(home.Key).Find(n => n.DisplayName == "Thần Y" && n.Offers(NpcFunction.Shop));
            Assert.True(t.Shops.TryGet(healer?.Key ?? "", out ShopDefinition healerShop), faction.Key);
            // Each key must appear as a Goods entry whose ItemId equals the id the goods catalog
            // gives that key.
            foreach (string key in new[] { "BinhHPBe", "BinhMPBe", "TheToaKyNgua7" })
                Assert.Contains(healerShop.Entries(), e => e.Kind == ItemKind.Goods && t.Goods.TryGet(key, out GoodsDefinition g) && e.ItemId == g.Id);
        }
        // The home town of faction Long must offer all six functions plus storage and exchange;
        // Enum.Parse throws if a name is not an NpcFunction member.
        List<NpcDefinition> town = t.Npcs.OnMap(t.Maps.HomeFor("Long").Key);
        foreach (string name in new[] { "Shop", "Blacksmith", "Quest", "Dungeon", "Quiz", "ClassAdvance" })
            Assert.Contains(town, n => n.Offers(Enum.Parse<NpcFunction>(name)));
        Assert.Contains(town, n => n.Storage);
        Assert.Contains(town, n => n.Exchange);

        // Every NPC with the Shop function needs a shop. Each entry's id is looked up in the
        // catalog its kind selects: Weapon in weapons, Armor in items, any other kind in goods.
        foreach (NpcDefinition npc in t.Npcs.All())
        {
            if (!npc.Offers(NpcFunction.Shop)) continue;
            Assert.True(t.Shops.TryGet(npc.Key, out ShopDefinition shop), npc.Key);
            foreach (ShopEntry entry in shop.Entries())
                Assert.True(entry.Kind == ItemKind.Weapon ? t.Weapons.TryGetById(entry.ItemId, out _)
                    : entry.Kind == ItemKind.Armor ? t.Items.TryGetById(entry.ItemId, out _)
                    : t.Goods.TryGetById(entry.ItemId, out _), npc.Key + " " + entry.Kind + " " + entry.ItemId);
        }
        // Both Find calls rely on the Dungeon and Quest offers asserted above.
        Assert.NotEmpty(t.Dungeons.AtNpc(town.Find(n => n.Offers(NpcFunction.Dungeon)).Key));
        Assert.NotEmpty(t.Quests.AtNpc(town.Find(n => n.Offers(NpcFunction.Quest)).Key));
    }

    [Fact]
    public void MainQuestsAreForTheFactionOfTheTownGivingThemAndPotionCooldownsUseTheClientsGroups()
    {
        Tables t = Loaded.Value;
        foreach (QuestDefinition quest in t.Quests.All())
        {
            // The giver must exist and stand on a known map; only Main quests on a map with a
            // non-empty faction must share that faction.
            Assert.True(t.Npcs.TryGet(quest.GiverKey, out NpcDefinition giver), quest.Key);
            Assert.True(t.Maps.TryGet(giver.MapKey, out MapDefinition map), quest.Key);
            if (quest.Category == QuestCategory.Main && map.Faction.Length > 0) Assert.Equal(map.Faction, quest.Faction);
        }
        // The HUD and auto-fight read the potion timers under "hp" and "mp".
        foreach (GoodsDefinition goods in t.Goods.All())
            if (goods.Use != null && goods.Use.CooldownGroup.Length > 0) Assert.Contains(goods.Use.CooldownGroup, new[] { "hp", "mp" });
    }

    [Fact]
    public void CrossReferencesBetweenFilesResolve()
    {
        Tables t = Loaded.Value;
        // Validate and ValidateMaps do their own checks; an exception from either fails the test.
        t.Quests.Validate(t.Goods, t.Weapons, t.Items);
        t.Quests.ValidateMaps(t.Maps);
        Assert.Null(GoodsChoiceCheck.Problem(t.Goods, t.Weapons, t.Items));
        Assert.True(t.Goods.TryGet(t.WorldMap.TicketKey, out _));

        foreach (MonsterDefinition monster in t.Monsters.All())
        {
            // Each monster's skill must exist and be a monster skill. Each drop key may name
            // goods, an item or a weapon, tried in that order.
            Assert.True(t.Skills.TryGet(monster.SkillId, out SkillDefinition skill) && skill.IsMonsterSkill, monster.Key);
            foreach (MonsterDrop drop in monster.DropTable)
                Assert.True(t.Goods.TryGet(drop.ItemKey, out _) || t.Items.TryGet(drop.ItemKey, out _) || t.Weapons.TryGet(drop.ItemKey, out _), drop.ItemKey);
        }
        // Every effect a skill level names must exist; a passive id of 0 is allowed and skips the
        // lookup.
        foreach (SkillDefinition skill in t.Skills.All())
            foreach (SkillLevel level in skill.Levels)
            {
                foreach (SkillEffectRef effect in level.Effects)
                    Assert.True(t.Effects.TryGet(effect.EffectId, out _), skill.Key + " " + effect.EffectId);
                Assert.True(level.PassiveEffectId == 0 || t.Effects.TryGet(level.PassiveEffectId, out _), skill.Key);
            }

        // Scripture's core goods, every book's goods and every Enhance stone must exist as goods,
        // and every meridian skill must be a scripture skill.
        Assert.True(t.Goods.TryGet(t.Scripture.CoreGoods, out _));
        Assert.All(t.Scripture.AllBookGoods(), key => Assert.True(t.Goods.TryGet(key, out _), key));
        foreach (MeridianDefinition meridian in t.Scripture.Meridians)
            Assert.All(meridian.Skills, id => Assert.True(t.Skills.TryGet(id, out SkillDefinition s) && s.IsScripture, meridian.Key + " " + id));
        Assert.All(t.Enhance.Stones, stone => Assert.True(t.Goods.TryGet(stone.Key, out _), stone.Key));

        // Each base class needs a known starter weapon, a showcase armor type, at least one skill
        // under RoleId.None and at least two roles in every faction.
        foreach (IdEntry<BaseClassId> baseClass in t.Ids.BaseClasses.All())
        {
            Assert.True(t.Ids.Weapons.TryByKey(baseClass.StarterWeapon, out _), baseClass.Key);
            Assert.Contains(t.Items.Types(), type => type.Key == baseClass.ShowcaseArmor);
            Assert.NotEmpty(t.Skills.For(RoleId.None, baseClass.Id));
            foreach (IdEntry<FactionId> faction in t.Ids.Factions.All())
                Assert.True(t.Ids.RolesOf(faction.Id, baseClass.Id).Count >= 2, faction.Key + " " + baseClass.Key);
        }
    }
}
