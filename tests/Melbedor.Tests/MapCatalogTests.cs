/*
 * Parses a two-map catalog from inline JSON. It checks that gates resolve to the very map objects
 * they name and that per-map fields read back. It also checks that a gate naming a missing map
 * makes Parse throw a ConfigException carrying that name and its JSON line.
 */
using Melbedor.Shared.Config;
using Melbedor.Shared.Maps;

namespace Melbedor.Tests;

public class MapCatalogTests
{
    /// <summary>
    /// Town's gate has an arrival point and needs level 5, while Field's gate back omits toX and
    /// toY.
    /// </summary>
    const string Maps = """
    {
      "maps": [
        { "key": "Town", "name": "Thành", "pkRule": "Peace", "zoneCapacity": 100, "zoneCapacityHard": 120,
          "entryX": 10, "entryY": 12, "faction": "Tien", "home": true,
          "gates": [ { "key": "ToField", "name": "Ra đồng", "x": 30, "y": 5, "radius": 2, "toMap": "Field", "needLevel": 5, "toX": 3, "toY": 4 } ] },
        { "key": "Field", "name": "Đồng", "pkRule": "Open", "zoneCapacity": 80, "zoneCapacityHard": 100,
          "entryX": 3, "entryY": 4, "monsterMinLevel": 5, "monsterMaxLevel": 10,
          "gates": [ { "key": "ToTown", "name": "Về thành", "x": 1, "y": 1, "radius": 2, "toMap": "Town", "needLevel": 0 } ] }
      ]
    }
    """;

    [Fact]
    public void GatesResolveToTheirMapsAndEachFactionFindsItsHome()
    {
        MapCatalog catalog = MapCatalog.Parse(Maps);

        Assert.True(catalog.TryGet("Town", out MapDefinition town));
        Assert.True(catalog.TryGet("Field", out MapDefinition field));
        // The point (30.5, 5.5) is about 0.71 from the gate at (30, 5), inside its radius of 2.
        MapGate toField = town.GateAt(30.5, 5.5);
        Assert.Same(field, toField.ToMap);
        Assert.Equal(5, toField.NeedLevel);
        Assert.True(toField.HasArrival);
        Assert.Equal((3.0, 4.0), (toField.ToX, toField.ToY));
        Assert.Same(town, field.Gates()[0].ToMap);
        Assert.False(field.Gates()[0].HasArrival);
        Assert.Equal(PkRule.Open, field.PkRule);
        Assert.Equal(10, field.MonsterMaxLevel);

        Assert.Same(town, catalog.HomeFor("Tien"));
        Assert.Null(catalog.HomeFor("Ma"));
    }

    [Fact]
    public void AGateToAnUnknownMapIsRefused()
    {
        // Only Field's gate has toMap Town, so only that gate is renamed.
        var e = Assert.Throws<ConfigException>(() => MapCatalog.Parse(Maps.Replace("\"toMap\": \"Town\"", "\"toMap\": \"Nowhere\"")));
        Assert.Contains("Nowhere", e.Message);
        // The raw literal's first line is the opening brace, so Field's gates line is the eighth.
        Assert.Equal(8, e.Line);
    }
}
