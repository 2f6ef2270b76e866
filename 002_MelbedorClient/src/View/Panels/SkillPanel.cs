using System.Collections.Generic;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Skills;
using UnityEngine;
using Loc = Melbedor.Shared.Localization.Loc;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// The skill tree: every skill as a node, with its prerequisite as a line between
    /// them and the current, next and maximum level of the one picked.
    /// </summary>
    public sealed class SkillPanel : IPanel
    {
        /// <summary>
        /// The window starts at 600 by 480, and Draw resizes it every frame before anything is
        /// drawn.
        /// </summary>
        UiWindow _window = new UiWindow(WindowId, Width, 480);
        public UiWindow Window { get { return _window; } }
        public const int WindowId = 9104;
        public const float Width = 600f;

        const float Node = 48f;
        const float NodeGap = 18f;
        const float BranchHeader = 26f;
        const float HeaderHeight = 46f;
        const float MinDetail = 132f;
        const float SideMargin = 8f;
        const float CloseButton = 20f;
        const float ColumnGap = 12f;
        const float ScrollbarRoom = 18f;

        /// <summary>Undrawn space kept under the board for the selected skill's description.</summary>
        float _detailHeight = MinDetail;

        Vector2 _scroll;
        /// <summary>True when the board does not fit and the trees scroll.</summary>
        bool _scrolls;

        // --- Split of the board into the two trees ---

        readonly List<int> _branch1 = new List<int>();
        readonly List<int> _branch2 = new List<int>();

        /// <summary>
        /// True for a technique catalog, which the trees divide by Meridian Tier.
        /// </summary>
        bool ScriptureBoard { get { return _board.MeridianName.Length > 0; } }

        /// <summary>The skill the player picked, or 0.</summary>
        int _selected;
        int _assignSkillId;
        GUIStyle _name;
        static readonly Color Gold = new Color(0.93f, 0.66f, 0.24f);
        static readonly Color Dim = new Color(0.35f, 0.20f, 0.05f, 0.30f);
        static readonly Color MutedText = new Color(0.80f, 0.75f, 0.68f);
        GUIStyle _small;
        GUIStyle _badge;
        GUIStyle _branchTitle;
        GUIStyle _effect;
        GUIStyle _levelTitle;
        GUIStyle _nodeLetter;
        GUIStyle _nodeKey;
        /// <summary>Levels 1–8 reached through a meridian's own breakthroughs; greater levels are the general path.</summary>
        const int ScriptureSplit = 8;

        public bool Visible { get { return _window.Visible; } set { _window.Visible = value; } }

        /// <summary>Centres it on the first open only.</summary>
        public void PlaceOnce() { _window.PlaceCentredOnce(); }

        /// <summary>The skill whose Learn button was pressed, or 0.</summary>
        public int TakeLearnRequest()
        {
            // One-shot: the request is cleared as it is read, so each press is handed over once.
            int id = _learnRequested; _learnRequested = 0;
            return id;
        }

        int _learnRequested;

        /// <summary>The skill put into a slot, and the slot, once, or false.</summary>
        public bool TakeAssignRequest(out int skillId, out int slot)
        {
            // A pending assignment is marked by a slot of 0 or more. A skill id of 0 with a valid
            // slot means clear that slot, and it still returns true.
            skillId = _assignSkillId; slot = _assignSlot;
            bool has = _assignSlot >= 0;
            _assignSkillId = 0; _assignSlot = -1;
            return has;
        }

        int _assignSlot = -1;

        /// <summary>Drops the selection, back to the bare tree.</summary>
        public void CloseMenu() { _selected = 0; }

        /// <summary>True once, when the player closes the panel.</summary>
        public bool TakeCloseRequest()
        {
            if (!_closeRequested) return false;
            _closeRequested = false;
            return true;
        }

        bool _closeRequested;

        public string Name { get { return Loc.T("kỹ năng"); } }
        public void Close() { Visible = false; }
        public bool ContainsMouse(Vector2 mouse) { return _window.ContainsMouse(mouse); }
        public void BringToFront() { _window.BringToFront(); }

        SkillBoard _board;

        /// <summary>The full catalog, for icons and descriptions. May be null.</summary>
        SkillCatalog _catalog;

        /// <summary>The hotbar, for the slot each skill sits on. May be null.</summary>
        SkillBar _bar;

        public void Bind(SkillBoard board, SkillCatalog catalog, SkillBar bar)
        {
            _board = board;
            _catalog = catalog;
            _bar = bar;
        }

        public void Draw()
        {
            if (!_window.Visible || _board == null) return;
            EnsureStyles();

            SplitBranches();

            // The window is at most 600 wide and 20 narrower than the screen, so the close button
            // stays on screen.
            float w = Mathf.Min(Width, UiScale.Width - CloseButton);
            float maxH = UiScale.Height - 40f;
            // The description is measured before the trees, because its height decides whether the
            // trees must scroll. The 16 matches the inner width used in DrawBody.
            _detailHeight = MeasureDetail(w - 16f);
            _scrolls = false;
            // The order matters here: ColumnWidth reads _scrolls, so the first measure assumes no
            // scrollbar.
            float boardH = TreeHeight(ColumnWidth(w));          // the trees' own height, if nothing scrolls
            if (HeaderHeight + boardH + _detailHeight + 8f > maxH)
            {
                // With the scrollbar's 18 taken out, a column can fit fewer nodes per row, so the
                // height has to be measured again.
                _scrolls = true;                                // narrower columns, so each skill takes more rows
                boardH = TreeHeight(ColumnWidth(w));
            }
            // The window height is capped at the screen height minus 40. When the trees scroll,
            // the view is shorter than their content.
            float h = Mathf.Min(maxH, HeaderHeight + boardH + _detailHeight + 8f);
            _window.Resize(w, h);
            _window.ClampToScreen();
            _window.Draw(Loc.T("Kỹ năng"), DrawBody);
        }

        /// <summary>
        /// Width of each tree's column inside a window that is <paramref name="windowWidth"/>
        /// wide. Two columns fit side by side, which keeps the panel short enough to see at once.
        /// </summary>
        float ColumnWidth(float windowWidth)
        {
            // For example, a 600-wide window gives (600 - 16 - 12) / 2 = 286 per column, and (600
            // - 16 - 18 - 12) / 2 = 277 when scrolling.
            return Mathf.Floor((windowWidth - 16f - (_scrolls ? ScrollbarRoom : 0f) - ColumnGap) * 0.5f);
        }

        /// <summary>The board's height: the taller of the two trees, at least 80.</summary>
        float TreeHeight(float columnWidth)
        {
            return Mathf.Max(80f, Mathf.Max(TreeHeight(_branch1, columnWidth), TreeHeight(_branch2, columnWidth)));
        }

        /// <summary>How many nodes fit on one row of a column.</summary>
        static int PerRow(float columnWidth)
        {
            // A 286 column fits (286 + 18) / 66 = 4 nodes per row. The minimum of 1 keeps a very
            // narrow column from giving 0, which would divide by zero later.
            return Mathf.Max(1, (int)((columnWidth + NodeGap) / (Node + NodeGap)));
        }

        static float TreeHeight(List<int> branch, float columnWidth)
        {
            // This rounds up to whole rows, and an empty tree still gets one row. For example, 9
            // nodes at 4 per row make 3 rows: 26 + 3 × 66 + 6 = 230.
            int rows = Mathf.Max(1, (branch.Count + PerRow(columnWidth) - 1) / PerRow(columnWidth));
            return BranchHeader + rows * (Node + NodeGap) + 6f;
        }

        /// <summary>
        /// Divide the board between the two trees: a technique by Meridian Tier, a class's
        /// skills by rank, the first rank going to the trunk.
        /// </summary>
        void SplitBranches()
        {
            _branch1.Clear();
            _branch2.Clear();
            bool scripture = ScriptureBoard;
            for (int i = 0; i < _board.Count; i++)
            {
                SkillBoard.Row row = _board.Rows[i];
                // A technique's tier 1 to 8 goes to the first tree, and tier 0 or above 8 goes to
                // the second. A class skill of rank 1 or lower goes to the trunk.
                if (scripture
                    ? row.MeridianTier > 0 && row.MeridianTier <= ScriptureSplit
                    : row.Rank <= 1)
                    _branch1.Add(i);
                else
                    _branch2.Add(i);
            }

            // A selection whose skill is no longer on the board is dropped, so it does not come
            // back selected if the skill returns.
            if (_selected != 0 && IndexOf(_selected) < 0) _selected = 0;
        }

        /// <summary>The row of a skill in the board, or -1.</summary>
        int IndexOf(int skillId)
        {
            for (int i = 0; i < _board.Count; i++)
                if (_board.Rows[i].Id == skillId) return i;
            return -1;
        }

        void DrawBody(int id)
        {
            float innerW = _window.Width - 16f;
            GUI.Label(new Rect(8, 24, innerW, 20), Loc.T("Điểm kỹ năng: ") + _board.SkillPoints);

            float top = HeaderHeight;
            // The area under the header shared out between the two trees and the description.
            float boardH = _window.Height - HeaderHeight - _detailHeight - 8f;
            float columnWidth = ColumnWidth(_window.Width);
            float boardHeight = TreeHeight(columnWidth);
            float usableWidth = innerW - (_scrolls ? ScrollbarRoom : 0);
            Rect view = new Rect(8, top, innerW, boardH);
            _scroll = TouchScroll.Begin(view, _scroll,
                new Rect(0, 0, usableWidth, _scrolls ? boardHeight : boardH));
            if (ScriptureBoard)
            {
                // A technique's levels are meridian breakthroughs, so the trees divide
                // by Meridian Tier rather than by the class's rebirths.
                DrawBranch(_board.MeridianName + Loc.T(" · cấp 1–") + ScriptureSplit, _branch1, 0, columnWidth, boardHeight, "");
                // The second tree is pinned to the right edge of the usable width, left of the
                // scrollbar's room.
                DrawBranch(_board.MeridianName + Loc.T(" · cấp ") + (ScriptureSplit + 1) + "+", _branch2, usableWidth - columnWidth, columnWidth, boardHeight, "");
            }
            else
            {
                DrawBranch(Loc.T("Nhánh nghề gốc"), _branch1, 0, columnWidth, boardHeight, "");
                DrawBranch(Loc.T("Nhánh chuyển phái"), _branch2, usableWidth - columnWidth, columnWidth, boardHeight, Loc.T("Chuyển phái để mở nhánh này."));
            }
            TouchScroll.End();

            DrawDetail(new Rect(8, _window.Height - _detailHeight - 4, innerW, _detailHeight));

            if (_window.TakeClose()) _closeRequested = true;

            UiWindow.DragBar();
        }

        void DrawBranch(string title, List<int> branch, float x, float width, float height, string emptyText)
        {
            GUI.Box(new Rect(x, 0, width, height), GUIContent.none);
            GUI.Label(new Rect(x, 2, width, 22), title, _branchTitle);
            if (branch.Count == 0) { GUI.Label(new Rect(x + 8, 34, width - 16, 40), emptyText, _small); return; }
            // Nodes snake row by row, each row running the other way, centred in the column.
            int perRow = PerRow(width);
            float rowWidth = perRow * Node + (perRow - 1) * NodeGap;
            // Any width left over after whole nodes is split evenly on both sides of the row.
            float originX = x + Mathf.Round((width - rowWidth) * 0.5f);
            const float pitch = Node + NodeGap;
            Vector2[] center = new Vector2[branch.Count];
            for (int i = 0; i < branch.Count; i++)
            {
                int row = i / perRow, col = i % perRow;
                // Odd rows run right to left, so the last node of a row sits directly above the
                // first node of the next. Each pair of neighbours then shares a row or a column.
                // With 4 per row, index 4 lands in column 3, under index 3.
                if (row % 2 == 1) col = perRow - 1 - col;
                center[i] = new Vector2(originX + col * pitch + Node * 0.5f,
                                        BranchHeader + NodeGap * 0.5f + row * pitch + Node * 0.5f);
            }

            // The lines first, so the nodes cover their ends rather than the other way round.
            for (int i = 1; i < branch.Count; i++)
            {
                // A link turns gold only when both of its skills have at least one level.
                bool gold = _board.Rows[branch[i - 1]].Level > 0 && _board.Rows[branch[i]].Level > 0;
                Line(center[i - 1], center[i], gold ? UiInk.Gold : Dim);
            }

            for (int i = 0; i < branch.Count; i++)
            {
                Rect rect = new Rect(center[i].x - Node * 0.5f, center[i].y - Node * 0.5f, Node, Node);
                DrawNode(_board.Rows[branch[i]], rect);
            }
        }

        /// <summary>A straight line between two node centres.</summary>
        static void Line(Vector2 a, Vector2 b, Color color)
        {
            Color prev = GUI.color;
            GUI.color = color;
            // Only horizontal and vertical segments are drawn. The snake layout guarantees
            // neighbours differ on one axis only. The half-pixel tolerance absorbs float error in
            // the centres.
            if (Mathf.Abs(a.y - b.y) < 0.5f)
                GUI.DrawTexture(new Rect(Mathf.Min(a.x, b.x), a.y - 1.5f, Mathf.Abs(a.x - b.x), 3f), Texture2D.whiteTexture);
            else
                GUI.DrawTexture(new Rect(a.x - 1.5f, Mathf.Min(a.y, b.y), 3f, Mathf.Abs(a.y - b.y)), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        void DrawNode(SkillBoard.Row row, Rect rect)
        {
            bool selected = row.Id == _selected;
            Color prev = GUI.color;
            // A 3-pixel frame is painted first and the slot then covers its middle. Gold marks the
            // selection, which takes precedence over a learnable skill's colour.
            if (selected || row.CanLearn)
            {
                GUI.color = selected ? UiInk.Gold : UiInk.Good;
                GUI.DrawTexture(new Rect(rect.x - 3, rect.y - 3, rect.width + 6, rect.height + 6), Texture2D.whiteTexture);
                GUI.color = prev;
            }
            UiSkin.DrawSlot(rect);

            Sprite icon = Icon(row.Id);
            if (icon != null)
            {
                // A skill with no levels yet has its icon greyed.
                GUI.color = row.Level > 0 ? Color.white : new Color(0.45f, 0.45f, 0.45f, 1f);
                ItemView.DrawIcon(rect, icon, 2f);
                GUI.color = prev;
            }
            else GUI.Label(rect, row.Name.Length > 0 ? row.Name.Substring(0, 1) : "?", _nodeLetter);

            // level / max at the bottom corner
            GUI.Label(new Rect(rect.x, rect.yMax - 15, rect.width - 2, 14), row.Level + "/" + row.MaxLevel, _badge);

            // which hotbar slot it sits on, if any
            int slot = _bar != null ? _bar.IndexOf(row.Id) : -1;
            if (slot >= 0) GUI.Label(new Rect(rect.x + 2, rect.y, rect.width, 14), SkillBar.SlotLabel(slot), _nodeKey);

            // The invisible button is drawn last so it sits over the whole node. Clicking the
            // selected node clears the selection.
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
                _selected = selected ? 0 : row.Id;
        }

        Sprite Icon(int skillId)
        {
            SkillDefinition def;
            // There is no icon without a catalog, without an entry, or when IconId is 0 or below.
            if (_catalog == null || !_catalog.TryGet(skillId, out def) || def.IconId <= 0) return null;
            return ArtLibrary.Sprite("Icon/Item", def.IconId);
        }

        /// <summary>
        /// The description of the selected skill: its name and level, then the catalog's
        /// words for the current level and the next one, its cost and its actions.
        /// </summary>
        void DrawDetail(Rect box)
        {
            GUI.Box(box, GUIContent.none);
            int i = _selected != 0 ? IndexOf(_selected) : -1;
            if (i < 0)
            {
                GUI.Label(new Rect(box.x + 10, box.y + 10, box.width - CloseButton, 40),
                    Loc.T("Bấm vào một kỹ năng để xem."), _small);
                return;
            }

            SkillBoard.Row row = _board.Rows[i];
            SkillDefinition def = null;
            if (_catalog != null) _catalog.TryGet(row.Id, out def);

            float x = box.x + 10;
            // The text width leaves 20 on the right, and another 48 when an icon is drawn.
            float w = box.width - CloseButton;
            float h = box.y + 6;
            Sprite icon = Icon(row.Id);
            if (icon != null)
            {
                ItemView.DrawIcon(new Rect(x, h, 40, 40), icon);
                x += 48f; w -= 48f;
            }

            GUI.Label(new Rect(x, h, w, 22), row.Name + Loc.T("   cấp ") + row.Level + "/" + row.MaxLevel + (row.Active ? "" : Loc.T("   (bị động)")), _name);
            h += 22f;

            // The current level is shown only once learned, and the next level only below the
            // maximum. MeasureDetail must test the same two conditions.
            if (row.Level > 0)
                h = DrawLevel(x, h, w, Loc.T("Hiện tại"), def, row.Level);
            if (row.Level < row.MaxLevel)
                h = DrawLevel(x, h, w, Loc.T("Cấp kế"), def, row.Level + 1);

            string costLine = row.Scripture
                ? (row.Level > 0 ? Loc.T("Đã mở") : Loc.T("Chưa mở"))
                    + (row.MeridianTier > 0 ? Loc.T(" — huyệt đột phá cấp mạch ") + row.MeridianTier + Loc.T(" (Tàng Kinh Các).") : Loc.T(" — Tàng Kinh Các."))
                : row.Level >= row.MaxLevel ? Loc.T("Đã tối đa.")
                : Loc.T("Học: ") + row.NeedSkillPoint + Loc.T(" điểm · ") + row.NeedMoney + Loc.T(" tiền") + (row.CanLearn ? "" : "  —  " + row.Blocked);
            GUI.Label(new Rect(x, h, w, 18), costLine, _small);

            // Actions
            float by = box.yMax - 30f, bx = box.x + 10;
            // A technique is learned at a Tàng Kinh Các, so there is nothing to learn it with here.
            if (!row.Scripture)
            {
                // Learn is greyed when the board says it cannot be learned. GUI.enabled is
                // restored right after so later controls stay active.
                GUI.enabled = row.CanLearn;
                if (UiButton.Draw(new Rect(bx, by, 90, 24), row.Level == 0 ? Loc.T("Học") : Loc.T("Nâng cấp")))
                    _learnRequested = row.Id;
                GUI.enabled = true;
            }
            // The cursor advances even with no Learn button, so the slot row stays in the same
            // place for every skill.
            bx += 98f;

            if (row.Active && row.Level > 0)
            {
                GUI.Label(new Rect(bx, by + 2, HeaderHeight, 22), Loc.T("Gán ô:"), _small);
                bx += HeaderHeight;
                int current = _bar != null ? _bar.IndexOf(row.Id) : -1;
                // Ten slot buttons 31 apart take 310. Starting at 10 + 98 + 46 = 154 from the box
                // edge, they end by 464, short of the Close button at width − 80.
                for (int s = 0; s < 10; s++)
                {
                    Color was = GUI.color;
                    if (s == current) GUI.color = Gold;
                    if (UiButton.Draw(new Rect(bx, by, 28, 24), SkillBar.SlotLabel(s)))
                    {
                        // the slot it already sits on is cleared instead
                        _assignSkillId = s == current ? 0 : row.Id;
                        _assignSlot = s;
                    }
                    GUI.color = was;
                    bx += 31;
                }
            }
            else
                GUI.Label(new Rect(bx, by + 2, box.xMax - bx - 90, 22),
                    !row.Active ? Loc.T("Bị động — không cần gán ô.") : row.Scripture ? Loc.T("Mở huyệt xong mới gán được vào ô.") : Loc.T("Học xong mới gán được vào ô."), _small);

            if (UiButton.Draw(new Rect(box.xMax - 80f, by, 70, 24), Loc.T("Đóng"))) _selected = 0;
        }

        /// <summary>
        /// One level's words: its title with the short description, then the effect text
        /// wrapped within the space given, if there is any. Returns the y below it.
        /// </summary>
        float DrawLevel(float x, float y, float w, string title, SkillDefinition skill, int level)
        {
            string effect = SkillBoard.Effect(skill, level);
            string description = SkillBoard.Describe(skill, level);
            GUI.Label(new Rect(x, y, w, 18), description.Length > 0 ? title + ": " + description : title + ":", _levelTitle);
            y += 18f;
            if (effect.Length == 0) return y;

            float h = EffectHeight(effect, w);
            GUI.Label(new Rect(x, y, w, h), effect, _effect);
            return y + h + 2f;
        }

        /// <summary>At most three lines of words under a level's name.</summary>
        const int EffectLines = 3;

        float EffectHeight(string effect, float w)
        {
            // The effect is capped at three lines plus 2. For example, a line height of 16 gives
            // at most 50, and the style's clipping cuts off the rest.
            return Mathf.Min(_effect.CalcHeight(new GUIContent(effect), w), EffectLines * _effect.lineHeight + 2f);
        }

        /// <summary>
        /// What the description needs below the two trees: every level line the selection can
        /// show, plus the row of cost, Learn and the hotbar slots. Never less than the minimum.
        /// </summary>
        float MeasureDetail(float boxWidth)
        {
            int i = _selected != 0 ? IndexOf(_selected) : -1;
            if (i < 0) return MinDetail;

            SkillBoard.Row row = _board.Rows[i];
            SkillDefinition def = null;
            if (_catalog != null) _catalog.TryGet(row.Id, out def);

            // This always subtracts the 48-wide icon column. Without an icon the text is wider and
            // wraps less, so the measured box is never too short.
            float textW = boxWidth - CloseButton - Node;
            // 6 above the name plus the 22-high name line.
            const float title = 28f;
            float h = title;
            for (int pass = 0; pass < 2; pass++)
            {
                int level = pass == 0 ? row.Level : row.Level + 1;
                // These conditions must stay in step with DrawDetail.
                if (pass == 0 ? row.Level <= 0 : row.Level >= row.MaxLevel) continue;   // not shown
                h += 18f;                                                              // its title
                string effect = SkillBoard.Effect(def, level);
                if (effect.Length > 0) h += EffectHeight(effect, textW) + 2f;
            }
            // 54 covers the 18-high cost line plus the 30 reserved for the button row at the
            // bottom. With no level lines, 28 + 54 = 82 falls back to the 132 minimum.
            h += 54f;
            return Mathf.Max(MinDetail, Mathf.Ceil(h));
        }

        void EnsureStyles()
        {
            // _name stands for the whole set, since all styles are built together. They are built
            // here in Draw because GUI.skin is only available during OnGUI.
            if (_name != null) return;
            _effect = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, clipping = TextClipping.Clip };
            _effect.normal.textColor = UiInk.Text;
            // Each level's name brighter than the words below it.
            _levelTitle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
            _levelTitle.normal.textColor = UiInk.Gold;

            _name = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 14 };
            _name.normal.textColor = UiInk.Gold;
            _nodeLetter = new GUIStyle(_name);
            _nodeLetter.normal.textColor = new Color(1f, 0.9f, 0.6f);
            _small = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = false, clipping = TextClipping.Clip };
            _small.normal.textColor = UiInk.Dim;
            _nodeKey = new GUIStyle(_small);
            _nodeKey.normal.textColor = MutedText;
            _badge = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold };
            _badge.normal.textColor = Color.white;
            _branchTitle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _branchTitle.normal.textColor = UiInk.Gold;
        }
    }
}
