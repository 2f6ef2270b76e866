/*
 * Draws a character detail panel with Unity's immediate-mode GUI, meant to be called on each GUI
 * pass. Draw copies its arguments into fields and opens a GUI group so that DrawBody's coordinates
 * are relative to the given area. DrawBody passes a running y coordinate through Row and Grid,
 * each of which returns the next free y. It lays out the header rows and then, once stats have
 * arrived, combat power and three two-column grids separated by rules. Label styles are built
 * lazily on first use and kept in static fields shared by every instance.
 */
namespace Melbedor.Client.View.Panels {
    using System.Collections.Generic;
    using Melbedor.Client.View.Framework;
    using Melbedor.Shared.Ids;
    using Melbedor.Shared.Protocol;
    using UnityEngine;

    public sealed class CharacterDetailPanel {

        private const float Width = 344f;
        private const float RowHeight = 20f;
        private const float GroupGap = 6f;

        private const int ResistCount = 5;

        /// <summary>
        /// Padding added after the widest label in a grid before its value area begins.
        /// </summary>
        private const float LabelGap = 6f;
        private const float ValueMargin = 12f;
        private static GUIStyle _labelStyle;
        private static GUIStyle _valueStyle;
        private static GUIStyle _powerStyle;

        /// <summary>
        /// Fixed height. With faction and role both non-empty, the drawn content ends at y = 374
        /// (116 for the header, plus 26 for combat power, 100 + 6 + 60 + 6 + 60 for the grids).
        /// </summary>
        public static float NaturalHeight {
            get {
                return 404f;
            }
        }

        private CharacterStatsPacket _stats;
        private bool _hasStats;
        private Sex _sex;
        private int _level;
        private string _name = "";
        private string _roleName = "";
        private string _factionName = "";

        /// <summary>
        /// The fields are overwritten on every call, so the panel keeps no state between frames
        /// beyond the cached styles.
        /// </summary>
        public void Draw(Rect area, CharacterStatsPacket stats, bool hasStats, string name, string roleName, string factionName, Sex sex, int level) {
            this._stats = stats;
            this._hasStats = hasStats;
            this._name = name;
            this._roleName = roleName;
            this._factionName = factionName;
            this._sex = sex;
            this._level = level;

            // BeginGroup makes (0,0) the top-left corner of the area and clips to it. Each
            // BeginGroup must be matched by EndGroup, or later GUI calls are misplaced.
            GUI.BeginGroup(area);
            this.DrawBody();
            GUI.EndGroup();
        }

        private void DrawBody() {
            float y = 24f;
            GUI.Label(new Rect(ValueMargin, y, 320f, RowHeight), Melbedor.Shared.Localization.Loc.T("Chi tiết nhân vật"));
            y += 26f;

            GUI.Label(new Rect(ValueMargin, y, 320f, RowHeight), this._name + Melbedor.Shared.Localization.Loc.T("   cấp ") + this._level.ToString());
            y += RowHeight;

            // An empty faction or role draws nothing and does not advance y, so the rows below
            // move up by 20.
            y = Row(y, Melbedor.Shared.Localization.Loc.T("Tộc"), this._factionName);
            y = Row(y, Melbedor.Shared.Localization.Loc.T("Nghề"), this._roleName);
            y += GroupGap;

            // Until stats are available, only the waiting message is drawn and the grids and rules
            // are skipped.
            if (!this._hasStats) {
                GUI.Label(new Rect(ValueMargin, y, 320f, RowHeight), Melbedor.Shared.Localization.Loc.T("Đang chờ chỉ số từ server..."));
                return;
            }

            CharacterStatsPacket stats = this._stats;
            // DrawCombatPower does not advance y, so the 26 added here reserves its row.
            DrawCombatPower(y, stats.CombatPower);
            y += 26f;

            // Records the top of the first grid so that the vertical rule can span all three
            // grids.
            float ruleTop = y;
            y = Grid(y, new KeyValuePair<string, string>[] {
                Cell(Melbedor.Shared.Localization.Loc.T("Công"), stats.MinPhysicalAttack.ToString() + "–" + stats.MaxPhysicalAttack.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Phép"), stats.MagicAttack.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Thủ"), stats.Defense.ToString()),
                Cell("HP", stats.MaxHp.ToString()),
                Cell("MP", stats.MaxMp.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Chính xác"), stats.HitLevel.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Né"), stats.DuckLevel.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Chí mạng"), stats.CriticalLevel.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("C.mạng phép"), stats.MagicCriticalLevel.ToString()),
            });
            // Places the rule halfway into the gap below the grid, and then y skips that gap.
            UiRule.Horizontal(ValueMargin, y + GroupGap / 2f, Width - 2 * ValueMargin);
            y += GroupGap;
            y = Grid(y, new KeyValuePair<string, string>[] {
                Cell(Melbedor.Shared.Localization.Loc.T("Sức mạnh"), stats.Strength.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Nhanh nhẹn"), stats.Agility.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Bền bỉ"), stats.Stamina.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Trí tuệ"), stats.Intellect.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Tinh thần"), stats.Spirit.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("May mắn"), stats.Lucky.ToString()),
            });
            UiRule.Horizontal(ValueMargin, y + GroupGap / 2f, Width - 2 * ValueMargin);
            y += GroupGap;
            y = Grid(y, new KeyValuePair<string, string>[] {
                Cell(Melbedor.Shared.Localization.Loc.T("Kháng Thánh"), stats.ResistSanctity.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Kháng Ám"), stats.ResistUmbra.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Kháng Thuỷ"), stats.ResistWater.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Kháng Hoả"), stats.ResistFire.ToString()),
                Cell(Melbedor.Shared.Localization.Loc.T("Kháng Thổ"), stats.ResistSoil.ToString()),
            });
            // x = 169 lies midway between the end of the left column's value area (12 + 148 = 160)
            // and the start of the right column (178).
            UiRule.Vertical(169f, ruleTop, y - ruleTop);
        }

        private static KeyValuePair<string, string> Cell(string label, string value) {
            return new KeyValuePair<string, string>(label, value);
        }

        /// <summary>
        /// Creating the style reads GUI.skin, so the first call has to happen inside a GUI pass.
        /// </summary>
        private static GUIStyle LabelStyle() {
            if (_labelStyle == null) {
                _labelStyle = new GUIStyle(GUI.skin.label) {
                    clipping = TextClipping.Overflow,
                    wordWrap = false
                };
                _labelStyle.normal.textColor = UiInk.Text;
            }

            return _labelStyle;
        }

        /// <summary>
        /// Right alignment makes the values end flush at the right edge of each cell, while the
        /// labels stay left-aligned over the same span.
        /// </summary>
        private static GUIStyle ValueStyle() {
            if (_valueStyle == null) {
                _valueStyle = new GUIStyle(GUI.skin.label) {
                    clipping = TextClipping.Overflow,
                    wordWrap = false,
                    alignment = TextAnchor.UpperRight
                };
                _valueStyle.normal.textColor = UiInk.Text;
            }

            return _valueStyle;
        }

        /// <summary>
        /// Cells fill a two-column grid row by row: cell i goes in column i % 2 and row i / 2.
        /// Every label gets the width of the widest label in this grid, rounded up, plus LabelGap.
        /// </summary>
        private static float Grid(float y, KeyValuePair<string, string>[] cells) {
            float width = 160f;
            GUIStyle labelStyle = LabelStyle();
            float labelWidth = 0f;
            for (int i = 0; i < cells.Length; i++) {
                labelWidth = Mathf.Max(labelWidth, labelStyle.CalcSize(new GUIContent(cells[i].Key)).x);
            }

            labelWidth = Mathf.Ceil(labelWidth) + LabelGap;
            for (int i = 0; i < cells.Length; i++) {
                int col = i % 2;
                // The right column starts at 12 + 1 × (160 + 6) = 178.
                float x = ValueMargin + col * (width + GroupGap);
                float rowY = y + (i / 2) * RowHeight;
                GUI.Label(new Rect(x, rowY, labelWidth, RowHeight), cells[i].Key, labelStyle);
                // The value rectangle starts at the same x as the label, but it is right-aligned,
                // so the two texts appear at opposite ends of a cell 148 wide.
                GUI.Label(new Rect(x, rowY, width - ValueMargin, RowHeight), cells[i].Value, ValueStyle());
            }

            // Rounds the row count up. For example, 9 cells make (9 + 1) / 2 = 5 rows and advance
            // y by 100, while 6 cells make 3 rows.
            return y + ((cells.Length + 1) / 2) * RowHeight;
        }

        private static void DrawCombatPower(float y, int power) {
            // The bold gold style is built once and reused on later calls.
            if (_powerStyle == null) {
                _powerStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
                _powerStyle.normal.textColor = UiInk.Gold;
            }

            GUI.Label(new Rect(ValueMargin, y, 120f, RowHeight), Melbedor.Shared.Localization.Loc.T("Lực chiến"), _powerStyle);
            // Uses the same x = 136 value column as Row, so the power value lines up with the
            // faction and role values.
            GUI.Label(new Rect(136f, y, 196f, RowHeight), Money.Format(power), _powerStyle);
        }

        private static float Row(float y, string label, string value) {
            if (string.IsNullOrEmpty(value)) {
                return y;
            }

            GUI.Label(new Rect(ValueMargin, y, 120f, RowHeight), label);
            GUI.Label(new Rect(136f, y, 196f, RowHeight), value);
            return y + RowHeight;
        }
    }
}
