using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Shared.Pets;

/// <summary>
/// The numbers everybody is meant to see the same way - how fast each rarity climbs, and which abilities
/// it contributes. Kept apart from the species, which are drawing and where they live.
/// </summary>
public sealed class PetQualityRule
{
    public string Quality { get; internal set; } = "";
    /// <summary>
    /// Multiplier on experience from fighting.
    /// </summary>
    public double LevelSpeed { get; internal set; } = 1.0;
    /// <summary>Each ability, as a percentage of the player's level at level 1.</summary>
    public double PercentAtFirst { get; internal set; }
    /// <summary>...and at the ability's cap.</summary>
    public double PercentAtCap { get; internal set; }
    /// <summary>Flat bonus for each ability point.</summary>
    public int AttributeBonus { get; internal set; }
}

/// <summary>One way of deciding what a pet can do.</summary>
public sealed class PetRules
{
    /// <summary>How many pets the player keeps at most.</summary>
    public int RosterSize { get; internal set; } = 10;
    /// <summary>How many of them follow at once.</summary>
    public int CarrySlots { get; internal set; } = 2;
    public int HatchMinutes { get; internal set; } = 60;
    /// <summary>How full a pet can be made at most.</summary>
    public int FeedMax { get; internal set; } = 300;
    public int FeedDecayPerMinute { get; internal set; } = 2;
    public int HatchFeeding { get; internal set; } = 250;
    public int ReviveFeeding { get; internal set; } = 250;
    public int EvolveFeeding { get; internal set; } = 300;
    /// <summary>Growth points needed to evolve.</summary>
    public int GrowthPointsToEvolve { get; internal set; } = 3;
    public int FightPointsPerEvolvePoint { get; internal set; } = 15;
    /// <summary>...and how many it can earn at most.</summary>
    public int MaxEvolvePoints { get; internal set; } = 15;
    public int HealthyAbove { get; internal set; } = 200;
    public int HealthyMinutesPerFightPoint { get; internal set; } = 60;
    public int AbilityMax { get; internal set; } = 10;
    /// <summary>Percentages of the player's level at level 1, per ability.</summary>
    public double RagePercent { get; internal set; } = 10;
    public double WitPercent { get; internal set; } = 5;
    public double AgilePercent { get; internal set; } = 3;
    public double AttackSeconds { get; internal set; } = 2.0;
    public double ReachBonus { get; internal set; } = 2.0;
    public double HealHpBelow { get; internal set; } = 0.70;
    public double HealMpBelow { get; internal set; } = 0.50;
    public int AreaMaxTargets { get; internal set; } = 8;
    public double HealHpDivisor { get; internal set; } = 20;
    public double HealMpDivisor { get; internal set; } = 40;
    /// <summary>Hunger below each threshold subtracts its rate from fight progress.</summary>
    public IReadOnlyList<KeyValuePair<int, double>> Hunger { get; internal set; } = Array.Empty<KeyValuePair<int, double>>();
    public IReadOnlyList<PetQualityRule> Qualities { get; internal set; } = Array.Empty<PetQualityRule>();
}

public sealed class PetSpecies
{
    public byte Id { get; internal set; }
    public string Name { get; internal set; } = "";
    /// <summary>Whether a pet of this species may come from a random egg.</summary>
    public bool RandomEgg { get; internal set; } = true;

    public ushort ChildSprite { get; internal set; }
    public ushort AdultSprite { get; internal set; }
    /// <summary>The species whose skills this one draws on. Zero for none.</summary>
    public byte SkillsFrom { get; internal set; }

    public int Portrait { get; internal set; }
    /// <summary>
    /// The factor its sprites are drawn at.
    /// </summary>
    public double Scale { get; internal set; } = 1.0;
    /// <summary>Which rarity tier the species is hatched into - its power is then set by the rarity.</summary>
    public string Quality { get; internal set; } = "";
}

/// <summary>
/// One pet a player owns: what it is, how far its growth has gone, and what it is doing.
/// </summary>
public sealed class PetRecord
{
    /// <summary>
    /// This fixes both the size of the equipment array and how many slots Format writes and
    /// ParsePet reads.
    /// </summary>
    public const int EquipSlots = 4;

    public uint Id;
    public string Name = "";
    public byte Species;
    public byte Quality;
    public PetStage Stage;
    public bool Carried;
    public int Level;
    public int LevelMinutes;
    public int Feeding;
    public int HatchMinutes;
    /// <summary>Growth toward evolution.</summary>
    public int GrowthPoints;
    public int FightPoints;
    /// <summary>Minutes spent healthy since the last point was added.</summary>
    public int HealthyMinutes;
    /// <summary>
    /// What experience has produced, per ability.
    /// </summary>
    public int Rage;
    public int Wit;
    public int Agile;

    /// <summary>What one ability is worth right now.</summary>
    public int Ability(PetAbility ability) => ability switch
    {
        PetAbility.Rage => Rage,
        PetAbility.Wit => Wit,
        _ => Agile,
    };

    /// <summary>
    /// Anything that is not Rage or Wit lands in Agile, which matches how Ability reads it back.
    /// </summary>
    public void SetAbility(PetAbility ability, int value)
    {
        switch (ability)
        {
            case PetAbility.Rage: Rage = value; break;
            case PetAbility.Wit: Wit = value; break;
            default: Agile = value; break;
        }
    }

    /// <summary>
    /// The sum of the three abilities.
    /// </summary>
    public int AbilityTotal => Rage + Wit + Agile;
    /// <summary>
    /// Order is kept through Format and Parse.
    /// </summary>
    public readonly List<ushort> Skills = new List<ushort>();
    /// <summary>Up to four equipment items.</summary>
    public readonly ushort[] Equip = new ushort[EquipSlots];

    /// <summary>Whether the pet has not hatched yet.</summary>
    public bool IsEgg => Stage == PetStage.Egg;

    /// <summary>A hatched pet with no feeding left.</summary>
    public bool Fainted => Stage != PetStage.Egg && Feeding <= 0;

    /// <summary>True when it carries any item.</summary>
    public bool HasEquipment
    {
        get
        {
            // A slot holding 0 counts as empty.
            for (int i = 0; i < EquipSlots; i++)
                if (Equip[i] != 0) return true;
            return false;
        }
    }
}

/// <summary>
/// A player's pets and the species fragments they hold, with the text form they are stored in.
/// </summary>
public sealed class PetBook
{
    /// <summary>
    /// Parse returns an empty book for any other prefix, so changing this discards every stored
    /// book unless Parse also accepts the old one.
    /// </summary>
    private const string Version = "p1";

    /// <summary>
    /// This starts at 1 because ParsePet rejects id 0. Remove never lowers it, so the ids of
    /// removed pets are not handed out again.
    /// </summary>
    public uint NextId { get; private set; } = 1;
    private readonly List<PetRecord> _pets = new List<PetRecord>();

    /// <summary>
    /// Species fragments the player holds, keyed by species.
    /// </summary>
    private readonly SortedDictionary<byte, int> _fragments = new SortedDictionary<byte, int>();

    /// <summary>How many fragments of one species the player holds - 0 for a species never seen.</summary>
    public int FragmentsOf(byte species) =>
        _fragments.TryGetValue(species, out int n) ? n : 0;

    /// <summary>
    /// Gives fragments of a species, capped at <see cref="int.MaxValue"/>.
    /// </summary>
    public void AddFragments(byte species, int count)
    {
        if (count <= 0) return;
        // The sum is taken in long so a large holding clamps instead of wrapping: int.MaxValue - 1
        // plus 5 stores int.MaxValue.
        _fragments[species] = (int)Math.Min((long)int.MaxValue, FragmentsOf(species) + (long)count);
    }

    /// <summary>
    /// Takes a species' fragments. False and nothing taken when there are not enough.
    /// </summary>
    public bool TakeFragments(byte species, int count)
    {
        int held = FragmentsOf(species);
        if (count <= 0 || held < count) return false;
        // An exhausted species is removed rather than kept at 0, so HasFragments and Format never
        // see an empty holding.
        if (held == count) _fragments.Remove(species);
        else _fragments[species] = held - count;
        return true;
    }

    /// <summary>Every species' holding.</summary>
    public IReadOnlyDictionary<byte, int> Fragments => _fragments;

    /// <summary>True when any fragments are held.</summary>
    public bool HasFragments => _fragments.Count > 0;

    public int Count => _pets.Count;
    public IReadOnlyList<PetRecord> All => _pets;

    public PetRecord? Get(uint id)
    {
        for (int i = 0; i < _pets.Count; i++)
            if (_pets[i].Id == id) return _pets[i];
        return null;
    }

    /// <summary>The pet at the player's side, if any.</summary>
    public PetRecord? Follower
    {
        get
        {
            // The first carried, hatched pet in list order wins. Carried eggs are skipped here but
            // still count in CarriedCount.
            for (int i = 0; i < _pets.Count; i++)
                if (_pets[i].Carried && !_pets[i].IsEgg) return _pets[i];
            return null;
        }
    }

    public uint Add(PetRecord pet)
    {
        // Any id already on the record is overwritten.
        pet.Id = NextId++;
        _pets.Add(pet);
        return pet.Id;
    }

    public bool Remove(uint id)
    {
        for (int i = 0; i < _pets.Count; i++)
        {
            if (_pets[i].Id != id) continue;
            _pets.RemoveAt(i);
            return true;
        }
        return false;
    }

    public int CarriedCount
    {
        get
        {
            int count = 0;
            for (int i = 0; i < _pets.Count; i++)
                if (_pets[i].Carried) count++;
            return count;
        }
    }
    /// <summary>
    /// The pet that fights with its master: the follower, if it is an adult that has not fainted.
    /// </summary>
    public PetRecord? Fighter
    {
        get
        {
            PetRecord? pet = Follower;
            // Only an adult that has not fainted fights; a child follower gives null.
            return pet != null && pet.Stage == PetStage.Adult && !pet.Fainted ? pet : null;
        }
    }

    /// <summary>
    /// The stored form: version and next id, then one comma-separated record per pet, then the fragment
    /// holdings as species.count pairs after an "m".
    /// </summary>
    public string Format()
    {
        var sb = new StringBuilder();
        sb.Append(Version).Append(';').Append(NextId.ToString(CultureInfo.InvariantCulture));
        foreach (PetRecord pet in _pets)
        {
            sb.Append(';');
            // This order fixes the indices ParsePet reads: 0 to 14 here, 15 for skills, 16 for
            // equipment and 17 for the name, 18 fields in all.
            sb.Append(pet.Id).Append(',')
              .Append(pet.Species).Append(',')
              .Append(pet.Quality).Append(',')
              .Append((byte)pet.Stage).Append(',')
              .Append(pet.Carried ? '1' : '0').Append(',')
              .Append(pet.Level).Append(',')
              .Append(pet.LevelMinutes).Append(',')
              .Append(pet.Feeding).Append(',')
              .Append(pet.HatchMinutes).Append(',')
              .Append(pet.GrowthPoints).Append(',')
              .Append(pet.FightPoints).Append(',')
              .Append(pet.HealthyMinutes).Append(',')
              .Append(pet.Rage).Append(',')
              .Append(pet.Wit).Append(',')
              .Append(pet.Agile).Append(',');
            // An empty skill list leaves an empty field, which ParsePet checks for before
            // splitting.
            for (int i = 0; i < pet.Skills.Count; i++)
            {
                if (i > 0) sb.Append('.');
                sb.Append(pet.Skills[i]);
            }
            sb.Append(',');
            // All four slots are written, zeros included, so every stored record carries four
            // equipment values.
            for (int i = 0; i < PetRecord.EquipSlots; i++)
            {
                if (i > 0) sb.Append('.');
                sb.Append(pet.Equip[i]);
            }
            // The name is escaped so commas and semicolons in it cannot split fields. It goes
            // last, where an unescaped dot does no harm.
            sb.Append(',').Append(Uri.EscapeDataString(pet.Name ?? ""));
        }
        if (_fragments.Count > 0)
        {
            // Pet records start with the digits of their id, so the "m" prefix alone marks this
            // section.
            sb.Append(";m");
            bool first = true;
            foreach (KeyValuePair<byte, int> entry in _fragments)
            {
                if (!first) sb.Append('.');
                first = false;
                sb.Append(entry.Key.ToString(CultureInfo.InvariantCulture))
                  .Append('.')
                  .Append(entry.Value.ToString(CultureInfo.InvariantCulture));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads what <see cref="Format"/> wrote. Unknown versions give an empty book; a malformed or duplicate
    /// pet record is skipped.
    /// </summary>
    public static PetBook Parse(string? text)
    {
        var book = new PetBook();
        if (string.IsNullOrEmpty(text)) return book;
        string[] parts = text.Split(';');
        if (parts.Length < 2 || parts[0] != Version) return book;
        // An unreadable next id leaves the default of 1, and the loaded ids raise it below.
        if (uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint nextId))
            book.NextId = nextId;
        for (int i = 2; i < parts.Length; i++)
        {
            if (parts[i].StartsWith("m", StringComparison.Ordinal))
            {
                ParseFragments(book, parts[i].Substring(1));
                continue;
            }
            PetRecord? pet = ParsePet(parts[i]);
            // A repeated id keeps the first record and drops the later ones.
            if (pet == null || book.Get(pet.Id) != null) continue;
            book._pets.Add(pet);
            // This keeps NextId above every loaded id: a stored next id of 3 with a pet numbered 9
            // gives 10.
            if (pet.Id >= book.NextId) book.NextId = pet.Id + 1;
        }
        return book;
    }

    private static void ParseFragments(PetBook book, string text)
    {
        string[] parts = text.Split('.');
        // Values are read in pairs, and a trailing odd value is ignored. NumberStyles.None admits
        // no sign or spaces, so negative counts never parse. Repeats of a species add up.
        for (int i = 0; i + 1 < parts.Length; i += 2)
        {
            if (byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out byte species)
                && int.TryParse(parts[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out int count))
                book.AddFragments(species, count);
        }
    }

    private static PetRecord? ParsePet(string text)
    {
        string[] fields = text.Split(',');
        // Shorter records are dropped; extra fields are ignored.
        if (fields.Length < 18) return null;
        try
        {
            var pet = new PetRecord
            {
                Id = uint.Parse(fields[0], CultureInfo.InvariantCulture),
                Species = byte.Parse(fields[1], CultureInfo.InvariantCulture),
                Quality = byte.Parse(fields[2], CultureInfo.InvariantCulture),
                Stage = (PetStage)byte.Parse(fields[3], CultureInfo.InvariantCulture),
                Carried = fields[4] == "1",
                Level = int.Parse(fields[5], CultureInfo.InvariantCulture),
                LevelMinutes = int.Parse(fields[6], CultureInfo.InvariantCulture),
                Feeding = int.Parse(fields[7], CultureInfo.InvariantCulture),
                HatchMinutes = int.Parse(fields[8], CultureInfo.InvariantCulture),
                GrowthPoints = int.Parse(fields[9], CultureInfo.InvariantCulture),
                FightPoints = int.Parse(fields[10], CultureInfo.InvariantCulture),
                HealthyMinutes = int.Parse(fields[11], CultureInfo.InvariantCulture),
                Rage = int.Parse(fields[12], CultureInfo.InvariantCulture),
                Wit = int.Parse(fields[13], CultureInfo.InvariantCulture),
                Agile = int.Parse(fields[14], CultureInfo.InvariantCulture),
                Name = Uri.UnescapeDataString(fields[17]),
            };
            // Id 0 and stages above 2 are rejected even though their fields parsed.
            if (pet.Id == 0 || (byte)pet.Stage > 2) return null;
            if (fields[15].Length > 0)
            {
                foreach (string skill in fields[15].Split('.'))
                    pet.Skills.Add(ushort.Parse(skill, CultureInfo.InvariantCulture));
            }
            // Fewer than four values leave the rest at 0. An empty field throws and drops the
            // record.
            string[] equip = fields[16].Split('.');
            for (int i = 0; i < PetRecord.EquipSlots && i < equip.Length; i++)
                pet.Equip[i] = ushort.Parse(equip[i], CultureInfo.InvariantCulture);
            return pet;
        }
        catch (FormatException)
        {
            // Only the bad record is lost; the rest of the book still loads.
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }
}
