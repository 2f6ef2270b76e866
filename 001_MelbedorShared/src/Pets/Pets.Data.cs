using System;
using System.Collections.Generic;

namespace Melbedor.Shared.Pets;

/// <summary>
/// What a pet's attack does.
/// </summary>
public sealed class PetSkillDefinition
{
    public ushort Id { get; internal set; }
    public byte Species { get; internal set; }
    public string Name { get; internal set; } = "";
    public int Level { get; internal set; }
    public int NeedLevel { get; internal set; }
    public bool Book { get; internal set; }
    public string Element { get; internal set; } = "";
    /// <summary>
    /// Active and Damages are derived from this. A new kind counts as active but deals no damage
    /// until Damages names it.
    /// </summary>
    public PetSkillKind Kind { get; internal set; }
    public double CooldownSeconds { get; internal set; }
    /// <summary>Amount for a heal or a percentage, depending on the kind - one column.</summary>
    public int Value { get; internal set; }
    public double Multiply { get; internal set; }
    /// <summary>Range beyond the pet, for area attacks.</summary>
    public double Distance { get; internal set; }
    /// <summary>Radius around the target, for area attacks.</summary>
    public double Radius { get; internal set; }
    /// <summary>Whether it is used at all - every Kind but Passive.</summary>
    public bool Active => Kind != PetSkillKind.Passive;
    /// <summary>Whether it damages a target.</summary>
    public bool Damages => Kind == PetSkillKind.Physical || Kind == PetSkillKind.Magic || Kind == PetSkillKind.MagicArea;
    /// <summary>Per base class, which master stat the skill reads.</summary>
    public IReadOnlyDictionary<string, string> ClassStats { get; internal set; } = NoClassStats;
    /// <summary>
    /// A skill with no per-class column shares this empty map and falls through StatFor to Stat.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> NoClassStats = new Dictionary<string, string>();

    /// <summary>
    /// Which master stat this skill reads for a base class - the skill's own column where the catalogue
    /// has one, the default where it does not.
    /// </summary>
    public string StatFor(string? baseClassKey)
        => baseClassKey != null && ClassStats.TryGetValue(baseClassKey, out string? stat) ? stat : Stat;

    /// <summary>
    /// This is the stat StatFor returns when the base class key is null or has no entry in
    /// ClassStats.
    /// </summary>
    public string Stat { get; internal set; } = "";
}
