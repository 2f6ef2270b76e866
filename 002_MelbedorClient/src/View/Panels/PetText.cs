/*
 * Builds the localized display text for pets: quality names, growth stage, names, food and ability
 * labels, skill descriptions, rejection reasons and event notices. Each label passes through Loc.T
 * or Loc.N, and numbers go through Fmt, which writes a comma as the decimal separator. Skill
 * starts every description with the skill name and level, then adds parts that depend on the skill
 * kind; passive skills are described through Stat, ClassStatsNote and Percent. The class keeps no
 * state of its own. PetCatalog and IdCatalog are read only when they are loaded; otherwise the
 * code falls back to null or to the raw key.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Pets;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Ids;

namespace Melbedor.Client.View.Panels
{
    // Chữ hiển thị liên quan tới vật nuôi.
    public static class PetText
    {
        /// <summary>
        /// The order of entries is the quality index: Quality(int) picks from this array by
        /// position, so pet.Quality 0 maps to the first entry and 5 to the last.
        /// </summary>
        public static readonly string[] QualityNamesVi =
        {
            Loc.N("Phổ Thông"),  Loc.N("Ưu Tú"), Loc.N("Tinh Xảo"),
            Loc.N("Sử Thi"), Loc.N("Hoàng Kim"), Loc.N("Truyền Thuyết")
        };

        /// <summary>
        /// Each read calls Loc.Array again, so Quality below builds the array twice per call, once
        /// for Length and once for the lookup.
        /// </summary>
        public static string[] QualityNames { get { return Loc.Array(QualityNamesVi); } }
        public static string Quality(int index)
        {
            // The index is clamped into [0, Length-1]; with six entries, -2 gives the first name
            // and 9 gives the last, so a bad quality value never throws.
            return QualityNames[Math.Max(0, Math.Min(QualityNames.Length - 1, index))];
        }

        public static string Stage(PetRecord pet)
        {
            // Egg is checked before Fainted, so a fainted egg still reads as an egg; Stage is only
            // consulted when neither flag is set.
            if (pet.IsEgg)
                return Loc.T("Trứng");
            if (pet.Fainted)
                return Loc.T("Ngất");
            return pet.Stage == PetStage.Battle ? Loc.T("Pet chiến") : Loc.T("Pet con");
        }

        public static string Name(PetRecord pet)
        {
            // A null pet yields an empty string rather than an exception.
            if (pet == null)
                return "";
            if (pet.IsEgg)
                return Loc.T("Trứng ") + Quality(pet.Quality);
            // When the catalog is not loaded, DisplayName receives null and must produce a name
            // without it.
            return PetLogic.DisplayName(pet, PetCatalog.IsLoaded ? PetCatalog.Current : null);
        }

        public static string FoodName(PetFood food)
        {
            switch (food)
            {
                case PetFood.Regular: return Loc.T("Thức Ăn Thường");
                case PetFood.Growth: return Loc.T("Thức Ăn Tăng Trưởng");
                // Every food other than Regular and Growth, including unlisted enum values, gets
                // this third label.
                default: return Loc.T("Đại Địa Tinh Hoa");
            }
        }

        public static string AbilityName(PetAbility ability)
        {
            switch (ability)
            {
                case PetAbility.Rage: return Loc.T("Nộ");
                case PetAbility.Wit: return Loc.T("Trí");
                // Every ability other than Rage and Wit gets this third label.
                default: return Loc.T("Mẫn");
            }
        }

        // Hiệu quả theo số điểm
        // (Nộ = sức đánh, Trí = sức kỹ năng, Mẫn = nhịp đánh/hồi chiêu).
        public static string AbilityEffect(PetAbility ability, int points, PetRules rules)
        {
            switch (ability)
            {
                case PetAbility.Rage:
                    // The shown value is points times the per-point percent from the rules; for
                    // example, 3 points with RagePercent 2.5 gives "+7,5".
                    return "+" + Fmt(points * rules.RagePercent) + Loc.T("% sức đánh");
                case PetAbility.Wit:
                    return "+" + Fmt(points * rules.WitPercent) + Loc.T("% sức kỹ năng");
                default:
                    // Agile uses a minus sign because the points shorten the attack interval and
                    // cooldown instead of adding power.
                    return "−" + Fmt(points * rules.AgilePercent) + Loc.T("% nhịp đánh, hồi chiêu");
            }
        }

        public static string Power(PetQualityRule quality)
        {
            // Shows the attack share from level 1 to the level cap, both through Fmt;
            // AttributeBonus is appended as is, without Fmt.
            return Loc.T("Đánh ") + Fmt(quality.PercentAtFirst) + Loc.T("% (cấp 1) tới ")
                + Fmt(quality.PercentAtCap) + Loc.T("% (cấp trần) công của chủ. Mang theo: +")
                + quality.AttributeBonus + Loc.T(" mọi thuộc tính.");
        }

        public static string Skill(PetSkillDefinition skill, PetRules rules)
        {
            // Every branch below starts with this "name level" head.
            string head = skill.Name + " " + skill.Level;
            switch (skill.Kind)
            {
                case PetSkillKind.Button:
                    // The area part appears only when Radius is above 0, and the flat bonus only
                    // when Value is above 0.
                    return head + Loc.T(": đòn") + (skill.Radius > 0
                        ? Loc.T(" vùng ") + Fmt(skill.Radius) + Loc.T(" ô") : "")
                        + " ×" + Fmt(skill.Multiply)
                        + (skill.Value > 0 ? " +" + skill.Value : "")
                        + Loc.T(" · hồi ") + Fmt(skill.CooldownSeconds) + "s";
                case PetSkillKind.FadeSingle:
                    // Value is a percent added on top of 1; Value 35 is shown as ×1,35.
                    return head + Loc.T(": phép ") + Element(skill.Element)
                        + " ×" + Fmt(1.0 + skill.Value / 100.0)
                        + Loc.T(" · hồi ") + Fmt(skill.CooldownSeconds) + "s";
                case PetSkillKind.FadeArea:
                    return head + Loc.T(": phép ") + Element(skill.Element)
                        + Loc.T(" vùng ") + Fmt(skill.Radius) + Loc.T(" ô ×")
                        + Fmt(1.0 + skill.Value / 100.0)
                        + Loc.T(" · hồi ") + Fmt(skill.CooldownSeconds) + "s";
                case PetSkillKind.HealHp:
                    // The healing percent is Value divided by the divisor from the rules, so the
                    // same skill value can be rescaled without changing the skill data.
                    return head + Loc.T(": hồi ") + Fmt(skill.Value / rules.HealHpDivisor)
                        + Loc.T("% máu chủ · hồi ") + Fmt(skill.CooldownSeconds) + "s";
                case PetSkillKind.HealMp:
                    return head + Loc.T(": hồi ") + Fmt(skill.Value / rules.HealMpDivisor)
                        + Loc.T("% mana chủ · hồi ") + Fmt(skill.CooldownSeconds) + "s";
                default:
                    // Any kind not listed above is described as a passive stat skill.
                    return head + Loc.T(" (bị động): ") + Stat(skill.Stat)
                        + ClassStatsNote(skill) + " " + Percent(skill);
            }
        }

        // "+xx%" hoặc "nhanh hơn xx%" với nhịp đánh (Multiply nhỏ hơn thì đánh liên tục hơn).
        private static string Percent(PetSkillDefinition skill)
        {
            // Multiply is a factor around 1; 1.15 gives +15 and 0.8 gives -20.
            double percent = (skill.Multiply - 1.0) * 100.0;
            // For AttackInterval a factor below 1 means faster attacks, so the sign is flipped:
            // Multiply 0.8 shows as 20% faster.
            if (skill.Stat == "AttackInterval")
                return Loc.T("nhanh hơn ") + Fmt(-percent) + "%";
            return (percent >= 0 ? "+" : "") + Fmt(percent) + "%";
        }

        // Chỉ số theo từng hệ nhân vật gốc: "(Hệ: chỉ số, ...)".
        private static string ClassStatsNote(PetSkillDefinition skill)
        {
            // With no per-class rows, nothing is appended, not even empty parentheses.
            if (skill.ClassStats.Count == 0)
                return "";
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, string> row in skill.ClassStats)
            {
                string baseClassName = row.Key;
                IdEntry<BaseClassId> classEntry;
                // The key is replaced by the catalog display name only when the catalog is loaded
                // and knows the key; otherwise the raw key is shown.
                if (IdCatalog.IsLoaded && IdCatalog.Current.BaseClasses.TryByKey(row.Key, out classEntry))
                    baseClassName = classEntry.DisplayName;
                parts.Add(baseClassName + ": " + Stat(row.Value));
            }
            // With two rows the result looks like " (A: X, B: Y)", with a leading space so it can
            // follow the stat name directly.
            return " (" + String.Join(", ", parts.ToArray()) + ")";
        }

        // Tên hiển thị của chỉ số.
        private static string Stat(string stat)
        {
            switch (stat)
            {
                case "Strength": return Loc.T("Sức mạnh");
                case "Agility": return Loc.T("Nhanh nhẹn");
                case "Intelligence": return Loc.T("Trí tuệ");
                case "Spirit": return Loc.T("Tinh thần");
                case "Luck": return Loc.T("May mắn");
                case "MaxMp": return Loc.T("Mana tối đa");
                case "Hit": return Loc.T("Chính xác");
                case "PhysicalCrit": return Loc.T("Chí mạng");
                case "MagicCrit": return Loc.T("Chí mạng phép");
                case "PhysicalAttack": return Loc.T("Công vật lý");
                case "MagicAttack": return Loc.T("Công phép");
                case "AttackInterval": return Loc.T("Đánh");
                // Unknown stat keys are shown unchanged.
                default: return stat;
            }
        }

        // Thuộc tính kỹ năng phép của pet.
        private static string Element(string element)
        {
            switch (element)
            {
                case "Holy": return Loc.T("Thánh");
                case "Shadow": return Loc.T("Ám");
                case "Ice": return Loc.T("Băng");
                case "Fire": return Loc.T("Hoả");
                case "Nature": return Loc.T("Thổ");
                // Unknown elements yield an empty string.
                default: return "";
            }
        }

        private static string Fmt(double value)
        {
            // Rounds to two decimals, and "0.##" drops trailing zeros, so 2.0 gives "2" and 0.3333
            // gives "0,33". Invariant culture fixes the separator as '.' before it is replaced by
            // ','. The format has no thousands separator, so only the decimal point is changed.
            return Math.Round(value, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
        }

        public static string Rejection(PetRejection rejection)
        {
            switch (rejection)
            {
                // None maps to empty text, so there is no message when nothing was rejected.
                case PetRejection.None: return "";
                case PetRejection.NotFound: return Loc.T("Không còn con pet dị thú.");
                case PetRejection.RosterFull: return Loc.T("Sổ dị thú đã đầy.");
                case PetRejection.CarryFull: return Loc.T("Hai ô mang theo đã đầy — thu về một con (hay một trứng) trước.");
                case PetRejection.Fainted: return Loc.T("dị thú đang ngất vì đói — dùng Cuộn Phục Sinh Dị Thú.");
                case PetRejection.NotHungry: return Loc.T("dị thú đang no (trên 200) — chưa ăn được.");
                case PetRejection.WrongFood: return Loc.T("dị thú con ăn Thức Ăn Thường / Tăng Trưởng; dị thú chiến chỉ ăn Đại Địa Tinh Hoa.");
                case PetRejection.NeedGrowthFood: return Loc.T("dị thú con no 151–200 chỉ ăn Thức Ăn Tăng Trưởng.");
                case PetRejection.Egg: return Loc.T("Trứng chưa nở.");
                case PetRejection.NotAdult: return Loc.T("Chỉ dị thú chiến mới làm được việc này.");
                case PetRejection.CannotEvolve: return Loc.T("Chưa đủ 3 điểm tăng trưởng để tiến hoá.");
                case PetRejection.NoPoints: return Loc.T("Hết điểm tiến hoá — cho dị thú ăn Đại Địa Tinh Hoa và giữ no để tích điểm chiến đấu.");
                case PetRejection.AbilityFull: return Loc.T("Ô năng lực này đã đầy.");
                case PetRejection.NothingToReset: return Loc.T("Chưa cộng điểm nào để tẩy.");
                case PetRejection.NoBookSkill: return Loc.T("dị thú chưa có kỹ năng nào học được bằng sách lúc này (sách còn nguyên).");
                case PetRejection.LevelTooLow: return Loc.T("dị thú chưa đủ cấp mặc món này.");
                case PetRejection.BagFull: return Loc.T("Túi đầy.");
                case PetRejection.WrongItem: return Loc.T("Món ấy không dùng được cho việc này.");
                case PetRejection.BadName: return Loc.T("Tên dị thú 2–12 ký tự, chỉ chữ, số và dấu cách.");
                case PetRejection.HasEquipment: return Loc.T("Tháo hết đồ của dị thú trước khi thả.");
                case PetRejection.NotFainted: return Loc.T("dị thú không ngất — chưa cần phục sinh.");
                case PetRejection.Dead: return Loc.T("Đang nằm xuống thì không làm được.");
                case PetRejection.LevelCapped: return Loc.T("Dị thú đã bằng cấp của chủ — Linh Đan còn nguyên.");
                // Any rejection not listed above gets a generic message.
                default: return Loc.T("Không làm được.");
            }
        }

        // Thông báo sự kiện của vật nuôi.
        public static string Notice(PetNotice notice, PetRecord pet)
        {
            // A null pet falls back to a generic label instead of calling Name.
            string name = pet == null ? Loc.T("Dị Thú") : Name(pet);
            switch (notice)
            {
                case PetNotice.Hatched: return Loc.T("Trứng đã nở: ") + name + "!";
                case PetNotice.Fainted: return name + Loc.T(" đói ngất và về sổ — dùng Cuộn Phục Sinh Dị Thú.");
                // A null pet reports level 0 rather than throwing.
                case PetNotice.LevelUp: return name + Loc.T(" lên cấp ") + (pet == null ? 0 : pet.Level) + ".";
                case PetNotice.Learned: return name + Loc.T(" vừa học kỹ năng mới.");
                case PetNotice.Evolved: return name + Loc.T(" đã tiến hoá thành dị thú chiến!");
                case PetNotice.Obtained: return Loc.T("Đã thêm một trứng dị thú vào sổ — mở bảng Dị Thú (bảng nhân vật → Dị Thú).");
                case PetNotice.AutoFed: return name + Loc.T(" đói nên tự ăn Đại Địa Tinh Hoa trong túi tới no (đặc quyền VIP).");
                case PetNotice.OutOfFood: return name + Loc.T(" đang đói mà túi hết Đại Địa Tinh Hoa — no về 0 sẽ ngất.");
                // Unknown notices produce empty text.
                default: return "";
            }
        }

    }
}
