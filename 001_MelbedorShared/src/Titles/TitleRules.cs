using System;
using System.Collections.Generic;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;
namespace Melbedor.Shared.Titles
{
    public static class TitleRules
    {
        /// <summary>
        /// Must equal the fixed three-element arrays in TitleBook and its Parse.
        /// </summary>
        public const int PickCount = 3;
        /// <summary>Sở hữu cùng lúc tối đa ngần này danh hiệu.</summary>
        public const int MaxTitles = 32;

        /// <summary>
        /// The position in this array is the Stat byte of TitleStatOption, and StatNamesVi must
        /// list names in the same order. Reordering or inserting in the middle changes which stat
        /// loaded data points to.
        /// </summary>
        public static readonly string[] StatKeys =
        {
            "Strength", "Agility", "Stamina", "Intelligence", "Spirit", "Luck",
            "MaxHp", "MaxMp",
            "PhysicalAttack", "MagicAttack", "Defence", "Hit", "Dodge", "PhysicalCrit", "MagicCrit",
        };
        public static readonly string[] StatNamesVi =
        {
            Localization.Loc.N("Sức mạnh"), Localization.Loc.N("Nhanh nhẹn"), Localization.Loc.N("Thể lực"), Localization.Loc.N("Trí tuệ"), Localization.Loc.N("Tinh thần"), Localization.Loc.N("May mắn"),
            Localization.Loc.N("HP tối đa"), Localization.Loc.N("MP tối đa"),
            Localization.Loc.N("Công vật lý"), Localization.Loc.N("Công phép"), Localization.Loc.N("Phòng thủ"), Localization.Loc.N("Chính xác"), Localization.Loc.N("Né tránh"), Localization.Loc.N("Chí mạng"), Localization.Loc.N("Chí mạng phép"),
        };

        /// <summary>
        /// Any index outside the table shows "?".
        /// </summary>
        public static string StatName(int stat)
            => stat >= 0 && stat < StatNamesVi.Length ? Localization.Loc.T(StatNamesVi[stat]) : "?";
        /// <summary>Lookup theo tên khoá từ dữ liệu (vd "Strength"), phân biệt hoa thường.
        /// -1 = sai chính tả — phải báo, không được im lặng bỏ qua.</summary>
        public static int StatIndex(string key)
        {
            // The comparison is ordinal, so "strength" gives -1.
            for (int i = 0; i < StatKeys.Length; i++)
                if (string.Equals(StatKeys[i], key, StringComparison.Ordinal)) return i;
            return -1;
        }

        public static string Describe(TitleStatOption option)
            => StatName(option.Stat) + " +" + option.Percent + "%";

        /// <summary>3 lượt: giá trị chỉ số phải <c>0..optionCount-1</c>, và phải 3 cái KHÁC
        /// NHAU — trùng thì bị cộng đôi/ba một chỉ số.</summary>
        public static bool ValidPicks(byte[] picks, int optionCount)
        {
            // Picks are indices into the title's option rows, not stat indices. With optionCount 0
            // or less every pick fails.
            if (picks == null || picks.Length != PickCount) return false;
            for (int i = 0; i < picks.Length; i++)
            {
                if (picks[i] >= optionCount) return false;
                for (int j = 0; j < i; j++) if (picks[j] == picks[i]) return false;
            }
            return true;
        }

        /// <summary>Mặc định: lấy các dòng đầu tiên, không rút ngẫu nhiên.</summary>
        public static byte[] DefaultPicks(int optionCount)
        {
            // optionCount 5 gives {0,1,2}. optionCount 2 gives {0,1,1} and 0 gives {0,0,0}, which
            // ValidPicks rejects. Titles loaded by Read always have at least three rows, so for
            // them the result is distinct and valid.
            var picks = new byte[PickCount];
            for (int i = 0; i < PickCount; i++)
                picks[i] = (byte)Math.Min(i, Math.Max(0, optionCount - 1));
            return picks;
        }
    }

    /// <summary>Một dòng chỉ số của danh hiệu: chỉ số nào, cộng bao nhiêu %.</summary>
    public struct TitleStatOption
    {
        /// <summary>
        /// Index into TitleRules.StatKeys.
        /// </summary>
        public byte Stat;
        public int Percent;

        public TitleStatOption(byte stat, int percent)
        {
            Stat = stat;
            Percent = percent;
        }
    }

    /// <summary>Một thẻ danh hiệu trên món đồ — tên hiển thị do người làm tự gõ
    /// (<c>titleName</c> trong item_goods.json), KHÔNG phải một giá trị của
    /// <see cref="TitleRules.StatNamesVi"/>.</summary>
    public sealed class GoodsTitleUse
    {
        public ushort Id { get; private set; }
        /// <summary>Tên hiển thị của danh hiệu; không bao giờ null.</summary>
        public string Name { get; private set; }
        public int Days { get; private set; }
        /// <summary>Số ảnh của danh hiệu; 0 khi không ghi.</summary>
        public int Sprite { get; private set; }
        /// <summary>Số khung ảnh, tối thiểu 1.</summary>
        public int Frames { get; private set; }
        public IReadOnlyList<TitleStatOption> Stats { get; private set; }
        public int QualityIndex { get; internal set; }

        public GoodsTitleUse(ushort id, string name, int days, int sprite, IReadOnlyList<TitleStatOption> stats, int frames = 1)
        {
            Id = id;
            Name = name ?? "";
            Days = days;
            Sprite = sprite;
            Frames = frames < 1 ? 1 : frames;
            Stats = stats ?? new TitleStatOption[0];
        }

        public bool SameDefinition(GoodsTitleUse other)
        {
            // Compares name, sprite, frames and the stat rows in order. Id, Days and QualityIndex
            // are left out, so cards that differ only in duration count as the same.
            if (other == null || other.Name != Name || other.Sprite != Sprite || other.Frames != Frames
                || other.Stats.Count != Stats.Count) return false;
            for (int i = 0; i < Stats.Count; i++)
                if (other.Stats[i].Stat != Stats[i].Stat || other.Stats[i].Percent != Stats[i].Percent) return false;
            return true;
        }

        /// <summary>Nạp một thẻ từ <c>item_goods.json</c> — trùng tên chỉ số hai lần là
        /// báo lỗi: không cho ngầm cộng đôi.</summary>
        internal static GoodsTitleUse Read(string fileName, JsonValue use, string key)
        {
            // 1..65535, because 0 means "no title" in TitleBook.
            ushort titleId = (ushort)ConfigReader.ReadInt(fileName, use, "title", "goods", key, 1, ushort.MaxValue);
            // Tên hiển thị là BẮT BUỘC có — chặn lúc nạp.
            string titleName = ConfigReader.ReadString(fileName, use, "titleName", "goods", key);
            // Whitespace-only names are refused, but the name is stored untrimmed.
            if (titleName.Trim().Length == 0)
                throw new ConfigException(fileName,
                    "thẻ danh hiệu \"" + key + "\" có \"titleName\" rỗng",
                    ConfigReader.LineOf(use, "titleName"));

            // 0 days reaches TitleBook.Grant as a permanent title.
            int days = (int)ConfigReader.ReadInt(fileName, use, "days", "goods", key, 0, 3650);
            // sprite may be left out (giving 0). frames likewise defaults to 1 and is limited to
            // 1..16.
            int sprite = use.Member("sprite") == null
                ? 0 : (int)ConfigReader.ReadInt(fileName, use, "sprite", "goods", key, 0, ushort.MaxValue);
            int frames = use.Member("frames") == null
                ? 1 : (int)ConfigReader.ReadInt(fileName, use, "frames", "goods", key, 1, 16);
            JsonValue list = ConfigReader.RequireArray(fileName, use, "stats");
            var options = new System.Collections.Generic.List<TitleStatOption>();
            System.Collections.Generic.HashSet<int> seen = new System.Collections.Generic.HashSet<int>();
            foreach (JsonValue item in list.Items())
            {
                ConfigReader.RequireObjectElement(fileName, item, "stats");
                string stat = ConfigReader.ReadString(fileName, item, "stat", "goods", key);
                int index = TitleRules.StatIndex(stat);
                if (index < 0)
                    throw new ConfigException(fileName,
                        "\"stats\" của \"" + key + "\" có chỉ số lạ \"" + stat + "\" — phải là một trong: "
                        + string.Join(", ", TitleRules.StatKeys), item.Line);
                // A second row for the same stat is refused rather than silently stacked.
                if (!seen.Add(index))
                    throw new ConfigException(fileName,
                        "\"stats\" của \"" + key + "\" ghi \"" + stat + "\" hai lần", item.Line);
                int percent = (int)ConfigReader.ReadInt(fileName, item, "percent", "goods", key, 1, 100);
                options.Add(new TitleStatOption((byte)index, percent));
            }
            // At least three rows, so DefaultPicks can choose three different ones.
            if (options.Count < TitleRules.PickCount)
                throw new ConfigException(fileName,
                    "\"stats\" của \"" + key + "\" phải có ít nhất " + TitleRules.PickCount + " dòng để người chơi chọn",
                    list.Line);
            // Picks are bytes, so row indices above 255 could not be stored.
            if (options.Count > byte.MaxValue)
                throw new ConfigException(fileName, "\"stats\" của \"" + key + "\" quá " + byte.MaxValue + " dòng", list.Line);
            return new GoodsTitleUse(titleId, titleName, days, sprite, options, frames);
        }
    }
}
