/*
 * Builds a lookup of status effects from one required JSON document and an optional second one
 * holding scripture effects. Parse reads the four kind sections of each document in a fixed order
 * through ReadSection. ReadSection validates each element, fills an EffectDefinition first from
 * constructor arguments and then from its internally settable properties, and records it in both a
 * dictionary keyed by id and an ordered list. Both collections are shared across every section of
 * both documents, so an id may appear only once in the whole catalog. Absent optional fields fall
 * back to defaults through the small Text, Flag, Number, Integer and Seconds readers.
 */
using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Skills
{
    /// <summary>Bảng hiệu ứng. Một file cho cả bốn loại: id của chúng dùng chung
    /// không gian.</summary>
    public sealed class EffectCatalog
    {
        public const string FileName = "effects.json";

        /// <summary>
        /// Maps each id to its definition. It holds the same objects as _all, and ReadSection fills
        /// the two together.
        /// </summary>
        private readonly Dictionary<int, EffectDefinition> _byId;
        /// <summary>
        /// Holds definitions in load order: static, dynamic, passive and trigger from the main
        /// file, then the same four from the scripture file.
        /// </summary>
        private readonly List<EffectDefinition> _all;

        /// <summary>Tầng hiệu ứng riêng của phiếu mật tịch, không bắt buộc.</summary>
        public const string ScriptureFileName = "scripture-effects.json";

        /// <summary>
        /// Private, so Parse is the only way to build a catalog, and it has already checked ids and
        /// emptiness.
        /// </summary>
        private EffectCatalog(Dictionary<int, EffectDefinition> byId, List<EffectDefinition> all)
        {
            _byId = byId;
            _all = all;
        }

        public int Count { get { return _all.Count; } }

        /// <summary>
        /// Returns the internal list itself, typed as read-only, not a copy.
        /// </summary>
        public IReadOnlyList<EffectDefinition> All()
        {
            return _all;
        }

        public bool TryGet(int id, out EffectDefinition definition)
        {
            // On a miss, Dictionary.TryGetValue leaves definition at its default, which is null.
            return _byId.TryGetValue(id, out definition);
        }

        /// <summary>
        /// A null or empty scriptureJson skips the second file entirely; the main file is always
        /// parsed.
        /// </summary>
        public static EffectCatalog Parse(string json, string scriptureJson = null)
        {
            JsonValue root = ConfigReader.ParseObject(FileName, json);
            Dictionary<int, EffectDefinition> byId = new Dictionary<int, EffectDefinition>();
            List<EffectDefinition> all = new List<EffectDefinition>();
            // These four calls do not pass optional, so each section goes straight to RequireArray
            // and the main file must supply all four, even as empty arrays.
            ReadSection(FileName, root, "static", EffectKind.Static, byId, all);
            ReadSection(FileName, root, "dynamic", EffectKind.Dynamic, byId, all);
            ReadSection(FileName, root, "passive", EffectKind.Passive, byId, all);
            ReadSection(FileName, root, "trigger", EffectKind.Trigger, byId, all);

            // The same byId and all are passed on, so an id in the scripture file that repeats one
            // from the main file is rejected as a duplicate.
            if (!string.IsNullOrEmpty(scriptureJson))
            {
                JsonValue scriptureRoot = ConfigReader.ParseObject(ScriptureFileName, scriptureJson);
                ReadSection(ScriptureFileName, scriptureRoot, "static", EffectKind.Static, byId, all, optional: true);
                ReadSection(ScriptureFileName, scriptureRoot, "dynamic", EffectKind.Dynamic, byId, all, optional: true);
                ReadSection(ScriptureFileName, scriptureRoot, "passive", EffectKind.Passive, byId, all, optional: true);
                ReadSection(ScriptureFileName, scriptureRoot, "trigger", EffectKind.Trigger, byId, all, optional: true);
            }
            // Checked after both files, so a main file with four empty arrays still loads when the
            // scripture file adds at least one effect.
            if (all.Count == 0)
            {
                throw new ConfigException(FileName, "không có hiệu ứng nào", 0);
            }
            return new EffectCatalog(byId, all);
        }

        /// <summary>
        /// fileName is used only in error messages. optional is set only for the scripture file,
        /// where a missing section is skipped.
        /// </summary>
        private static void ReadSection(string fileName, JsonValue root, string section, EffectKind kind,
            Dictionary<int, EffectDefinition> byId, List<EffectDefinition> all, bool optional = false)
        {
            // Present treats both a null member and a Missing-kind value as absent.
            if (optional && !Present(root.Member(section)))
            {
                return;
            }
            foreach (JsonValue element in ConfigReader.RequireArray(fileName, root, section).Items())
            {
                ConfigReader.RequireObjectElement(fileName, element, section);
                int id = (int)element.Required("id").AsInteger();
                // Checked against everything read so far, across kinds and files; the error points
                // at the element's id field.
                if (byId.ContainsKey(id))
                {
                    throw new ConfigException(fileName,
                        "hiệu ứng id " + id + " xuất hiện hai lần (bốn loại dùng chung không gian id)",
                        ConfigReader.LineOf(element, "id"));
                }
                // A fresh dictionary is made for each effect, so an effect without "stats" gets an
                // empty map, never null.
                Dictionary<string, double> stats = new Dictionary<string, double>();
                JsonValue statsNode = element.Member("stats");
                if (Present(statsNode))
                {
                    foreach (KeyValuePair<string, JsonValue> kv in statsNode.Members())
                    {
                        // Each member of "stats" is read as a number and keyed by its JSON name.
                        stats[kv.Key] = kv.Value.AsNumber();
                    }
                }
                // Arguments follow the constructor's order. JSON "effectId" becomes
                // TriggerEffectId, and an absent "keepSeconds" stays null, while other absent
                // numbers become 0, absent texts "" and absent flags false.
                EffectDefinition definition = new EffectDefinition(
                    id,
                    Text(element, "name"),
                    Text(element, "description"),
                    kind,
                    Flag(element, "buff"),
                    Flag(element, "stacks"),
                    Flag(element, "endsOnDeath"),
                    (int)Integer(element, "replaceId"),
                    Seconds(element, "keepSeconds"),
                    ReadOperator(element),
                    stats,
                    Text(element, "specialEffect"),
                    Number(element, "hpReduce"),
                    Number(element, "mpReduce"),
                    Number(element, "hpRestore"),
                    Number(element, "mpRestore"),
                    (int)Integer(element, "effectId"),
                    (int)Integer(element, "chancePercent"));
                // These fields are set after construction through internal setters; each defaults
                // the same way as the constructor arguments when its JSON field is absent.
                definition.Feature = Text(element, "feature");
                definition.IconId = (int)Integer(element, "iconId");
                definition.SpecialLevel = (int)Integer(element, "specialLevel");
                definition.Level = (int)Integer(element, "level");
                definition.FeatureLevel = (int)Integer(element, "featureLevel");
                definition.MaxStacks = (int)Integer(element, "maxStacks");
                definition.MpRestorePercent = Number(element, "mpRestorePercent");
                definition.HpRestorePercent = Number(element, "hpRestorePercent");
                definition.AbsorbPercent = Number(element, "absorbPercent");
                definition.HealHpPercent = Number(element, "healHpPercent");
                definition.HarmType = Text(element, "harmType");
                definition.ClearedInFight = Flag(element, "clearedInFight");
                definition.TargetType = Text(element, "targetType");
                definition.TargetRange = Text(element, "targetRange");
                definition.AreaRadius = Number(element, "areaRadius");
                // JSON "trigger" feeds TriggerOn and "areaOfEffect" feeds TriggerArea, so the JSON
                // names differ from the property names.
                definition.TriggerOn = Text(element, "trigger");
                definition.TriggerArea = Flag(element, "areaOfEffect");
                definition.MaxTargets = (int)Integer(element, "maxTargets");
                definition.HealHp = Number(element, "healHp");
                definition.MagicDamage = Number(element, "magicDamage");
                definition.MagicHarmType = Text(element, "magicHarmType");
                definition.AttackedMpRestore = Number(element, "attackedMpRestore");
                definition.AttackedMagicDamage = Number(element, "attackedMagicDamage");
                definition.AttackedHarmType = Text(element, "attackedHarmType");
                definition.LifestealPercent = Number(element, "lifestealPercent");
                definition.LifestealCapPercent = Number(element, "lifestealCapPercent");
                definition.CooldownSeconds = Number(element, "cooldownSeconds");
                // Stored only after every field has been read, so an exception partway through
                // leaves this element out of both collections.
                byId[id] = definition;
                all.Add(definition);
            }
        }

        private static EffectOperator ReadOperator(JsonValue element)
        {
            // Matching is exact and case-sensitive, so "add" or "multiply" fall through to the
            // error.
            string text = Text(element, "operator");
            // An absent or empty operator means Multiply.
            if (text.Length == 0 || text == "Multiply")
            {
                return EffectOperator.Multiply;
            }
            if (text == "Add")
            {
                return EffectOperator.Add;
            }
            throw new ConfigException(FileName, "operator \"" + text + "\" chưa biết — chỉ có Multiply và Add",
                ConfigReader.LineOf(element, "operator"));
        }

        /// <summary>
        /// An absent field gives "", never null, so callers can use Length and comparisons without
        /// a null check.
        /// </summary>
        private static string Text(JsonValue element, string name)
        {
            JsonValue value = element.Member(name);
            if (!Present(value))
            {
                return "";
            }
            return value.AsString();
        }

        private static bool Present(JsonValue value)
        {
            return value != null && value.Kind != JsonKind.Missing;
        }

        private static bool Flag(JsonValue element, string name)
        {
            JsonValue value = element.Member(name);
            // Short-circuits, so AsBool is called only on a present value; an absent field means
            // false.
            return Present(value) && value.AsBool();
        }

        /// <summary>
        /// An absent field gives 0, so it cannot be told apart from an explicit 0.
        /// </summary>
        private static double Number(JsonValue element, string name)
        {
            JsonValue value = element.Member(name);
            if (!Present(value))
            {
                return 0;
            }
            return value.AsNumber();
        }

        private static long Integer(JsonValue element, string name)
        {
            JsonValue value = element.Member(name);
            if (!Present(value))
            {
                return 0;
            }
            return value.AsInteger();
        }

        /// <summary>
        /// Unlike Number, an absent field gives null, which lets KeepSeconds tell "not set" from an
        /// explicit 0.
        /// </summary>
        private static double? Seconds(JsonValue element, string name)
        {
            JsonValue value = element.Member(name);
            if (!Present(value))
            {
                return null;
            }
            return value.AsNumber();
        }
    }
}
