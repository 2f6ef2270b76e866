/*
 * Builds one skill table from skills.json plus an optional monster file and an optional scripture
 * file, indexed by key, by id and in load order. Parse joins the three skills arrays into one
 * list, remembers where the scripture entries start, and reads each entry in turn: roles are
 * resolved through the IdCatalog, levels through ReadLevel and ReadRolePassives, and the base
 * classes whose roles the skill fully covers are derived from them. Keys and ids must be unique
 * across all three files, and an empty result is refused. ForRole and For filter the finished list
 * by who may learn each skill.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Config;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Skills
{
    /// <summary>
    /// The skill catalogue, both engines read the same file.
    /// One row is a skill with its roles and every rank it can be brought to.
    /// </summary>
    public sealed class SkillCatalog
    {
        public const string FileName = "skills.json";

        /// <summary>Monster skills, same schema.</summary>
        public const string MonsterFileName = "monster-skills.json";

        /// <summary>Scripture skills, same schema.</summary>
        public const string ScriptureFileName = "scripture-skills.json";

        /// <summary>
        /// Default string comparer, so keys match ordinally and case-sensitively.
        /// </summary>
        private readonly Dictionary<string, SkillDefinition> _byKey;
        private readonly Dictionary<int, SkillDefinition> _byId;
        /// <summary>
        /// Load order: player skills, then monster skills, then scripture skills.
        /// </summary>
        private readonly List<SkillDefinition> _all;

        private SkillCatalog(
            Dictionary<string, SkillDefinition> byKey,
            Dictionary<int, SkillDefinition> byId,
            List<SkillDefinition> all)
        {
            _byKey = byKey;
            _byId = byId;
            _all = all;
        }

        public int Count { get { return _all.Count; } }

        public IReadOnlyList<SkillDefinition> All() { return _all; }

        public bool TryGet(string key, out SkillDefinition definition)
        { return _byKey.TryGetValue(key, out definition); }

        public bool TryGet(int id, out SkillDefinition definition)
        { return _byId.TryGetValue(id, out definition); }

        /// <summary>
        /// Checks only the skill's own role list; a skill reachable through a base class's shared
        /// tree alone is not included.
        /// </summary>
        public List<SkillDefinition> ForRole(RoleId role)
        {
            var list = new List<SkillDefinition>();
            for (int i = 0; i < _all.Count; i++)
            {
                if (_all[i].LearnableBy(role)) { list.Add(_all[i]); }
            }
            return list;
        }

        /// <summary>Skills one character with this role and base class can learn: role-specific plus the base class's shared tree.</summary>
        public List<SkillDefinition> For(RoleId role, BaseClassId baseClass)
        {
            // SkillDefinition.LearnableBy chooses the rule: when role is not None, only the role
            // list counts; with None, the skill must belong to the base class's shared tree.
            var list = new List<SkillDefinition>();
            for (int i = 0; i < _all.Count; i++)
            {
                var skill = _all[i];
                if (skill.LearnableBy(role, baseClass))
                { list.Add(skill); }
            }
            return list;
        }

        public static SkillCatalog Parse(string json, IdCatalog ids,
            string monsterJson = null, string scriptureJson = null)
        {
            if (ids == null) { throw new ArgumentNullException("ids"); }
            var root = ConfigReader.ParseObject(FileName, json);
            var byKey = new Dictionary<string, SkillDefinition>();
            var byId = new Dictionary<int, SkillDefinition>();
            var all = new List<SkillDefinition>();

            // All three sources are joined into one list and read by the same loop, so their rules
            // and duplicate checks are the same.
            var items = new List<JsonValue>(ConfigReader.RequireArray(FileName, root, "skills").Items());
            if (!string.IsNullOrEmpty(monsterJson))
            {
                var monsterRoot = ConfigReader.ParseObject(MonsterFileName, monsterJson);
                items.AddRange(ConfigReader.RequireArray(MonsterFileName, monsterRoot, "skills").Items());
            }
            // Taken after the monster entries are added, so it marks where the scripture entries
            // start: with 40 player, 10 monster and 5 scripture skills it is 50, and indexes
            // 50..54 count as scripture.
            int playerCount = items.Count;
            if (!string.IsNullOrEmpty(scriptureJson))
            {
                var scriptureRoot = ConfigReader.ParseObject(ScriptureFileName, scriptureJson);
                items.AddRange(ConfigReader.RequireArray(ScriptureFileName, scriptureRoot, "skills").Items());
            }

            for (int i = 0; i < items.Count; i++)
            {
                var element = items[i];
                bool fromScripture = i >= playerCount;
                // Entry errors name skills.json whichever file the entry came from; only the
                // scripture flag check below names the actual source.
                ConfigReader.RequireObjectElement(FileName, element, "skills");
                // key and id are required; the integer id is narrowed to int.
                string key = element.Required("key").AsString();
                int id = (int)element.Required("id").AsInteger();
                // Checked before any write, so a repeated key or id across any of the three files
                // fails at the second occurrence.
                if (byKey.ContainsKey(key))
                { throw new ConfigException(FileName, "skill key \"" + key + "\" trùng", ConfigReader.LineOf(element, "key")); }
                if (byId.ContainsKey(id))
                { throw new ConfigException(FileName, "skill id " + id + " trùng", ConfigReader.LineOf(element, "id")); }

                var roles = new List<RoleId>();
                var monsterFlag = element.Member("monster");
                // Only a boolean true marks a monster skill; a missing, false or non-boolean value
                // means a player skill.
                bool isMonsterSkill = monsterFlag != null && monsterFlag.Kind == JsonKind.Bool && monsterFlag.AsBool();
                // A monster skill may omit roles or give a non-array, which reads as no roles;
                // every other skill must have a roles array.
                var rolesNode = isMonsterSkill ? element.Member("roles") : ConfigReader.RequireArray(FileName, element, "roles");
                {
                    foreach (var roleElement in rolesNode == null || rolesNode.Kind != JsonKind.Array
                        ? (IEnumerable<JsonValue>)new List<JsonValue>() : rolesNode.Items())
                    {
                        // Each role key must exist in roles.json; unknown keys fail at the roles
                        // field's line.
                        string roleKey = roleElement.AsString();
                        IdEntry<RoleId> entry;
                        if (!ids.Roles.TryByKey(roleKey, out entry))
                        { throw new ConfigException(FileName, "skill \"" + key + "\" học bởi nghề \"" + roleKey + "\" không có trong roles.json", ConfigReader.LineOf(element, "roles")); }
                        roles.Add(entry.Id);
                    }
                    // A player or scripture skill must be learnable by at least one role; a
                    // monster skill may have none.
                    if (roles.Count == 0 && !isMonsterSkill)
                    { throw new ConfigException(FileName, "skill \"" + key + "\" không nghề nào học được", ConfigReader.LineOf(element, "roles")); }
                }

                var levels = new List<SkillLevel>();
                // levels is required. ReadRolePassives needs the resolved roles from above, which
                // is why roles are read first.
                foreach (var row in ConfigReader.RequireArray(FileName, element, "levels").Items())
                {
                    var level = ReadLevel(row);
                    ReadRolePassives(level, row, key, roles, ids);
                    levels.Add(level);
                }
                if (levels.Count == 0)
                { throw new ConfigException(FileName, "skill \"" + key + "\" không có cấp nào", ConfigReader.LineOf(element, "levels")); }

                var baseClasses = new List<BaseClassId>();
                // A base class is added when every role belonging to it appears in the skill's
                // roles. With a base class holding roles A and B, a skill with roles [A, B] is in
                // its shared tree, and one with only [A] is not.
                foreach (var baseClassEntry in ids.BaseClasses.All())
                {
                    bool whole = true;
                    foreach (var role in ids.AllRoles())
                    {
                        if (!role.BaseClass.Equals(baseClassEntry.Id)) { continue; }
                        if (roles.Contains(role.Role)) { continue; }
                        whole = false;
                        break;
                    }
                    if (whole) { baseClasses.Add(baseClassEntry.Id); }
                }

                // name and active are required; the other integers default to 0 when absent or
                // null.
                var definition = new SkillDefinition(
                    key,
                    id,
                    element.Required("name").AsString(),
                    element.Required("active").AsBool(),
                    (int)Integer(element, "rank"),
                    (int)Integer(element, "maxLevel"),
                    (int)Integer(element, "cooldownGroup"),
                    (int)Integer(element, "iconId"),
                    (int)Integer(element, "requiresSkillId"),
                    (int)Integer(element, "requiresSkillLevel"),
                    roles,
                    baseClasses,
                    levels);
                definition.IsMonsterSkill = isMonsterSkill;
                definition.IsScripture = Flag(element, "scripture");
                // The flag must match the file: a scripture-file entry without it, or an entry
                // from another file with it, both fail.
                if (definition.IsScripture != fromScripture)
                {
                    throw new ConfigException(
                        fromScripture ? ScriptureFileName : FileName,
                        "skill \"" + key + "\": cờ \"scripture\" chỉ dùng trong scripture-skills.json và mọi chiêu ở đó phải có",
                        ConfigReader.LineOf(element, "key"));
                }

                byKey[key] = definition;
                byId[id] = definition;
                all.Add(definition);
            }

            // All three sources together must give at least one skill.
            if (all.Count == 0)
            { throw new ConfigException(FileName, "không có chiêu nào", 0); }
            return new SkillCatalog(byKey, byId, all);
        }

        /// <summary>
        /// Reads one rank. Absent or null fields read as 0 or false through Integer, Number and
        /// Flag; text fields that are not strings become empty.
        /// </summary>
        static SkillLevel ReadLevel(JsonValue element)
        {
            var refs = new List<SkillEffectRef>();
            var effects = element.Member("effects");
            if (Present(effects))
            {
                foreach (var effect in effects.Items())
                {
                    // kind and id are required on each effect, but kind is only compared to
                    // "Unresolved" to set the flag.
                    string kind = effect.Required("kind").AsString();
                    refs.Add(new SkillEffectRef
                    {
                        EffectId = (int)effect.Required("id").AsInteger(),
                        Unresolved = kind == "Unresolved",
                        Times = (int)Integer(effect, "times"),
                        ChancePercent = (int)Integer(effect, "chancePercent"),
                    });
                }
            }
            var level = new SkillLevel(
                (int)element.Required("level").AsInteger(),
                unlearned: Flag(element, "unlearned"),
                needSkillPoint: (int)Integer(element, "needSkillPoint"),
                needMoney: (int)Integer(element, "needMoney"),
                cooldownSeconds: Number(element, "cooldownSeconds"),
                manaCost: Number(element, "manaCost"),
                hpCost: Number(element, "hpCost"),
                distance: Number(element, "distance"),
                castSeconds: Number(element, "castSeconds"),
                threat: Number(element, "threat"),
                target: ReadTarget(element),
                reach: ReadReach(element),
                areaOfEffect: Flag(element, "areaOfEffect"),
                areaRadius: Number(element, "areaRadius"),
                maxTargets: (int)Integer(element, "maxTargets"),
                weaponDamageMultiplier: Number(element, "weaponDamageMultiplier"),
                physicalDamage: Number(element, "physicalDamage"),
                magicDamage: Number(element, "magicDamage"),
                healHp: Number(element, "healHp"),
                healMp: Number(element, "healMp"),
                passiveEffectId: (int)Integer(element, "passiveEffectId"),
                triggerEffectId: (int)Integer(element, "triggerEffectId"),
                effects: refs);
            level.SetMagic(
                element: ReadElement(element),
                needHit: Flag(element, "needHit"));
            level.RevivePercent = Number(element, "revivePercent");
            // Assigned only when present, so an absent field keeps the default of 1.0 set on
            // SkillLevel.
            if (element.Member("magicAttackScale") != null) { level.MagicAttackScale = Number(element, "magicAttackScale"); }
            var damageKind = element.Member("damageKind");
            // Only the exact string "Magic" marks magic damage; any other value, or none, reads as
            // not magic.
            level.IsMagic = damageKind != null
                && damageKind.Kind == JsonKind.String
                && damageKind.AsString() == "Magic";
            var areaCentre = element.Member("areaBase");
            // Likewise only "Caster" centres the area on the caster; anything else centres it on
            // the target.
            level.AreaAroundCaster = areaCentre != null
                && areaCentre.Kind == JsonKind.String
                && areaCentre.AsString() == "Caster";
            var cleanses = element.Member("cleanses");
            level.Cleanses = cleanses != null && cleanses.Kind == JsonKind.String ? cleanses.AsString() : "";
            level.CleanseCount = (int)Integer(element, "cleanseCount");
            level.CleanseChance = (int)Integer(element, "cleanseChance");
            level.CleanseMaxLevel = (int)Integer(element, "cleanseMaxLevel");
            level.HealHpPercent = Number(element, "healHpPercent");
            var desc = element.Member("description");
            level.Description = desc != null && desc.Kind == JsonKind.String ? desc.AsString() : "";
            level.CastSpriteId = (int)Integer(element, "castSpriteId");
            level.CastAnimId = (int)Integer(element, "castAnimId");
            level.CastHeight = (int)Integer(element, "castHeight");
            level.CastLayer = (int)Integer(element, "castLayer");
            level.CastDirectional = Flag(element, "castDirectional");
            level.HitSpriteId = (int)Integer(element, "hitSpriteId");
            level.HitAnimId = (int)Integer(element, "hitAnimId");
            level.HitHeight = (int)Integer(element, "hitHeight");
            return level;
        }

        /// <summary>
        /// A spell's magic element, read by harm type. Absent reads <c>All</c>.
        /// </summary>
        static MagicElement ReadElement(JsonValue element)
        {
            // A missing or non-string harm type reads as All; a string goes to
            // MagicElements.FromHarmType.
            var value = element.Member("magicHarmType");
            if (value == null || value.Kind != JsonKind.String) { return MagicElement.All; }
            return MagicElements.FromHarmType(value.AsString());
        }

        static SkillTarget ReadTarget(JsonValue element)
        {
            // Absent or null reads as Self; the match is exact and case-sensitive, and an unknown
            // name fails at its line.
            var v = element.Member("targetType");
            if (!Present(v)) { return SkillTarget.Self; }
            string raw = v.AsString();
            switch (raw)
            {
                case "Self": return SkillTarget.Self;
                case "Enemy": return SkillTarget.Enemy;
                case "Ally": return SkillTarget.Ally;
                case "Dead": return SkillTarget.Dead;
                case "Target": return SkillTarget.Target;
                case "Owner": return SkillTarget.Owner;
                default:
                    throw new ConfigException(FileName, "targetType \"" + raw + "\" chưa biết",
                        ConfigReader.LineOf(element, "targetType"));
            }
        }

        static SkillReach ReadReach(JsonValue element)
        {
            // Absent or null reads as Single; an unknown name fails at its line.
            var v = element.Member("targetRange");
            if (!Present(v)) { return SkillReach.Single; }
            string raw = v.AsString();
            switch (raw)
            {
                case "Single": return SkillReach.Single;
                case "Team": return SkillReach.Team;
                case "Group": return SkillReach.Group;
                default:
                    throw new ConfigException(FileName, "targetRange \"" + raw + "\" chưa biết",
                        ConfigReader.LineOf(element, "targetRange"));
            }
        }

        /// <summary>
        /// A JSON null counts the same as an absent field.
        /// </summary>
        static bool Present(JsonValue value) { return value != null && value.Kind != JsonKind.Null; }

        static bool Flag(JsonValue element, string name)
        {
            var v = element.Member(name);
            return Present(v) && v.AsBool();
        }

        static double Number(JsonValue element, string name)
        {
            var v = element.Member(name);
            return Present(v) ? v.AsNumber() : 0;
        }

        static void ReadRolePassives(SkillLevel level, JsonValue element, string key, List<RoleId> roles, IdCatalog ids)
        {
            // Optional per-role override of a rank's passive effect; when absent, the rank keeps
            // its empty map and PassiveEffectFor falls back to passiveEffectId.
            var node = element.Member("rolePassiveEffectIds");
            if (!Present(node)) { return; }
            if (node.Kind != JsonKind.Object)
            { throw new ConfigException(FileName, "skill \"" + key + "\": rolePassiveEffectIds phải là object", node.Line); }
            var map = new Dictionary<RoleId, int>();
            foreach (var entry in node.Members())
            {
                IdEntry<RoleId> role;
                // The role must exist and must be one that learns this skill, so an override can
                // never name a role that could not use it.
                if (!ids.Roles.TryByKey(entry.Key, out role) || !roles.Contains(role.Id))
                { throw new ConfigException(FileName, "skill \"" + key + "\": rolePassiveEffectIds có role \"" + entry.Key + "\" không học được chiêu này", entry.Value.Line); }
                map[role.Id] = (int)entry.Value.AsInteger();
            }
            level.RolePassiveEffectIds = map;
        }

        /// <summary>
        /// Returns long; callers narrow it to int.
        /// </summary>
        static long Integer(JsonValue element, string name)
        {
            var v = element.Member(name);
            return Present(v) ? v.AsInteger() : 0;
        }
    }
}
