using System;
using System.Collections.Generic;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Pets
{
    /// <summary>
    /// The pet rules — one copy for both sides.
    /// The runtime only feeds it numbers: who the owner is, what the
    /// clock read, which skill was chosen. It decides levels, hunger,
    /// skills, fighting points and the attack bonus itself.
    /// </summary>
    public static class PetLogic
    {
        /// <summary>
        /// The shortest pet name, counted in characters.
        /// </summary>
        public const int NameMinLength = 2;

        /// <summary>The longest pet name, counted in characters.</summary>
        public const int NameMaxLength = 12;

        /// <summary>From this level on the curve steepens.</summary>
        private const int SlowFromLevel = 20;

        /// <summary>2M + 3 below 20; then m = M - 19; m*m*1.8 + 2M + 3.</summary>
        public static int MinutesForNextLevel(int level)
        {
            // Below level 20 this is the whole cost. Level 5 needs 13 minutes and level 19 needs
            // 41. A negative level counts as 0.
            int m = 2 * Math.Max(0, level) + 3;
            if (level < SlowFromLevel)
            {
                return m;
            }
            // Multiplying by 9 before dividing by 5 keeps the fraction until the final truncation.
            // Level 20: above 1, 43 + 9/5 = 44. Level 25: above 6, 53 + 324/5 = 53 + 64 = 117.
            int above = level - SlowFromLevel + 1;
            return m + above * above * 9 / 5;       // CM x 1.8, integer minutes
        }

        /// <summary>
        /// The level a pet may reach: the owner's level, never above the
        /// cap, and at least 1.
        /// </summary>
        public static int LevelCeiling(int ownerLevel, int levelCap)
        {
            // Both sides are held to at least 1, so an owner level or cap of 0 or below still
            // gives ceiling 1.
            return Math.Min(Math.Max(1, ownerLevel), Math.Max(1, levelCap));
        }

        /// <summary>
        /// One pet's per-minute level gain: the whole part of its
        /// quality's level speed; a fractional speed adds one more while
        /// the level minutes stand at 1 modulo 3.
        /// </summary>
        public static int LevelMinutesPerMinute(PetRecord pet,
            PetCatalog catalog)
        {
            // With speed 1.5 the whole part is 1, and the pet gets 2 on minutes where LevelMinutes
            // % 3 == 1. An integer speed ignores the clock.
            double speed = catalog.Quality(pet.Quality).LevelSpeed;
            int whole = (int)speed;
            if (speed == whole)
            {
                return whole;
            }
            return pet.LevelMinutes % 3 == 1 ? whole + 1 : whole;
        }

        /// <summary>The minutes still needed until a pet reaches a ceiling level.</summary>
        public static int MinutesToCeiling(PetRecord pet, int ceiling)
        {
            // Minutes already banked on the current level count toward the next one, so the sum
            // starts below zero by that much.
            int remaining = -pet.LevelMinutes;
            for (int next = pet.Level; next < ceiling; next++)
            {
                remaining += MinutesForNextLevel(next);
            }
            return Math.Max(0, remaining);
        }

        /// <summary>Feeds the pet's level clock up to the ceiling; says what happened.</summary>
        public static PetMinuteEvents AddLevelMinutes(PetRecord pet,
            int minutes, int ceiling, PetCatalog catalog)
        {
            PetMinuteEvents events = PetMinuteEvents.None;
            pet.LevelMinutes += minutes;
            // One call can climb several levels when enough minutes arrive at once.
            while (pet.Level < ceiling && pet.LevelMinutes >= MinutesForNextLevel(pet.Level))
            {
                pet.LevelMinutes -= MinutesForNextLevel(pet.Level);
                pet.Level++;
                events |= PetMinuteEvents.LevelUp;
                // Skills are checked after each single level, so passing through a skill's
                // NeedLevel teaches it on the way.
                if (LearnAuto(pet, catalog).Count > 0)
                {
                    events |= PetMinuteEvents.Learned;
                }
            }
            if (pet.Level >= ceiling)
            {
                // Leftover minutes are discarded at the ceiling, so raising the ceiling later
                // starts the next level from 0.
                pet.LevelMinutes = 0;           // no saving past the cap
            }
            return events;
        }

        /// <summary>
        /// Example: 25 fighting points at 10 per evolve point gives 2, capped at MaxEvolvePoints.
        /// Max(1, …) keeps a per-point rule of 0 from dividing by zero.
        /// </summary>
        public static int EvolvePoints(PetRecord pet, PetRules rules)
        {
            return Math.Min(rules.MaxEvolvePoints,
                pet.FightPoints / Math.Max(1, rules.FightPointsPerEvolvePoint));
        }

        /// <summary>
        /// Points already spent are AbilityTotal. The result is never negative, even when more
        /// points are spent than earned.
        /// </summary>
        public static int FreePoints(PetRecord pet, PetRules rules)
        {
            return Math.Max(0, EvolvePoints(pet, rules) - pet.AbilityTotal);
        }

        /// <summary>
        /// A child may grow up once it has the growth points and has not
        /// fainted.
        /// </summary>
        public static bool CanEvolve(PetRecord pet, PetRules rules)
        {
            return pet.Stage == PetStage.Child && !pet.Fainted
                && pet.GrowthPoints >= rules.GrowthPointsToEvolve;
        }

        /// <summary>
        /// The checks run in this order: egg, fainted, not hungry, then the stage's own food rules.
        /// Only a result of Ok changes the pet.
        /// </summary>
        public static PetFeedResult Feed(PetRecord pet, PetFood food,
            PetRules rules)
        {
            if (pet.IsEgg)
            {
                return PetFeedResult.Egg;
            }
            if (pet.Fainted)
            {
                return PetFeedResult.Fainted;
            }
            // Worked bands for FeedMax 100: twoThirds 66, half 50, third 33, sixth 16.
            int full = rules.FeedMax;           // integer thirds:
            int twoThirds = full * 2 / 3;
            int half = full / 2;
            int third = full / 3;
            int sixth = full / 6;
            int feeding = pet.Feeding;
            // Anything strictly above two thirds refuses all food. Exactly two thirds is still
            // hungry, so a later feed lands in the above-half band.
            if (feeding > twoThirds)
            {
                return PetFeedResult.NotHungry;
            }
            if (pet.Stage == PetStage.Child)
            {
                if (food == PetFood.Essence)
                {
                    return PetFeedResult.WrongFood;
                }
                bool growth = food == PetFood.Growth;
                // Between half and two thirds a child takes only growth food. That food fills it
                // completely and adds one growth point, which never goes past
                // GrowthPointsToEvolve.
                if (feeding > half)
                {
                    if (!growth)
                    {
                        return PetFeedResult.NeedGrowthFood;
                    }
                    pet.Feeding = full;
                    pet.GrowthPoints = Math.Min(rules.GrowthPointsToEvolve,
                        pet.GrowthPoints + 1);
                }
                else if (feeding > third)
                {
                    pet.Feeding = twoThirds;                    // Growth or not
                }
                else if (feeding > sixth)
                {
                    // Growth food moves the child up a band; any other food only reaches a third.
                    pet.Feeding = growth ? twoThirds : third;
                }
                else
                {
                    pet.Feeding = growth ? half : third;
                }
                return PetFeedResult.Ok;
            }
            // An adult eats only essence. Each successful adult feed adds one fighting point.
            if (food != PetFood.Essence)
            {
                return PetFeedResult.WrongFood;
            }
            if (feeding > half)
            {
                pet.Feeding = full;
            }
            else if (feeding > third)
            {
                pet.Feeding = twoThirds;
            }
            else if (feeding > sixth)
            {
                pet.Feeding = half;
            }
            else
            {
                pet.Feeding = third;
            }
            pet.FightPoints++;
            return PetFeedResult.Ok;
        }

        /// <summary>The feeding below which a carried pet is fed without asking.</summary>
        public static int AutoFeedBelow(PetRules rules)
        {
            // With FeedMax 100, a carried pet is fed without asking once feeding drops below 20.
            return rules.FeedMax / 5;
        }

        /// <summary>
        /// True while a carried pet that is neither an egg nor fainted is
        /// hungry enough to be fed without asking.
        /// </summary>
        public static bool WantsAutoFeed(PetRecord pet, PetRules rules)
        {
            return pet.Carried && !pet.IsEgg && !pet.Fainted
                && pet.Feeding < AutoFeedBelow(rules);
        }

        /// <summary>A pet that starts grown, at level 1.</summary>
        public static PetRecord NewAdult(byte species, int quality, PetCatalog catalog)
        {
            // A negative quality is stored as 0.
            PetRecord pet = new PetRecord(){
                Species = species, Quality = (byte)Math.Max(0, quality),
                Stage = PetStage.Adult, Level = 1,
                Feeding = catalog.Rules.EvolveFeeding };
            // LearnAuto only teaches adults, which is why the stage is set first.
            LearnAuto(pet, catalog);
            return pet;
        }

        /// <summary>
        /// Turns every pet in the book that is not grown into a level-1
        /// adult, put away; says whether any pet changed.
        /// </summary>
        public static bool Normalize(PetBook book, PetCatalog catalog)
        {
            bool changed = false;
            foreach (PetRecord pet in book.All)
            {
                // Eggs and children are both turned into level-1 adults.
                if (pet.Stage != PetStage.Adult)
                {
                    pet.Stage = PetStage.Adult;
                    pet.Level = 1;
                    pet.LevelMinutes = 0;
                    pet.GrowthPoints = 0;
                    pet.HatchMinutes = 0;
                    pet.Feeding = catalog.Rules.EvolveFeeding;
                    // The changed pet is put away, so it must be carried again before Minute ticks
                    // it.
                    pet.Carried = false;
                    LearnAuto(pet, catalog);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>Brings a fainted pet back with the revive feeding.</summary>
        public static bool Revive(PetRecord pet, PetRules rules)
        {
            if (!pet.Fainted)
            {
                return false;
            }
            // HealthyMinutes restarts, so a revived pet builds toward its next fighting point from
            // zero.
            pet.Feeding = rules.ReviveFeeding;
            pet.HealthyMinutes = 0;
            return true;
        }

        /// <summary>Grows a child into a level-1 adult and teaches it what it can learn.</summary>
        public static bool Evolve(PetRecord pet, PetRules rules, PetCatalog catalog)
        {
            if (!CanEvolve(pet, rules))
            {
                return false;
            }
            // Growing up restarts the level clock. LearnAuto runs after Stage changes because it
            // teaches adults only.
            pet.Stage = PetStage.Adult;
            pet.Level = 1;
            pet.LevelMinutes = 0;
            pet.Feeding = rules.EvolveFeeding;
            pet.GrowthPoints = 0;
            pet.HealthyMinutes = 0;
            LearnAuto(pet, catalog);
            return true;
        }

        /// <summary>
        /// Spends one free point on one ability. Only adults can do this, a free point must be
        /// left, and the ability must be below AbilityMax.
        /// </summary>
        public static bool AddPoint(PetRecord pet, PetAbility ability, PetRules rules)
        {
            if (pet.Stage != PetStage.Adult)
            {
                return false;
            }
            if (FreePoints(pet, rules) <= 0)
            {
                return false;
            }
            int value = pet.Ability(ability);
            if (value >= rules.AbilityMax)
            {
                return false;
            }
            pet.SetAbility(ability, value + 1);
            return true;
        }

        /// <summary>Gives every teaching point back. Skills and levels stay.</summary>
        public static bool ResetPoints(PetRecord pet)
        {
            // Returns false when no points are spent, so the caller can tell that nothing changed.
            if (pet.AbilityTotal == 0)
            {
                return false;
            }
            pet.Rage = 0;
            pet.Wit = 0;
            pet.Agile = 0;
            return true;
        }

        /// <summary>
        /// One minute for one pet. The order matters: an egg hatches, a fainted pet is put away,
        /// feeding decays, and only a healthy adult then gains fighting points and level minutes.
        /// </summary>
        public static PetMinuteEvents Minute(PetRecord pet, int ownerLevel,
            int levelCap, PetRules rules, PetCatalog catalog)
        {
            if (!pet.Carried)
            {
                return PetMinuteEvents.None;
            }
            if (pet.IsEgg)
            {
                // HatchMinutes is not reset on hatching. The egg hatches on the minute the count
                // reaches rules.HatchMinutes.
                pet.HatchMinutes++;
                if (pet.HatchMinutes < rules.HatchMinutes)
                {
                    return PetMinuteEvents.None;
                }
                pet.Stage = PetStage.Child;
                pet.Level = 1;
                pet.Feeding = rules.HatchFeeding;
                return PetMinuteEvents.Hatched;
            }
            if (pet.Fainted)
            {
                // Once it is put away, later minutes return None until the pet is carried again.
                pet.Carried = false;                // it walks back out
                return PetMinuteEvents.Fainted;
            }
            PetMinuteEvents events = PetMinuteEvents.None;
            // Decay comes first, so a pet at low feeding can faint this minute before earning
            // anything.
            pet.Feeding = Math.Max(0, pet.Feeding - rules.FeedDecayPerMinute);
            if (pet.Feeding <= 0)
            {
                pet.Carried = false;                // 0 = fainted
                pet.HealthyMinutes = 0;
                return PetMinuteEvents.Fainted;
            }
            // Children only get hungry. They gain no fighting points and no level minutes.
            if (pet.Stage != PetStage.Adult)
            {
                return events;
            }
            // Any minute at or below HealthyAbove breaks the healthy run back to 0.
            if (pet.Feeding > rules.HealthyAbove)   // fighting points for being well
            {
                pet.HealthyMinutes++;
                if (pet.HealthyMinutes >= rules.HealthyMinutesPerFightPoint)
                {
                    pet.HealthyMinutes = 0;
                    pet.FightPoints++;
                    events |= PetMinuteEvents.FightPoint;
                }
            }
            else
            {
                pet.HealthyMinutes = 0;
            }
            // Level minutes are earned whether or not the pet counted as healthy this minute.
            return events | AddLevelMinutes(pet,
                LevelMinutesPerMinute(pet, catalog),
                LevelCeiling(ownerLevel, levelCap), catalog);
        }

        /// <summary>
        /// Teaches, in table order, every non-book skill the pet's level
        /// allows; a step of a skill is only learned right after the one
        /// before it.
        /// </summary>
        public static List<ushort> LearnAuto(PetRecord pet, PetCatalog catalog)
        {
            List<ushort> learned = new List<ushort>();
            if (pet.Stage != PetStage.Adult || catalog == null)
            {
                return learned;
            }
            // Steps of one line must appear in rising level order in the table. A step listed
            // before its predecessor is skipped in this pass and learned on a later call.
            foreach (PetSkillDefinition skill in catalog.SkillsOf(pet.Species))
            {
                // Book skills are never taught here. They go through NextBookSkill and Learn.
                if (skill.Book || skill.NeedLevel > pet.Level)
                {
                    continue;
                }
                if (TryLearn(pet, skill, catalog))
                {
                    learned.Add(skill.Id);
                }
            }
            return learned;
        }

        /// <summary>The first book skill the pet could learn now, or 0 for none.</summary>
        public static ushort NextBookSkill(PetRecord pet, PetCatalog catalog)
        {
            if (pet.Stage != PetStage.Adult || catalog == null)
            {
                return 0;
            }
            foreach (PetSkillDefinition skill in catalog.SkillsOf(pet.Species))
            {
                if (!skill.Book || skill.NeedLevel > pet.Level)
                {
                    continue;
                }
                if (CanLearn(pet, skill, catalog))
                {
                    return skill.Id;
                }
            }
            return 0;
        }

        /// <summary>
        /// Teaches one chosen skill, book or not. The skill must belong to the species' skill
        /// species, be allowed by the pet's level, and be the next step of its line.
        /// </summary>
        public static bool Learn(PetRecord pet, ushort skillId, PetCatalog catalog)
        {
            PetSkillDefinition skill;
            return catalog != null
                && catalog.TryGetSkill(skillId, out skill)
                && skill.Species == catalog.SkillSpecies(pet.Species)
                && skill.NeedLevel <= pet.Level
                && TryLearn(pet, skill, catalog);
        }

        private static bool CanLearn(PetRecord pet, PetSkillDefinition skill,
            PetCatalog catalog)
        {
            int ignored;
            return OwnedLevel(pet, skill, catalog, out ignored)
                == skill.Level - 1;
        }

        private static bool TryLearn(PetRecord pet, PetSkillDefinition skill,
            PetCatalog catalog)
        {
            int index;
            int owned = OwnedLevel(pet, skill, catalog, out index);
            // Example: owning step 2 of a line allows learning step 3 only. Owning nothing allows
            // step 1 only.
            if (owned != skill.Level - 1)
            {
                return false;                       // already there, or a gap before it
            }
            if (index >= 0)
            {
                // The new step replaces the old one in its slot, so a line always takes one slot.
                pet.Skills[index] = skill.Id;       // the next step of one it owns
            }
            else
            {
                pet.Skills.Add(skill.Id);
            }
            return true;
        }

        /// <summary>
        /// The owned level of the skill's line and the slot it sits in;
        /// 0 and -1 when no part of the line is owned.
        /// </summary>
        private static int OwnedLevel(PetRecord pet, PetSkillDefinition skill,
            PetCatalog catalog, out int index)
        {
            for (int i = 0; i < pet.Skills.Count; i++)
            {
                PetSkillDefinition owned;
                if (!catalog.TryGetSkill(pet.Skills[i], out owned))
                {
                    continue;                       // not in this build's table
                }
                // A line is recognised by species and name, not by id. The first matching slot
                // wins.
                if (owned.Species != skill.Species || owned.Name != skill.Name)
                {
                    continue;
                }
                index = i;
                return owned.Level;
            }
            index = -1;
            return 0;
        }

        /// <summary>
        /// A quality's percent at level 1 is its first figure; at the cap
        /// its second; linear in between, with the level held to the cap.
        /// </summary>
        public static double DamagePercent(PetCatalog catalog, int quality,
            int level, int levelCap)
        {
            PetQualityRule rule = catalog.Quality(quality);
            // The cap is held to at least 2 so the divisor is never 0. Example: cap 50, level 25,
            // first 10, at cap 30 gives 10 + 20 × 24/49 ≈ 19.8.
            int cap = Math.Max(2, levelCap);
            double fraction = (double)(Math.Max(1, Math.Min(cap, level)) - 1)
                / (double)(cap - 1);
            return rule.PercentAtFirst
                + (rule.PercentAtCap - rule.PercentAtFirst) * fraction;
        }

        /// <summary>The factor of the first hunger step the feeding is above; 0 below all.</summary>
        public static double HungerFactor(PetRules rules, int feeding)
        {
            // The first matching step wins, in the order rules.Hunger yields them. Steps must come
            // highest key first, or a low step would shadow a higher one.
            foreach (KeyValuePair<int, double> step in rules.Hunger)
            {
                if (feeding > step.Key)
                {
                    return step.Value;
                }
            }
            return 0;
        }

        /// <summary>
        /// Owner attack x quality percent x hunger x rage x the claws of
        /// the pet's equipment.
        /// </summary>
        public static double Attack(PetCatalog catalog, PetRecord pet,
            double ownerAttack, int levelCap, double clawPercent)
        {
            PetRules rules = catalog.Rules;
            double percent = DamagePercent(catalog, pet.Quality, pet.Level,
                levelCap);
            double hunger = HungerFactor(rules, pet.Feeding);
            // With RagePercent 2 and Rage 10 the factor is 1.2.
            double rage = 1 + pet.Rage * rules.RagePercent / 100d;
            // Example: attack 1000, percent 20, hunger 1, rage 1.2 and claws 10 give 1000 × 0.2 ×
            // 1 × 1.2 × 1.1 = 264.
            return ownerAttack * percent / 100 * hunger * rage
                * (1 + clawPercent / 100);
        }

        /// <summary>The skill power multiplier the pet's wit gives.</summary>
        public static double SkillPower(PetRules rules, PetRecord pet)
        {
            return 1 + pet.Wit * rules.WitPercent / 100d;
        }

        /// <summary>
        /// Agile shortens the pet's skill time. Never drops below a tenth.
        /// </summary>
        public static double AgileFactor(PetRules rules, PetRecord pet)
        {
            // With AgilePercent 3 and Agile 40 the factor would be -0.2, so it is held at 0.1.
            return Math.Max(0.1, 1 - pet.Agile * rules.AgilePercent / 100d);
        }

        /// <summary>
        /// The product of the pet's passive skills' multipliers on one
        /// stat, read for the given class. 1 for none.
        /// </summary>
        public static double PassiveMultiplier(PetRecord pet, PetCatalog catalog,
            string stat, string baseClassKey = null)
        {
            // Multipliers compound: two passives of 1.1 each give 1.21.
            double multiply = 1;
            for (int i = 0; i < pet.Skills.Count; i++)
            {
                PetSkillDefinition skill;
                if (catalog.TryGetSkill(pet.Skills[i], out skill)
                    && skill.Kind == PetSkillKind.Passive
                    && skill.StatFor(baseClassKey) == stat)
                {
                    multiply *= skill.Multiply;
                }
            }
            return multiply;
        }

        /// <summary>
        /// Every main attribute raised by the fighting pet's quality
        /// bonus, plus what its four equipped items give.
        /// </summary>
        public static Attributes OwnerBonus(PetBook book, PetCatalog catalog,
            GoodsCatalog goods)
        {
            if (catalog == null || book == null)
            {
                return Attributes.Zero;
            }
            PetRecord pet = book.Fighter;
            if (pet == null)
            {
                return Attributes.Zero;
            }
            // The quality's flat bonus goes to all six attributes alike.
            int flat = catalog.Quality(pet.Quality).AttributeBonus;
            Attributes bonus = new Attributes(flat, flat, flat, flat, flat, flat);
            if (goods != null)
            {
                // Empty slots (id 0), unknown ids and items without a pet use add nothing.
                for (int slot = 0; slot < 4; slot++)
                {
                    GoodsDefinition item;
                    if (pet.Equip[slot] != 0
                        && goods.TryGetById(pet.Equip[slot], out item)
                        && item.Use != null && item.Use.Pet != null)
                    {
                        bonus += item.Use.Pet.Attributes;
                    }
                }
            }
            return bonus;
        }

        /// <summary>The claw percents of the pet's four equipped items, added up.</summary>
        public static double ClawPercent(PetRecord pet, GoodsCatalog goods)
        {
            if (goods == null || pet == null)
            {
                return 0;
            }
            double percent = 0;
            for (int slot = 0; slot < 4; slot++)
            {
                GoodsDefinition item;
                if (pet.Equip[slot] != 0
                    && goods.TryGetById(pet.Equip[slot], out item)
                    && item.Use != null && item.Use.Pet != null)
                {
                    percent += item.Use.Pet.ClawPercent;
                }
            }
            return percent;
        }

        /// <summary>A pet is the name she was given, or the species'.</summary>
        public static string DisplayName(PetRecord pet, PetCatalog catalog)
        {
            if (!string.IsNullOrEmpty(pet.Name))
            {
                return pet.Name;
            }
            PetSpecies species;
            return catalog != null && catalog.TryGetSpecies(pet.Species, out species)
                ? species.Name : "Pet";
        }

        /// <summary>
        /// The pet-name shape: 2 to NameMaxLength characters, letters and
        /// digits, single spaces between words and none at either end.
        /// </summary>
        public static bool ValidName(string name)
        {
            if (name == null)
            {
                return false;
            }
            if (name.Length < NameMinLength || name.Length > NameMaxLength)
            {
                return false;
            }
            // Ruling out a leading space also makes name[i - 1] below safe, since index 0 is never
            // a space.
            if (name[0] == ' ' || name[name.Length - 1] == ' ')
            {
                return false;                       // "PURSE " is not a pet's name
            }
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == ' ')
                {
                    if (name[i - 1] == ' ')
                    {
                        return false;
                    }
                    continue;
                }
                // Any Unicode letter or digit passes. Length counts UTF-16 units, not visible
                // characters.
                if (!char.IsLetterOrDigit(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>What is drawn: the egg's, the child's, the grown one's.</summary>
        public static ushort Sprite(PetRecord pet, PetCatalog catalog)
        {
            PetSpecies species;
            // An egg, an unknown species or a missing catalog all draw sprite 0.
            if (pet == null || pet.IsEgg || catalog == null
                || !catalog.TryGetSpecies(pet.Species, out species))
            {
                return 0;
            }
            return pet.Stage == PetStage.Adult ? species.AdultSprite : species.ChildSprite;
        }
    }
}
