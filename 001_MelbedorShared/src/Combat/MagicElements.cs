/*
 * Maps magic element values to and from the stat and damage-type names used by lookups and data,
 * and holds an entity's per-element magic resistances. FromHarmType reads a damage-type name.
 * TakenStat, DealtStat and ResistStat build the stat keys that a CombatStats.StatLookup answers
 * to. MagicResistances.Scaled(lookup) uses those keys to apply the shared "MagicResist" scale and
 * then each element's own scale.
 */
namespace Melbedor.Shared.Combat
{
    public static class MagicElements
    {
        /// <summary>
        /// Names outside the five listed, including null, fall to MagicElement.All. Matching is
        /// exact and case-sensitive.
        /// </summary>
        public static MagicElement FromHarmType(string name)
        {
            return name switch
            {
                "Holy" => MagicElement.Sanctity,
                "Shadow" => MagicElement.Umbra,
                "Ice" => MagicElement.Water,
                "Fire" => MagicElement.Fire,
                "Nature" => MagicElement.Soil,
                _ => MagicElement.All,
            };
        }

        /// <summary>
        /// For example, Fire gives "FireTaken", and Sanctity gives "HolyTaken". All, or any value
        /// that is not one of the five elements, gives null.
        /// </summary>
        public static string? TakenStat(MagicElement element) => Stat(element, "Taken");
        public static string? DealtStat(MagicElement element) => Stat(element, "Dealt");
        public static string? ResistStat(MagicElement element) => Stat(element, "Resist");

        private static string? Stat(MagicElement element, string suffix)
        {
            return element switch
            {
                MagicElement.Sanctity => "Holy" + suffix,
                MagicElement.Umbra => "Shadow" + suffix,
                MagicElement.Water => "Ice" + suffix,
                MagicElement.Fire => "Fire" + suffix,
                MagicElement.Soil => "Nature" + suffix,
                _ => null,
            };
        }
    }

    /// <summary>Kháng pháp năm nguyên tố của thực thể đã gộp đủ lớp.</summary>
    public readonly struct MagicResistances
    {
        public int Sanctity { get; }
        public int Umbra { get; }
        public int Water { get; }
        public int Fire { get; }
        public int Soil { get; }

        public MagicResistances(int sanctity, int umbra, int water, int fire, int soil)
        {
            Sanctity = sanctity;
            Umbra = umbra;
            Water = water;
            Fire = fire;
            Soil = soil;
        }

        public static MagicResistances None => default;
        /// <summary>
        /// Gives the same value to all five elements; DeriveMonster builds a monster's resistances
        /// this way.
        /// </summary>
        public static MagicResistances Uniform(int resistance) => new MagicResistances(
            resistance, resistance, resistance, resistance, resistance);

        /// <summary>
        /// Any value other than the five elements, including MagicElement.All, returns the lowest
        /// of the five.
        /// </summary>
        public int Of(MagicElement element) => element switch
        {
            MagicElement.Sanctity => Sanctity,
            MagicElement.Umbra => Umbra,
            MagicElement.Water => Water,
            MagicElement.Fire => Fire,
            MagicElement.Soil => Soil,
            _ => Lowest(),
        };

        /// <summary>
        /// Each element uses the same StatScale, so the results follow StatScale.Apply's banker's
        /// rounding.
        /// </summary>
        public MagicResistances Scaled(CombatStats.StatScale scale) => new MagicResistances(
            scale.Apply(Sanctity), scale.Apply(Umbra), scale.Apply(Water), scale.Apply(Fire), scale.Apply(Soil));

        /// <summary>
        /// The two stages compose. Fire 100 under a shared ×1.1 and a "FireResist" ×1.2 becomes 110
        /// and then 132.
        /// </summary>
        public MagicResistances Scaled(CombatStats.StatLookup lookup)
        {
            MagicResistances shared = Scaled(lookup("MagicResist"));
            return new MagicResistances(
                lookup(MagicElements.ResistStat(MagicElement.Sanctity)!).Apply(shared.Sanctity),
                lookup(MagicElements.ResistStat(MagicElement.Umbra)!).Apply(shared.Umbra),
                lookup(MagicElements.ResistStat(MagicElement.Water)!).Apply(shared.Water),
                lookup(MagicElements.ResistStat(MagicElement.Fire)!).Apply(shared.Fire),
                lookup(MagicElements.ResistStat(MagicElement.Soil)!).Apply(shared.Soil));
        }

        public MagicResistances Add(MagicResistances other) => new MagicResistances(
            Sanctity + other.Sanctity,
            Umbra + other.Umbra,
            Water + other.Water,
            Fire + other.Fire,
            Soil + other.Soil);

        /// <summary>
        /// Scans the five fields in order and keeps the smallest; ties keep the earlier one.
        /// </summary>
        private int Lowest()
        {
            int lowest = Sanctity;
            if (Umbra < lowest)
            {
                lowest = Umbra;
            }

            if (Water < lowest)
            {
                lowest = Water;
            }

            if (Fire < lowest)
            {
                lowest = Fire;
            }

            if (Soil < lowest)
            {
                lowest = Soil;
            }

            return lowest;
        }
    }
}
