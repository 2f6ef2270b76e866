using System;
using System.Collections.Generic;
using System.Linq;
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Pets;

/// <summary>
/// The Chaos machine. Rates and ceilings are content - what a game of turning perfect into trash is meant
/// to feel like is a tuning decision, not something to hard-code.
/// </summary>
public sealed class ChaosRules
{
    /// <summary>
    /// How many turns one visit is worth.
    /// </summary>
    public int Turns { get; internal set; } = 5;

    /// <summary>
    /// The lowest player level that may use the machine.
    /// </summary>
    public int MinLevel { get; internal set; } = 1;

    /// <summary>
    /// VIP tiers as (level, turns): a higher tier raises the turn count rather than making turns free.
    /// </summary>
    public IReadOnlyList<KeyValuePair<int, int>> VipTurns { get; internal set; } = Array.Empty<KeyValuePair<int, int>>();

    /// <summary>How many turns one visit owes - the base, raised by the player's VIP level where a tier says so.</summary>
    public int TurnsFor(int vipLevel)
    {
        // Tiers need not be sorted. Every tier at or below the VIP level counts and the largest
        // wins, and the result never drops under the base. With base 5 and tiers (1,6) and (3,8),
        // VIP level 2 gets 6.
        int turns = Turns;
        foreach (var tier in VipTurns)
            if (vipLevel >= tier.Key) turns = Math.Max(turns, tier.Value);
        return turns;
    }

    /// <summary>
    /// What the next turn sells for, given how many the player has already bought: each costs more than
    /// the last, up to <see cref="MaxBought"/>. 0 when no more may be bought.
    /// </summary>
    public int BuyPrice(int bought) => bought < MaxBought ? BuyFirst + BuyStep * bought : 0;

    /// <summary>
    /// With the defaults, purchase 0 costs 40 and purchase 19 costs 40 + 20 × 19 = 420. From
    /// purchase 20 onward BuyPrice returns 0.
    /// </summary>
    public int MaxBought { get; internal set; } = 20;
    public int BuyFirst { get; internal set; } = 40;
    public int BuyStep { get; internal set; } = 20;

    public int GemCost { get; internal set; } = 20;
    public double GemGoldFactor { get; internal set; } = 3d;

    /// <summary>
    /// The most brokered asks a player may have outstanding at once.
    /// </summary>
    public int InviteMax { get; internal set; } = 3;

    /// <summary>
    /// The most a player accepts from different people.
    /// </summary>
    public int InviteReceiveMax { get; internal set; } = 5;

    /// <summary>Gold asked per play, by quality.</summary>
    public IReadOnlyDictionary<string, int> FusionCosts { get; internal set; } = new Dictionary<string, int>();
    /// <summary>
    /// A null quality, or one missing from FusionCosts, costs 0 rather than throwing.
    /// </summary>
    public int FusionCostFor(string quality) => quality != null && FusionCosts.TryGetValue(quality, out int cost) ? cost : 0;

    /// <summary>
    /// How a reward's kind is weighted: fragments, pets and equipment.
    /// </summary>
    public int FragmentWeight { get; internal set; } = 70;
    public int PetWeight { get; internal set; } = 8;
    public int EquipWeight { get; internal set; } = 22;

    /// <summary>Fragments in one roll on the fragment kind.</summary>
    public int FragmentMin { get; internal set; } = 1;
    public int FragmentMax { get; internal set; } = 3;

    /// <summary>Weight of each quality among the rewards.</summary>
    public IReadOnlyDictionary<string, int> QualityWeights { get; internal set; } = new Dictionary<string, int>();

    /// <summary>Weight of each quality among pet rewards.</summary>
    public IReadOnlyDictionary<string, int> PetQualityWeights { get; internal set; } = new Dictionary<string, int>();

    /// <summary>The levels equipment rewards come in.</summary>
    public IReadOnlyList<KeyValuePair<int, int>> EquipLevels { get; internal set; } = Array.Empty<KeyValuePair<int, int>>();
}
