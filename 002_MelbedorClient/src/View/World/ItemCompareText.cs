using System.Collections.Generic;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.World {

    /// <summary>
    /// So chỉ số của món định mặc với món đang mặc cùng loại.
    /// <see cref="Compare"/> nhận view đã giải xong của hai món.
    /// </summary>
    public static class ItemCompareText {

        /// <summary>Các dòng chỉ số khác nhau giữa hai món (mới trừ cũ).
        /// Khác loại hoặc không có định nghĩa thì trả danh sách rỗng.</summary>
        public static List<StatDelta> Compare(SlotView candidate, bool candidateHas, ItemDetailPacket candidateDetail, SlotView worn, bool wornHas, ItemDetailPacket wornDetail) {
            var result = new List<StatDelta>();
            // Only the kind is checked; different kinds give an empty list.
            if (candidate.Kind != worn.Kind) return result;

            var now = Stats(candidate, candidateHas, candidateDetail);
            var was = Stats(worn, wornHas, wornDetail);
            // If either item lacks a definition, nothing is shown rather than one side alone.
            if (now == null || was == null) return result;

            // Giữ thứ tự dòng của món mới, rồi thêm các dòng chỉ món đang
            // mặc có.
            var keys = new List<string>();
            // Keys are localized labels, so rows only match when both lists use the same Loc.T
            // strings.
            for (int i = 0; i < now.Count; i++) keys.Add(now[i].Key);
            for (int i = 0; i < was.Count; i++) if (!keys.Contains(was[i].Key)) keys.Add(was[i].Key);
            for (int i = 0; i < keys.Count; i++) {
                // A stat missing on one side counts as 0. Defense 30 against 25 gives +5, and a
                // stat only the worn item has shows as a loss.
                int delta = Value(now, keys[i]) - Value(was, keys[i]);
                // Equal stats produce no row.
                if (delta != 0) result.Add(new StatDelta { Label = keys[i], Delta = delta });
            }
            return result;
        }

        /// <summary>Dòng thay đổi bộ khi mặc món <paramref name="candidate"/>;
        /// null nếu món không thuộc bộ nào.</summary>
        public static string SetLine(SetCatalog sets, IEnumerable<WornPiece> worn, SlotView candidate, bool candidateBroken, out bool gain) {
            gain = false;
            WornPiece piece = SetText.PieceOf(candidate, candidateBroken);
            // A null SlotKey means the item is in no set, and gain stays false.
            if (piece.SlotKey == null) return null;
            return SetText.ChangeLine(sets, worn, piece, out gain);
        }

        /// <summary>Số có dấu; dấu trừ viết bằng ký tự "−".</summary>
        public static string Signed(int delta) {
            // This uses the U+2212 minus, not a hyphen. Zero comes out as "−0", which Compare
            // never produces.
            if (delta > 0) return "+" + delta;
            return "−" + (-delta);
        }

        /// <summary>Các dòng chỉ số của một món theo thứ tự trang chi tiết;
        /// null nếu không phải giáp/vũ khí hoặc thiếu định nghĩa.</summary>
        static List<KeyValuePair<string, int>> Stats(SlotView slot, bool has, ItemDetailPacket detail) {
            double modulus = Modulus(has, detail);
            var list = new List<KeyValuePair<string, int>>();

            if (slot.Kind == ItemKind.Armor) {
                ItemDefinition d = ItemStatsText.Armor(slot.Id);
                if (d == null) return null;
                Add(list, Loc.T("Phòng thủ"), d.Defense, modulus);
                Add(list, Loc.T("Kháng Thần Thánh"), d.Resistances.Sanctity, modulus);
                Add(list, Loc.T("Kháng Ám Ảnh"), d.Resistances.Umbra, modulus);
                Add(list, Loc.T("Kháng Băng"), d.Resistances.Water, modulus);
                Add(list, Loc.T("Kháng Hoả"), d.Resistances.Fire, modulus);
                Add(list, Loc.T("Kháng Thổ"), d.Resistances.Soil, modulus);
                Add(list, "HP", d.Hp, modulus);
                Add(list, "MP", d.Mp, modulus);
                AddAttributes(list, d.Strength, d.Agility, d.Stamina, d.Intellect, d.Spirit, d.Lucky, d.PhysicalCriticalLevel, d.MagicCriticalLevel, modulus);
                Add(list, Loc.T("Bậc chính xác"), d.HitLevel, modulus);
                Add(list, Loc.T("Bậc né"), d.DuckLevel, modulus);
                // Percent becomes per mille without enhancement, so 12.5% gives 125. Math.Round
                // sends halves to the even neighbour.
                Put(list, Loc.T("Sát thương vật lý (‰)"), (int)System.Math.Round(d.PhysicalDamagePercent * 10));
                Put(list, Loc.T("Sát thương phép (‰)"), (int)System.Math.Round(d.MagicDamagePercent * 10));
                return list;
            }

            if (slot.Kind == ItemKind.Weapon) {
                WeaponDefinition w = ItemStatsText.Weapon(slot.Id);
                if (w == null) return null;
                // Enhancement adds the min/max average times modulus to both ends, truncated
                // toward zero. 10 to 20 at 0.25 gives 15 × 0.25 = 3.75 → 3, so 13 to 23.
                int minP = (int)((w.MinAttack + w.MaxAttack) / 2 * modulus);
                int minM = (int)((w.MagicMinDamage + w.MagicMaxDamage) / 2 * modulus);
                Put(list, Loc.T("Sát thương thấp nhất"), w.MinAttack + minP);
                Put(list, Loc.T("Sát thương cao nhất"), w.MaxAttack + minP);
                // Magic lines appear only when magic max damage is positive; otherwise minM goes
                // unused.
                if (w.MagicMaxDamage > 0) {
                    Put(list, Loc.T("Sát thương phép thấp nhất"), w.MagicMinDamage + minM);
                    Put(list, Loc.T("Sát thương phép cao nhất"), w.MagicMaxDamage + minM);
                }
                AddAttributes(list, w.Strength, w.Agility, w.Stamina, w.Intellect, w.Spirit, w.Lucky, w.PhysicalCriticalLevel, w.MagicCriticalLevel, modulus);
                return list;
            }

            return null;
        }

        /// <summary>Hệ số cường hoá của món: chỉ có khi có chi tiết, có
        /// cường hoá và có ít nhất một hốc đã khoan; ngược lại 0.</summary>
        static double Modulus(bool has, ItemDetailPacket detail) {
            // Enhancement needs a found detail, non-zero permille and at least one drilled hole.
            // 250 permille gives 0.25.
            if (!has || !detail.Found || detail.EnhancePermille == 0 || detail.Holes == null) return 0.0;
            for (int i = 0; i < detail.Holes.Length; i++)
                if (detail.Holes[i] != -1) return detail.EnhancePermille / 1000.0;
            return 0.0;
        }

        /// <summary>Các thuộc tính chung của giáp và vũ khí, theo thứ tự
        /// trang chi tiết.</summary>
        static void AddAttributes(List<KeyValuePair<string, int>> s, int strength, int agility, int stamina, int intellect, int spirit, int lucky, int physicalCritical, int magicCritical, double modulus) {
            Add(s, Loc.T("Sức mạnh"), strength, modulus);
            Add(s, Loc.T("Nhanh nhẹn"), agility, modulus);
            Add(s, Loc.T("Thể lực"), stamina, modulus);
            Add(s, Loc.T("Trí tuệ"), intellect, modulus);
            Add(s, Loc.T("Tinh thần"), spirit, modulus);
            Add(s, Loc.T("May mắn"), lucky, modulus);
            Add(s, Loc.T("Bậc chí mạng"), physicalCritical, modulus);
            Add(s, Loc.T("Bậc chí mạng phép"), magicCritical, modulus);
        }

        /// <summary>Chỉ số dương được cường hoá theo hệ số; chỉ số khác giữ
        /// nguyên.</summary>
        static void Add(List<KeyValuePair<string, int>> s, string label, int baseValue, double modulus) {
            // Zero and negative values skip enhancement, so a penalty is not scaled up.
            Put(s, label, baseValue > 0 ? EnhanceMath.Apply(baseValue, modulus) : baseValue);
        }

        static void Put(List<KeyValuePair<string, int>> s, string label, int value) {
            // Zero rows are dropped, so a zero stat and a missing one compare the same.
            if (value != 0) s.Add(new KeyValuePair<string, int>(label, value));
        }

        static int Value(List<KeyValuePair<string, int>> s, string label) {
            // The first row with the label wins, and an absent label gives 0.
            for (int i = 0; i < s.Count; i++) if (s[i].Key == label) return s[i].Value;
            return 0;
        }
    }
}
