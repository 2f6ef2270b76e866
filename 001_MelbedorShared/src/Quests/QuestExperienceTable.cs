/*
 * Loads the quest experience rules from questrewards.json into per-level arrays and serves them
 * through the QuestExperienceRules overrides. It can also write any rule set back out in the same
 * format. Parse checks each field and its range through ConfigReader and throws ConfigException on
 * bad input. Load parses first and only then publishes the table as the static Current, so a Parse
 * that throws leaves Current as it was. Every per-level lookup goes through Index, so any level
 * number maps to a stored row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Melbedor.Shared.Config;
using Melbedor.Shared.Json;

namespace Melbedor.Shared.Quests
{
    /// <summary>Bảng thưởng kinh nghiệm nhiệm vụ đọc từ <c>questrewards.json</c>. <para>
    /// <b>GIỮ Ở TRONG <c>Melbedor.Shared</c></b>, vì <em>cả hai</em> bên dùng: Auth
    /// xuất <c>questrewards.json</c>, GameServer tính thưởng, còn client chỉ hiển thị. Tách ra mỗi bên một bản là
    /// hẹn cho chúng lệch nhau: hiện một số, trả một số khác.</para></summary>
    public sealed class QuestExperienceTable : QuestExperienceRules
    {
        public const string FileName = "questrewards.json";

        /// <summary>
        /// Set only by Load, so IsLoaded is false until a Load succeeds.
        /// </summary>
        public static QuestExperienceTable Current { get; private set; }
        public static bool IsLoaded => Current != null;

        public static QuestExperienceTable Load(string json)
        {
            Current = Parse(json);
            return Current;
        }

        private bool _byLevelShare;
        private int _shareFromLevel;
        private double _dailyPercent;
        /// <summary>Phần trăm theo từng cấp; <c>null</c> khi có cấp không ghi <c>dailyPercent</c>,
        /// lúc đó mọi cấp dùng chung một số.</summary>
        private double[] _dailyByLevel;
        private double _lowLevelScale;
        private long[] _required;
        private double[] _multiplier;
        private double[] _sharePercent;

        public override bool ByLevelShare => _byLevelShare;
        public override int ShareFromLevel => _shareFromLevel;
        public override double DailyPercent(int level)
        {
            // The per-level column is used only when every level row had its own dailyPercent.
            // Otherwise the single top-level value serves all levels.
            return _dailyByLevel == null ? _dailyPercent : _dailyByLevel[Index(level)];
        }
        public override double LowLevelScale => _lowLevelScale;

        /// <summary>
        /// Levels are 1-based in the file and 0-based in the arrays, and out-of-range levels clamp.
        /// With 50 rows, level 0 reads row 0 and level 80 reads row 49, the last. Parse guarantees
        /// at least one row, so the arrays are never empty.
        /// </summary>
        private int Index(int level)
        {
            if (level < 1) return 0;
            return level <= _required.Length ? level - 1 : _required.Length - 1;
        }

        public override long Required(int level) { return _required[Index(level)]; }
        public override double Multiplier(int level) { return _multiplier[Index(level)]; }
        public override double SharePercent(int level) { return _sharePercent[Index(level)]; }

        /// <summary>Xuất bộ quy tắc ra đúng dạng file mà <see cref="Parse"/> đọc lại được.</summary>
        public static string ToJson(QuestExperienceRules rules, int maxLevel)
        {
            if (rules == null) { throw new ArgumentNullException("rules"); }
            // A maxLevel below 1 is raised to 1, so the output always has the one row that Parse
            // requires.
            if (maxLevel < 1) { maxLevel = 1; }
            var v = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"_comment\": \"SINH TU DONG boi Auth tu stats.json - chi de client in dung so kinh nghiem nhiem vu tra. Khong sua tay.\",\n");
            sb.Append("  \"byLevelShare\": ").Append(rules.ByLevelShare ? "true" : "false").Append(",\n");
            // shareFromLevel is written as 0 whenever sharing is off.
            sb.Append("  \"shareFromLevel\": ").Append((rules.ByLevelShare ? rules.ShareFromLevel : 0).ToString(v)).Append(",\n");
            // The top-level dailyPercent is taken at maxLevel. Parse falls back to it only when a
            // row lacks its own value, and every row written here has one.
            sb.Append("  \"dailyPercent\": ").Append(rules.DailyPercent(maxLevel).ToString("R", v)).Append(",\n");
            sb.Append("  \"lowLevelScale\": ").Append(rules.LowLevelScale.ToString("R", v)).Append(",\n");
            sb.Append("  \"levels\": [\n");
            for (int level = 1; level <= maxLevel; level++)
            {
                sb.Append("    { \"level\": ").Append(level.ToString(v));
                sb.Append(", \"required\": ").Append(rules.Required(level).ToString(v));
                // The round-trip format R keeps each double exact when it is parsed back. The
                // invariant culture keeps the decimal separator a dot in every locale.
                sb.Append(", \"multiplier\": ").Append(rules.Multiplier(level).ToString("R", v));
                sb.Append(", \"sharePercent\": ").Append(rules.SharePercent(level).ToString("R", v));
                sb.Append(", \"dailyPercent\": ").Append(rules.DailyPercent(level).ToString("R", v));
                // The last row gets no trailing comma, as JSON requires.
                sb.Append(level < maxLevel ? " },\n" : " }\n");
            }
            sb.Append("  ]\n}\n");
            return sb.ToString();
        }

        public static QuestExperienceTable Parse(string json)
        {
            var root = ConfigReader.ParseObject(FileName, json);
            var levels = ConfigReader.RequireArray(FileName, root, "levels");

            var table = new QuestExperienceTable();

            var flag = ConfigReader.RequireField(FileName, root, "byLevelShare");
            // byLevelShare must be a real JSON boolean. Any other kind, such as a number or a
            // quoted string, is rejected with its line number.
            if (flag.Kind != JsonKind.Bool)
            {
                throw new ConfigException(FileName, "\"byLevelShare\" phải là true / false", flag.Line);
            }
            table._byLevelShare = flag.AsBool();
            table._shareFromLevel = (int)ConfigReader.ReadInt(FileName, root, "shareFromLevel", "levels", "", 0, 100000);
            table._dailyPercent = ConfigReader.ReadNumber(FileName, root, "dailyPercent", "levels", "", 0.0, 100.0);
            table._lowLevelScale = ConfigReader.ReadNumber(FileName, root, "lowLevelScale", "levels", "", 0.0, 1000000.0);

            var required = new List<long>();
            var scale = new List<double>();
            var share = new List<double>();
            var perLevel = new List<double>();
            // This starts true and becomes false at the first row that lacks dailyPercent, after
            // which the collected perLevel values are not used.
            bool anyPerLevel = true;
            foreach (var entry in levels.Items())
            {
                ConfigReader.RequireObjectElement(FileName, entry, "levels");
                string path = (required.Count + 1).ToString(CultureInfo.InvariantCulture);
                long level = ConfigReader.ReadInt(FileName, entry, "level", "levels", path, 1, 100000);
                // Rows must run 1, 2, 3 and so on, with no gaps or repeats. A file that starts at
                // level 2, or lists level 3 twice, is rejected at the offending row.
                if (level != required.Count + 1)
                {
                    throw new ConfigException(FileName, "\"levels\" phải đi liền từ cấp 1", entry.Line);
                }
                required.Add(ConfigReader.ReadInt(FileName, entry, "required", "levels", path, 0, long.MaxValue));
                scale.Add(ConfigReader.ReadNumber(FileName, entry, "multiplier", "levels", path, 0.0, 1000000.0));
                share.Add(ConfigReader.ReadNumber(FileName, entry, "sharePercent", "levels", path, 0.0, 100.0));

                if (entry.Member("dailyPercent") == null)
                {
                    anyPerLevel = false;
                }
                else
                {
                    perLevel.Add(ConfigReader.ReadNumber(FileName, entry, "dailyPercent", "levels", path, 0.0, 100.0));
                }
            }
            // An empty levels array is rejected, and the clamping in Index relies on that.
            if (required.Count == 0)
            {
                throw new ConfigException(FileName, "\"levels\" rỗng");
            }

            table._required = required.ToArray();
            table._multiplier = scale.ToArray();
            table._sharePercent = share.ToArray();
            table._dailyByLevel = anyPerLevel ? perLevel.ToArray() : null;
            return table;
        }
    }
}
