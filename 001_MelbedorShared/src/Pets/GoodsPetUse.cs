/*
 * Turns the "pet" object of a goods entry into a record whose Kind names the one use it carries,
 * filling only the fields that use needs. Read checks the egg, food, fragment, revive, book, reset
 * and equip keys in that order and fills the matching fields. It counts how many of them are
 * present and rejects the node unless the count is exactly one. OfExp builds the Exp kind
 * directly, without any JSON. Every rejection is a ConfigException carrying the file name, the
 * goods key and a JSON line.
 */
using Melbedor.Shared.Combat;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Pets;

/// <summary>Tác dụng pet của một món hàng (mục <c>pet</c>). Khi đọc phải có đúng một trong bảy tác dụng.</summary>
public sealed class GoodsPetUse
{
    /// <summary>
    /// Each branch that counts also overwrites Kind, so the Kind left over is the one branch that
    /// ran once the count check passes.
    /// </summary>
    public PetGoodsKind Kind { get; private set; }
    /// <summary>
    /// Stays 0 when the egg has no "species" key; a read value is 1–255.
    /// </summary>
    public byte EggSpecies { get; private set; }
    public string EggQuality { get; private set; } = "";
    public PetFood Food { get; private set; }
    public PetEquipSlot Slot { get; private set; }
    /// <summary>
    /// Filled only for fragments, from the "fragment" value itself.
    /// </summary>
    public byte FragmentSpecies { get; private set; }
    public int Level { get; private set; }
    public double ClawPercent { get; private set; }
    /// <summary>
    /// Filled only for equip goods, and only when an "attributes" object is given; otherwise left
    /// at its default.
    /// </summary>
    public Attributes Attributes { get; private set; }
    /// <summary>
    /// Set only through OfExp; Read never fills it.
    /// </summary>
    public int ExpMinutes { get; private set; }
    /// <summary>Vẻ ngoài của đồ pet; chỉ nhận <c>PetGoodsLook.Gold.Key</c>.</summary>
    public string Look { get; private set; } = "";

    /// <summary>
    /// Skips the one-use count that Read enforces.
    /// </summary>
    internal static GoodsPetUse OfExp(int minutes) => new() { Kind = PetGoodsKind.Exp, ExpMinutes = minutes };

    internal static GoodsPetUse Read(string fileName, JsonValue node, string key)
    {
        if (node.Kind != JsonKind.Object) throw new ConfigException(fileName, $"\"pet\" của \"{key}\" phải là một object", node.Line);
        var pet = new GoodsPetUse();
        var count = 0;
        var egg = node.Member("egg");
        if (egg is not null)
        {
            count++;
            pet.Kind = PetGoodsKind.Egg;
            pet.EggQuality = egg.AsString()!;
            if (pet.EggQuality.Length == 0) throw new ConfigException(fileName, $"trứng \"{key}\" thiếu phẩm", egg.Line);
            // The species is read from the pet node itself, beside "egg", not from inside it.
            if (node.Member("species") is not null)
                pet.EggSpecies = (byte)ConfigReader.ReadInt(fileName, node, "species", "goods", key, 1, 255);
        }
        var food = node.Member("food");
        if (food is not null)
        {
            count++;
            pet.Kind = PetGoodsKind.Food;
            // Names must match exactly; any other value, including a non-string, hits the throwing
            // arm.
            pet.Food = food.AsString() switch
            {
                "Normal" => PetFood.Normal,
                "Growth" => PetFood.Growth,
                "Essence" => PetFood.Essence,
                _ => throw new ConfigException(fileName, $"thức ăn \"{key}\" phải là Normal / Growth / Essence", food.Line),
            };
        }
        if (node.Member("fragment") is not null)
        {
            count++;
            pet.Kind = PetGoodsKind.Fragment;
            pet.FragmentSpecies = (byte)ConfigReader.ReadInt(fileName, node, "fragment", "goods", key, 1, 255);
        }
        // Mỗi tác dụng còn lại là một cờ.
        if (Flag(node, "revive")) { count++; pet.Kind = PetGoodsKind.Revive; }
        if (Flag(node, "book")) { count++; pet.Kind = PetGoodsKind.Book; }
        if (Flag(node, "reset")) { count++; pet.Kind = PetGoodsKind.Reset; }
        var equip = node.Member("equip");
        if (equip is not null)
        {
            count++;
            pet.Kind = PetGoodsKind.Equip;
            pet.Slot = equip.AsString() switch
            {
                "Head" => PetEquipSlot.Head,
                "Body" => PetEquipSlot.Body,
                "Claw" => PetEquipSlot.Claw,
                "Tail" => PetEquipSlot.Tail,
                _ => throw new ConfigException(fileName, $"đồ pet \"{key}\" phải là Head / Body / Claw / Tail", equip.Line),
            };
            // Equip goods must give a level from 1 to 200; clawPercent and attributes are
            // optional.
            pet.Level = (int)ConfigReader.ReadInt(fileName, node, "level", "goods", key, 1, 200);
            if (node.Member("clawPercent") is not null)
                pet.ClawPercent = ConfigReader.ReadNumber(fileName, node, "clawPercent", "goods", key, 0, 1000);
            if (node.Member("attributes") is { } attributes)
            {
                // Đọc từng thuộc tính theo tên.
                int str = 0, agi = 0, stm = 0, intelligence = 0, spirit = 0, luck = 0;
                foreach (var member in attributes.Members())
                {
                    // Any name outside the six known attributes throws. A name that is not given
                    // stays 0.
                    var value = (int)member.Value.AsInteger();
                    switch (member.Key)
                    {
                        case "Strength": str = value; break;
                        case "Agility": agi = value; break;
                        case "Stamina": stm = value; break;
                        case "Intelligence": intelligence = value; break;
                        case "Spirit": spirit = value; break;
                        case "Luck": luck = value; break;
                        default: throw new ConfigException(fileName, $"đồ pet \"{key}\" có thuộc tính lạ \"{member.Key}\"", member.Value.Line);
                    }
                }
                pet.Attributes = new Attributes(str, agi, stm, intelligence, spirit, luck);
            }
            // Equip goods must add something: a Claw with no clawPercent and no attributes fails
            // here.
            if (pet.ClawPercent == 0 && pet.Attributes.Equals(Attributes.Zero))
                throw new ConfigException(fileName, $"đồ pet \"{key}\" không cộng gì", node.Line);
            if (node.Member("look") is { } look)
            {
                // When given, look must equal the Gold key; when absent, Look stays "".
                pet.Look = look.AsString() ?? "";
                if (pet.Look != PetGoodsLook.Gold.Key)
                    throw new ConfigException(fileName, $"\"look\" của đồ pet \"{key}\" chỉ nhận {PetGoodsLook.Gold.Key}", look.Line);
            }
        }
        // For example, egg plus reset gives a count of 2 and none gives 0; both throw.
        if (count != 1) throw new ConfigException(fileName, $"\"pet\" của \"{key}\" phải có đúng một trong egg / fragment / food / revive / book / reset / equip", node.Line);
        return pet;
    }

    /// <summary>
    /// A missing key counts as false.
    /// </summary>
    private static bool Flag(JsonValue node, string name) => node.Member(name) is { } value && value.AsBool();
}
