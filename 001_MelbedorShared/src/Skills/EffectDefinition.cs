/*
 * Holds one status effect as loaded by EffectCatalog. The core fields are fixed through the
 * constructor and have private setters. The remaining fields have internal setters that
 * EffectCatalog.ReadSection fills right after construction, so a definition is complete only once
 * that reader has returned it.
 */
using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;
using Melbedor.Shared.Localization;

namespace Melbedor.Shared.Skills
{
    /// <summary>Một hiệu ứng trạng thái.</summary>
    public sealed class EffectDefinition
    {
        /// <summary>
        /// Unique across all four kinds; EffectCatalog enforces this.
        /// </summary>
        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        /// <summary>
        /// Taken from the JSON section the effect was listed in, not from a field of the element.
        /// </summary>
        public EffectKind Kind { get; private set; }
        /// <summary>true: buff; false: debuff.</summary>
        public bool IsBuff { get; private set; }
        public bool Stacks { get; private set; }
        public bool EndsOnDeath { get; private set; }
        /// <summary>
        /// 0 when the JSON has no "replaceId".
        /// </summary>
        public int ReplaceId { get; private set; }
        /// <summary>
        /// null means the JSON had no "keepSeconds"; an explicit 0 stays 0.
        /// </summary>
        public double? KeepSeconds { get; private set; }
        /// <summary>
        /// Multiply when the JSON omits "operator" or leaves it empty.
        /// </summary>
        public EffectOperator Operator { get; private set; }
        /// <summary>Thuộc tính → biên độ.</summary>
        public IReadOnlyDictionary<string, double> Stats { get; private set; }
        public string SpecialEffect { get; private set; }
        public double HpReduce { get; private set; }
        public double MpReduce { get; private set; }
        public double HpRestore { get; private set; }
        public double MpRestore { get; private set; }
        public double MpRestorePercent { get; internal set; }
        public double HpRestorePercent { get; internal set; }
        public double AbsorbPercent { get; internal set; }
        public double HealHpPercent { get; internal set; }
        /// <summary>
        /// Filled from the JSON field "effectId", not from a field named after this property.
        /// </summary>
        public int TriggerEffectId { get; private set; }
        public int ChancePercent { get; private set; }

        /// <summary>
        /// Text fields in this group load as "" and number fields as 0 when the JSON omits them.
        /// </summary>
        public string Feature { get; internal set; }
        public int IconId { get; internal set; }
        public int SpecialLevel { get; internal set; }
        public int Level { get; internal set; }
        public int FeatureLevel { get; internal set; }
        public int MaxStacks { get; internal set; }
        public string HarmType { get; internal set; }
        public bool ClearedInFight { get; internal set; }
        public string TargetType { get; internal set; }
        public string TargetRange { get; internal set; }
        public double AreaRadius { get; internal set; }
        /// <summary>Trường dữ liệu "trigger".</summary>
        public string TriggerOn { get; internal set; }
        public bool TriggerArea { get; internal set; }
        public int MaxTargets { get; internal set; }
        public double HealHp { get; internal set; }
        public double MagicDamage { get; internal set; }
        public string MagicHarmType { get; internal set; }
        public double AttackedMpRestore { get; internal set; }
        public double AttackedMagicDamage { get; internal set; }
        public string AttackedHarmType { get; internal set; }
        public double LifestealPercent { get; internal set; }
        public double LifestealCapPercent { get; internal set; }
        public double CooldownSeconds { get; internal set; }

        /// <summary>
        /// Plain ordinal string equality. An absent "specialEffect" loads as "", so IsSpecial("")
        /// is true for every effect that has none.
        /// </summary>
        public bool IsSpecial(string name)
        {
            return SpecialEffect == name;
        }

        /// <summary>
        /// Internal, so only code in this assembly, such as EffectCatalog, can create definitions.
        /// </summary>
        internal EffectDefinition(int id, string name, string description, EffectKind kind, bool isBuff,
            bool stacks, bool endsOnDeath, int replaceId, double? keepSeconds, EffectOperator op,
            Dictionary<string, double> stats, string specialEffect, double hpReduce, double mpReduce,
            double hpRestore, double mpRestore, int triggerEffectId, int chancePercent)
        {
            Id = id;
            Name = name;
            Description = description;
            Kind = kind;
            IsBuff = isBuff;
            Stacks = stacks;
            EndsOnDeath = endsOnDeath;
            ReplaceId = replaceId;
            KeepSeconds = keepSeconds;
            Operator = op;
            // Keeps the dictionary it is given and exposes it read-only; it is the fresh map
            // ReadSection built for this effect.
            Stats = stats;
            SpecialEffect = specialEffect;
            HpReduce = hpReduce;
            MpReduce = mpReduce;
            HpRestore = hpRestore;
            MpRestore = mpRestore;
            TriggerEffectId = triggerEffectId;
            ChancePercent = chancePercent;
        }

        /// <summary>
        /// For example, id 12 named "Burn" gives "12 Burn", and an effect without a name gives "12
        /// " with a trailing space.
        /// </summary>
        public override string ToString()
        {
            return Id + " " + Name;
        }
    }
}
