/*
 * Checks that WeaponCatalog.Parse reads weapon JSON against an IdCatalog built from inline JSON,
 * resolving each weapon's type and quality. It also checks that parsing throws ConfigException
 * when a weapon names a type the IdCatalog lacks. Each test parses the shared Weapons text afresh.
 */
using Melbedor.Shared.Combat;
using Melbedor.Shared.Config;
using Melbedor.Shared.Ids;

namespace Melbedor.Tests;

public class WeaponCatalogTests
{
    static readonly IdCatalog Ids = IdCatalog.Build("""
    {
      "factions": [ { "key": "Tien", "id": 1, "name": "Tiên" } ],
      "baseClasses": [ { "key": "Warrior", "id": 1, "name": "Chiến" } ],
      "weapons": [ { "key": "Kiem", "id": 1, "name": "Kiếm" }, { "key": "Cung", "id": 2, "name": "Cung" } ],
      "roles": [ { "key": "KiemKhach", "id": 1, "name": "Kiếm khách", "faction": "Tien", "baseClass": "Warrior", "weapons": [ "Kiem" ] } ],
      "classAdvanceLevel": 40
    }
    """);

    const string Weapons = """
    {
      "qualities": [ { "key": "PhoThong", "name": "Phổ Thông", "color": "#808080" },
                     { "key": "TruyenThuyet", "name": "Truyền Thuyết", "color": "#D30E17" } ],
      "weapons": [
        { "key": "KiemGo", "id": 1, "name": "Kiếm gỗ", "type": "Kiem", "quality": "PhoThong", "needLevel": 1,
          "minAttack": 5, "maxAttack": 9, "attackRange": 1.5, "immobilityTime": 1.2, "durability": 50, "price": 10, "exchangeable": true },
        { "key": "KiemThan", "id": 7, "name": "Thần kiếm", "type": "Kiem", "quality": "TruyenThuyet", "needLevel": 80,
          "minAttack": 500, "maxAttack": 700, "attackRange": 1.5, "immobilityTime": 1.0, "durability": 300, "price": 90000,
          "exchangeable": false, "bind": "OnPickup", "strength": 12, "lucky": 3, "spriteId": 21, "lightId": 4 }
      ]
    }
    """;

    [Fact]
    public void WeaponsResolveTheirTypeAndQualityAndAreFoundById()
    {
        WeaponCatalog catalog = WeaponCatalog.Parse(Weapons, Ids);

        Assert.True(catalog.TryGetById(7, out WeaponDefinition legend));
        Assert.Equal("KiemThan", legend.Key);
        Assert.Equal(Ids.Weapons.ByKey("Kiem"), legend.Type.Type);
        Assert.Equal("TruyenThuyet", legend.Quality.Key);
        // TruyenThuyet is second in the qualities list, so its expected index is 1.
        Assert.Equal(1, legend.Quality.Index);
        Assert.Equal(BindType.OnPickup, legend.Bind);
        // Strength 12 and lucky 3 fill the first and sixth slots, and the keys the JSON omits stay
        // 0.
        Assert.Equal(new Attributes(12, 0, 0, 0, 0, 3), legend.Bonus);
        // The JSON gives no magicMaxDamage, so 0 is expected.
        Assert.Equal((21, 4, 0), (legend.SpriteId, legend.LightId, legend.MagicMaxDamage));

        Assert.True(catalog.TryGet("KiemGo", out WeaponDefinition wooden));
        // Both swords are of type Kiem and are expected to share one type instance.
        Assert.Same(wooden.Type, legend.Type);
        Assert.Equal(BindType.None, wooden.Bind);
        // Id 2 belongs to the Cung weapon type in the IdCatalog, not to any weapon here, so the
        // lookup fails.
        Assert.False(catalog.TryGetById(2, out _));
    }

    [Fact]
    public void AWeaponOfATypeTheIdCatalogLacksIsRefused()
    {
        // Only the wooden sword pairs Kiem with PhoThong, so only its type becomes Riu.
        var e = Assert.Throws<ConfigException>(() => WeaponCatalog.Parse(Weapons.Replace("\"type\": \"Kiem\", \"quality\": \"PhoThong\"", "\"type\": \"Riu\", \"quality\": \"PhoThong\""), Ids));
        Assert.Contains("Riu", e.Message);
    }
}
