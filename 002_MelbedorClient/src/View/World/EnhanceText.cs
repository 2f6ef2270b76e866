/*
 * Builds tooltip lines for an item's enhancement: a header with the rate, then each stat's gain
 * split into chipped, success and flash parts. AppendLines needs a mounted gem and a non-zero
 * rate, then Split.Of clamps the per-thousand shares. AddBonus or AddLinear computes a stat's
 * total gain, AddParts divides it, and Emit writes the parts grouped by gem level 3, 2 and 1.
 * Append copies only the text, and Gems and Percent format the hole list and the rate on their
 * own.
 */
using System;
using System.Collections.Generic;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Localization;
using UnityEngine;

namespace Melbedor.Client.View.World
{
    /// <summary>Dòng thông tin phụ ma trên đồ.</summary>
    public static class EnhanceText
    {
        /// <summary>Thêm dòng thông tin phụ ma của đồ vào sau các dòng cơ bản.</summary>
        public static void Append(ItemDetailPacket detail, bool isWeapon, List<string> lines, ItemDefinition armor = null, WeaponDefinition weapon = null)
        {
            if (lines == null) return;

            // Lines are built with their gem levels, and only the text is copied, in the same
            // order.
            List<Line> built = new List<Line>();
            AppendLines(detail, isWeapon, built, armor, weapon);
            for (int i = 0; i < built.Count; i++) lines.Add(built[i].Text);
        }

        /// <summary>Thêm dòng thông tin phụ ma của đồ, mỗi dòng kèm cấp đá dùng để tô màu.</summary>
        public static void AppendLines(ItemDetailPacket detail, bool isWeapon, List<Line> lines, ItemDefinition armor = null, WeaponDefinition weapon = null)
        {
            if (lines == null) return;

            // A hole of -1 counts as unmounted. At least one other value and a non-zero
            // EnhancePermille are needed before anything is written.
            sbyte[] holes = detail.Holes;
            int mounted = 0;
            if (holes != null)
            {
                for (int i = 0; i < holes.Length; i++)
                {
                    if (holes[i] != -1) mounted++;
                }
            }

            if (mounted <= 0 || detail.EnhancePermille <= 0) return;

            Split split = Split.Of(detail);
            // When no definition matches the item kind, only the header line is written.
            if (isWeapon && weapon != null) AppendWeaponBonus(weapon, split, lines);
            else if (!isWeapon && armor != null) AppendArmorBonus(armor, split, lines);
            else Add(lines, Header(detail.EnhancePermille), 0);
        }

        private static void AppendArmorBonus(ItemDefinition armor, Split split, List<Line> lines)
        {
            List<Bonus> bonuses = new List<Bonus>();
            AddBonus(bonuses, Loc.T("Thủ"), armor.Defense, split);
            AddBonus(bonuses, "HP", armor.Hp, split);
            AddBonus(bonuses, "MP", armor.Mp, split);
            AddAttributes(bonuses, armor.Bonus, armor.PhysicalCriticalLevel, armor.MagicCriticalLevel, split);
            AddBonus(bonuses, Loc.T("Chính xác"), armor.HitLevel, split);
            AddBonus(bonuses, Loc.T("Né"), armor.DuckLevel, split);
            MagicResistances resistances = armor.Resistances;
            AddBonus(bonuses, Loc.T("Kháng Thần Thánh"), resistances.Sanctity, split);
            AddBonus(bonuses, Loc.T("Kháng Ám Ảnh"), resistances.Umbra, split);
            AddBonus(bonuses, Loc.T("Kháng Băng"), resistances.Water, split);
            AddBonus(bonuses, Loc.T("Kháng Hoả"), resistances.Fire, split);
            AddBonus(bonuses, Loc.T("Kháng Thổ"), resistances.Soil, split);
            Emit(bonuses, lines, split.Total);
        }

        private static void Emit(List<Bonus> bonuses, List<Line> lines, ushort permille)
        {
            // The header carries gem 0. After it come every flash part (gem 3), then success (gem
            // 2), then chipped (gem 1), each group in the order bonuses were added, with zero
            // parts skipped.
            Add(lines, Header(permille), 0);

            for (int i = 0; i < bonuses.Count; i++)
            {
                if (bonuses[i].Flash > 0) Add(lines, bonuses[i].Name + " +" + bonuses[i].Flash.ToString(), 3);
            }

            for (int i = 0; i < bonuses.Count; i++)
            {
                if (bonuses[i].Success > 0) Add(lines, bonuses[i].Name + " +" + bonuses[i].Success.ToString(), 2);
            }

            for (int i = 0; i < bonuses.Count; i++)
            {
                if (bonuses[i].Chipped > 0) Add(lines, bonuses[i].Name + " +" + bonuses[i].Chipped.ToString(), 1);
            }
        }

        public static string Header(ushort permille) => Loc.T("Phụ ma tăng ") + Percent(permille);

        private static void AppendWeaponBonus(WeaponDefinition weapon, Split split, List<Line> lines)
        {
            List<Bonus> bonuses = new List<Bonus>();
            // Damage uses the integer mean of min and max, so 10 and 15 give 12, and gains
            // linearly rather than through EnhanceMath.
            AddLinear(bonuses, Loc.T("Sát thương"), (weapon.MinAttack + weapon.MaxAttack) / 2, split);
            AddLinear(bonuses, Loc.T("Sát thương phép"), (weapon.MagicMinDamage + weapon.MagicMaxDamage) / 2, split);
            AddAttributes(bonuses, weapon.Bonus, weapon.PhysicalCriticalLevel, weapon.MagicCriticalLevel, split);
            Emit(bonuses, lines, split.Total);
        }

        private static void AddAttributes(List<Bonus> bonuses, Attributes attributes, int physicalCritical, int magicCritical, Split split)
        {
            AddBonus(bonuses, Loc.T("Sức mạnh"), attributes.Strength, split);
            AddBonus(bonuses, Loc.T("Nhanh nhẹn"), attributes.Agility, split);
            AddBonus(bonuses, Loc.T("Thể lực"), attributes.Stamina, split);
            AddBonus(bonuses, Loc.T("Trí tuệ"), attributes.Intellect, split);
            AddBonus(bonuses, Loc.T("Tinh thần"), attributes.Spirit, split);
            AddBonus(bonuses, Loc.T("May mắn"), attributes.Lucky, split);
            AddBonus(bonuses, Loc.T("Chí mạng"), physicalCritical, split);
            AddBonus(bonuses, Loc.T("Chí mạng phép"), magicCritical, split);
        }

        private static void AddBonus(List<Bonus> bonuses, string name, int baseValue, Split split)
        {
            // Non-positive stats get no line. The gain is whatever EnhanceMath.Apply adds to the
            // base at the full rate.
            if (baseValue <= 0) return;

            int bonus = EnhanceMath.Apply(baseValue, split.All) - baseValue;
            AddParts(bonuses, name, baseValue, bonus, split);
        }

        private static void AddLinear(List<Bonus> bonuses, string name, int average, Split split)
        {
            if (average <= 0) return;
            // The gain is truncated, so an average of 100 at 0.125 gives 12.
            AddParts(bonuses, name, average, (int)(average * split.All), split);
        }

        private static void AddParts(List<Bonus> bonuses, string name, int baseValue, int total, Split split)
        {
            if (total <= 0) return;

            // Each share is taken from the base and capped by what is left of the total, and flash
            // takes the remainder. Base 100 with total 12, chipped 0.05 and success 0.04 gives
            // chipped 5, success 4 and flash 3.
            int chipped = Math.Min(total, (int)(baseValue * split.Chipped));
            int success = Math.Min(total - chipped, (int)(baseValue * split.Success));
            bonuses.Add(new Bonus { Name = name, Chipped = chipped, Success = success, Flash = total - chipped - success });
        }

        /// <summary>Một dòng hiển thị kèm cấp đá dùng để tô màu, 0 với dòng tiêu đề.</summary>
        public struct Line
        {
            public string Text;
            /// <summary>
            /// Gem is 0 for the header and 1 to 3 for chipped, success and flash parts, the levels
            /// GemName names.
            /// </summary>
            public sbyte Gem;
        }

        private static void Add(List<Line> lines, string text, sbyte gem) => lines.Add(new Line { Text = text, Gem = gem });

        /// <summary>Trả về dòng hiển thị các lỗ đá trên đồ hoặc <c>null</c> khi không có lỗ nào.</summary>
        public static string Gems(sbyte[] holes)
        {
            if (holes == null || holes.Length == 0) return null;

            string joined = "";
            bool mounted = false;
            for (int i = 0; i < holes.Length; i++)
            {
                // Only -1 is skipped, so level 0 is still listed. A list holding only -1 returns
                // null, like an empty one.
                if (holes[i] == -1) continue;
                mounted = true;
                if (joined.Length > 0) joined += " ";
                joined += GemName(holes[i]);
            }

            return mounted ? joined : null;
        }

        /// <summary>Tỉ lệ phụ ma đọc theo đơn vị phần nghìn, ví dụ 120 thành <c>12%</c> hoặc 125 thành <c>12,5%</c>.</summary>
        public static string Percent(ushort permille)
        {
            // The decimal mark is always a comma whatever the culture, so 7 gives 0,7%.
            int whole = permille / 10;
            int fraction = permille % 10;
            return fraction == 0 ? whole + "%" : whole + "," + fraction + "%";
        }

        private static string GemName(sbyte level)
        {
            if (level == 0) return Loc.T("[trống]");
            if (level == 1) return Loc.T("[mẻ]");
            if (level == 2) return Loc.T("[thường]");
            if (level == 3) return Loc.T("[lấp lánh]");
            // Levels outside 0 to 3 show a placeholder.
            return "[?]";
        }

        private struct Split
        {
            public ushort Total;
            public double All;
            public double Chipped;
            public double Success;

            public static Split Of(ItemDetailPacket detail)
            {
                int chipped = detail.ChippedPermille;
                int success = detail.SuccessPermille;
                // When the shares overrun the total, chipped is capped at it and success takes the
                // rest. Total 100 with 70 and 50 gives 70 and 30, and 120 and 10 gives 100 and 0.
                // Anything the two leave unused becomes flash.
                if (chipped + success > detail.EnhancePermille)
                {
                    chipped = Math.Min(chipped, detail.EnhancePermille);
                    success = detail.EnhancePermille - chipped;
                }

                // Shares are stored as fractions of one, so 125 becomes 0.125.
                return new Split { Total = detail.EnhancePermille, All = detail.EnhancePermille / 1000d, Chipped = chipped / 1000d, Success = success / 1000d };
            }
        }

        private struct Bonus
        {
            public string Name;
            /// <summary>
            /// The gain beyond the chipped and success shares, listed first with gem 3.
            /// </summary>
            public int Flash;
            public int Success;
            public int Chipped;
        }
    }
}
