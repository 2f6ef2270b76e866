/*
 * Shows one quest's details and the quest log as an immediate-mode GUI panel, and turns button
 * clicks into pending requests that the caller collects each frame. OpenQuest and OpenLog set the
 * mode and the quest log snapshot. Draw then renders either a single quest or a two-tab log of
 * active and acceptable quests. Clicks never act directly: they store either a quest action or a
 * travel target, which TakeAction and TakeGoTo hand out once and then clear. Escort timing is
 * pushed in through SetEscort and read back as a countdown while drawing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Maps;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Quests;

namespace Melbedor.Client.View.Panels
{
    public sealed class QuestPanel : IFramedPanel
    {
        /// <summary>
        /// None means hidden. Quest shows one quest's page and Log shows the tabbed journal;
        /// Visible and Draw branch on this.
        /// </summary>
        private enum Mode { None, Quest, Log }

        private const float Width = 480f;
        private const float Pad = 14f;
        private const float Row = 28f;
        private const float LogHeight = 320f;
        private const float RewardCell = 48f;
        private const float RewardCaption = 16f;
        private const float RewardGap = 8f;

        /// <summary>
        /// Cached list of quests the log reports as Available, rebuilt by RefreshAvailable no
        /// sooner than _availableAt in unscaled time; -1 forces a rebuild on the next log draw.
        /// </summary>
        private readonly List<QuestDefinition> _available = new List<QuestDefinition>();
        private float _availableAt = -1f;
        private static readonly Color EventColor = UiInk.Gold;
        private static readonly Color DailyColor = UiInk.Info;
        private static readonly Color RuleColor = new Color(0.35f, 0.2f, 0.05f, 0.3f);
        private Mode _mode = Mode.None;
        private QuestDefinition _quest;
        private QuestLog _log = new QuestLog();
        private QuestStatus _status;
        private int _progress;
        private int _rewardExp;
        private int _level;
        private UnityEngine.Vector2 _scroll;
        private int _logTab;

        /// <summary>Lấy mục tiêu vừa bấm "Đi tới" (nếu có) rồi xoá nó.</summary>
        public bool TakeGoTo(out QuestDefinition quest, out string npcKey)
        {
            // Only _goTo is cleared, so the return value is true just once per click; the NPC key
            // is returned alongside but only matters when a quest came back.
            quest = _goTo;
            npcKey = _goToNpc;
            _goTo = null;
            return quest != null;
        }

        private void GoTo(QuestDefinition quest, string npcKey)
        {
            _goTo = quest;
            // An empty key means "lead to the quest objective" rather than to a particular NPC, as
            // DrawLog uses it.
            _goToNpc = npcKey ?? "";
        }
        private QuestDefinition _goTo;
        private string _goToNpc = "";
        /// <summary>
        /// Pending click from Draw. _hasAction marks it valid, and the three fields after it hold
        /// what TakeAction reports.
        /// </summary>
        private bool _hasAction;
        private QuestAction _action;
        private ushort _actionQuest;
        private byte _actionChoice;
        /// <summary>
        /// Key of the NPC the quest page was opened from, or empty. DrawQuest compares it with the
        /// submit NPC to choose between a submit button and a travel button.
        /// </summary>
        private string _npcKey = "";
        /// <summary>
        /// Index into ChooseItems of the reward the player picked; -1 means nothing is picked yet.
        /// </summary>
        private int _choice = -1;
        /// <summary>
        /// Quest id of the running escort, with 0 meaning none. _escortEndsAt is an absolute time
        /// on the same clock as the `now` passed to SetEscort.
        /// </summary>
        private ushort _escortQuest;
        private float _escortEndsAt;
        private GUIStyle _title, _bold, _name, _body, _dim, _dimCentre, _objective, _where, _caption;

        public bool Visible => _mode != Mode.None;
        public string Name => Loc.T("nhiệm vụ");

        public void OpenQuest(QuestDefinition quest, QuestLog log, int level, string npcKey = "")
        {
            if (quest == null) return;
            _npcKey = npcKey ?? "";
            // The picked reward survives reopening the same quest instance but is reset for any
            // other quest, so an index is never carried over to a different reward list.
            if (!ReferenceEquals(quest, _quest)) _choice = -1;
            _quest = quest;
            _log = log ?? new QuestLog();
            _level = level;
            // Refresh runs before the mode switch so the status, progress and experience shown on
            // the first frame belong to the new quest.
            Refresh();
            _mode = Mode.Quest;
        }

        public void OpenLog(QuestLog log, int level)
        {
            _log = log ?? new QuestLog();
            _level = level;
            _mode = Mode.Log;
            // Pushes the next-refresh time into the past so the Available tab is rebuilt on the
            // first draw after opening.
            _availableAt = -1f;
        }

        public void Refresh()
        {
            if (_quest == null) return;
            // All three values are cached here rather than computed per frame. After the log
            // changes, Refresh must be called again or the page keeps showing stale status and
            // progress.
            _status = _log.StatusOf(_quest, _level);
            _progress = _log.ProgressOf(_quest);
            // Experience depends on the current day number taken from local time as well as level,
            // so the same quest can show a different amount on a different day.
            _rewardExp = _log.ExperienceOf(_quest, _level, QuestCatalog.DayNumber(DateTime.Now));
        }

        public void SetEscort(ushort questId, float secondsLeft, bool running, float now)
        {
            // A running update replaces any previous escort. A stop only clears the state when it
            // names the escort being tracked, so a stale stop for another quest is ignored.
            if (running)
            {
                _escortQuest = questId;
                _escortEndsAt = now + secondsLeft;
            }
            else if (_escortQuest == questId) _escortQuest = 0;
        }

        /// <summary>
        /// Returns -1 when no escort is tracked, otherwise the remaining time floored at 0. The
        /// draw code passes Time.time, so the end time must be on that clock.
        /// </summary>
        public float EscortSecondsLeft(float now) => _escortQuest != 0 ? Mathf.Max(0f, _escortEndsAt - now) : -1f;
        public ushort EscortQuestId => _escortQuest;

        /// <summary>
        /// Clearing _hasAction discards a click made in the same frame the panel closed; a pending
        /// travel target is kept.
        /// </summary>
        public void Close() { _mode = Mode.None; _hasAction = false; }

        private void Act(QuestAction action, ushort questId, byte choice = 0)
        {
            _hasAction = true;
            _action = action;
            _actionQuest = questId;
            _actionChoice = choice;
        }

        /// <summary>Lấy thao tác vừa bấm (nếu có) rồi xoá nó; slot là phần thưởng đã chọn.</summary>
        public bool TakeAction(out QuestAction action, out ushort questId, out byte slot)
        {
            action = _action;
            questId = _actionQuest;
            slot = _actionChoice;
            // Read-and-clear: each click is reported by exactly one call.
            bool had = _hasAction;
            _hasAction = false;
            return had;
        }

        public Rect Bounds
        {
            get
            {
                Rect safe = HudLayout.Safe;
                // Log mode uses a fixed height of 436. Quest mode adds the header rows, the
                // measured body, the reward grid, 30 spare, and one button row plus 6, which
                // matches what DrawQuest consumes. The result is capped to the safe area minus 8.
                float height = _mode == Mode.Log
                    ? 436f
                    : 100f + BodyHeight + RewardsHeight + 30f + Row + 6f;
                height = Mathf.Min(height, safe.height - 8f);
                // Centred horizontally. Vertically it sits 35% of the way into the spare space, so
                // with a safe height of 720 and a panel of 436 the top is 99.4 below the safe top.
                return new Rect(safe.x + (safe.width - Width) * 0.5f,
                    safe.y + Mathf.Max(0f, (safe.height - height) * 0.35f), Width, height);
            }
        }

        private float BodyHeight
        {
            get
            {
                if (_quest == null) return 0f;
                EnsureStyles();
                // 452 is the panel's inner width (480 minus 14 on each side), so the measured wrap
                // matches the label width used in DrawQuest.
                return _body.CalcHeight(new GUIContent(BodyText()), 452f) + 8f;
            }
        }

        private float RewardsHeight
        {
            get
            {
                if (_quest == null) return 0f;
                if (_quest.RewardItems.Count + _quest.ChooseItems.Count == 0) return 0f;
                // Each group costs a 20-unit heading plus its rows, and 6 is added once. For 3
                // fixed and 2 choice rewards that is 20 + 58.4 + 20 + 58.4 + 6 = 162.8.
                // DrawRewards advances y by the same amounts apart from the final 6.
                float height = 20f + RewardRows(_quest.RewardItems.Count) * RewardRowHeight;
                if (_quest.ChooseItems.Count > 0) height += 20f + RewardRows(_quest.ChooseItems.Count) * RewardRowHeight;
                return height + 6f;
            }
        }

        /// <summary>Ô thưởng + nhãn tên món + khoảng đệm.</summary>
        private static float RewardRowHeight => 58.4f;
        /// <summary>
        /// Cells that fit across the inner width, counting one gap past the last cell: (452 + 8) /
        /// (48 + 8) = 8.2, truncated to 8 and never below 1.
        /// </summary>
        private static int RewardPerRow => Mathf.Max(1, (int)((Width - Pad * 2f + RewardGap) / (RewardCell + RewardGap)));
        /// <summary>
        /// Ceiling division, so 9 rewards at 8 per row give (9 + 7) / 8 = 2 rows.
        /// </summary>
        private static int RewardRows(int count) => (count + RewardPerRow - 1) / RewardPerRow;

        /// <summary>Vẽ một ô thưởng kiểu ô giỏ đồ kèm tên món; trả true khi ô được bấm.</summary>
        private bool RewardCellAt(float x, float y, int index, QuestRewardItem reward, bool clickable, bool selected)
        {
            // Cells fill left to right and wrap every RewardPerRow, so index 9 lands in column 1
            // of row 1.
            Rect cell = new Rect(x + (index % RewardPerRow) * (RewardCell + RewardGap),
                y + (index / RewardPerRow) * RewardRowHeight, RewardCell, 38.4f);
            SlotView slot = RewardSlot(reward);
            bool clicked = ItemView.DrawCell(cell, slot, clickable, selected);
            GUI.Label(new Rect(cell.x - 4f, cell.yMax + 1f, cell.width + 8f, RewardCaption),
                NpcFunctionText.RewardName(reward), _caption);
            return clicked;
        }

        /// <summary>Dựng ô hiển thị của món thưởng từ danh mục tương ứng.</summary>
        private static SlotView RewardSlot(QuestRewardItem reward)
        {
            // The quantity is clamped into 1..65535 so a zero, negative or oversized count still
            // fits the ushort and shows at least 1.
            SlotView view = new SlotView { Kind = reward.Kind, Quantity = (ushort)Mathf.Clamp(reward.Count, 1, ushort.MaxValue) };
            // Weapons look up the weapon catalog and goods the goods catalog; every other kind
            // goes through the item catalog via the default branch. If the catalog is not loaded
            // or the key is missing, Id and Durability keep their defaults.
            switch (reward.Kind)
            {
                case ItemKind.Weapon:
                    if (WeaponCatalog.IsLoaded && WeaponCatalog.Current.TryGet(reward.Key, out WeaponDefinition weapon))
                    { view.Id = weapon.Id; view.Durability = (ushort)Mathf.Clamp(weapon.Durability, 1, ushort.MaxValue); }
                    break;
                default:
                    if (ItemCatalog.IsLoaded && ItemCatalog.Current.TryGet(reward.Key, out ItemDefinition armor))
                    { view.Id = armor.Id; view.Durability = (ushort)Mathf.Clamp(armor.Durability, 1, ushort.MaxValue); }
                    break;
                case ItemKind.Goods:
                    if (GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGet(reward.Key, out GoodsDefinition goods))
                    { view.Id = goods.Id; }
                    break;
            }
            return view;
        }

        public bool ContainsMouse(Vector2 mouse) { return Visible && Bounds.Contains(mouse); }
        public void BringToFront() { }

        public void Draw()
        {
            if (!Visible) return;
            EnsureStyles();
            Rect box = Bounds;
            UiFrame.Paint(box);
            // The early return after closing skips drawing the body in the same frame.
            if (UiFrame.Close(box)) { Close(); return; }
            if (_mode == Mode.Log) DrawLog(box);
            else DrawQuest(box);
        }

        private void DrawQuest(Rect box)
        {
            float x = box.x + Pad, w = box.width - Pad * 2f, y = box.y + Pad;
            var previous = GUI.color;
            // Event quests are tinted gold and daily quests with the info colour. The previous
            // colour is restored straight after so the tint only reaches the title.
            if (_quest.Category == QuestCategory.Event) GUI.color = EventColor;
            else if (_quest.Category == QuestCategory.Daily) GUI.color = DailyColor;
            UiFrame.Title(box, _quest.DisplayName);
            GUI.color = previous;
            y += 30f;

            GUI.Label(new Rect(x, y, w, 18f), NpcFunctionText.Tags(_quest, _log.TimesToday(_quest.Id)), _dimCentre);
            y += 20f;

            var objective = NpcFunctionText.Objective(_quest, _progress);
            // The countdown is appended only while the tracked escort is this quest.
            if (_quest.Kind == QuestKind.Escort && _escortQuest == _quest.Id)
                objective += Loc.T(" — còn ") + Clock(EscortSecondsLeft(Time.time));
            GUI.Label(new Rect(x, y, w, 20f), objective
                + "   ·   " + Money.Format(_rewardExp) + Loc.T(" kinh nghiệm, ")
                + Money.Format(_quest.RewardGold) + Loc.T(" vàng"), _dim);
            y += 22f;

            float bodyHeight = BodyHeight;
            GUI.Label(new Rect(x, y, w, bodyHeight), BodyText(), _body);
            y += bodyHeight;

            y = DrawRewards(x, y, w);
            y += 8f;

            switch (_status)
            {
                case QuestStatus.Available:
                    // An escort quest with no start NPC begins as soon as it is accepted, so the
                    // label says so.
                    if (UiButton.Draw(new Rect(x, y, w, Row), _quest.Kind == QuestKind.Escort && _quest.EscortStartNpc.Length == 0
                        ? Loc.T("Nhận — bắt đầu hộ tống") : Loc.T("Nhận nhiệm vụ")))
                        Act(QuestAction.Accept, _quest.Id);
                    y += Row + 6f;
                    break;
                case QuestStatus.Ready:
                    bool chosen = _quest.ChooseItems.Count <= 0 || _choice >= 0;
                    // When the page was opened from an NPC who is not the submit NPC, a travel
                    // button replaces submitting. An empty _npcKey falls through to the submit
                    // button.
                    if (_npcKey.Length > 0 && _npcKey != _quest.SubmitKey)
                    {
                        if (UiButton.Draw(new Rect(x, y, w, Row), Loc.T("Đi tới ") + NpcFunctionText.NpcName(_quest.SubmitKey) + Loc.T(" để trả")))
                            GoTo(_quest, _quest.SubmitKey);
                    }
                    else
                    {
                        // Submitting is disabled until a choice reward is picked whenever the
                        // quest has any. The choice byte is clamped to 0 when nothing is picked,
                        // which only happens when there are no choices.
                        GUI.enabled = chosen;
                        if (UiButton.Draw(new Rect(x, y, w, Row), chosen ? Loc.T("Trả nhiệm vụ") : Loc.T("Chọn một món thưởng ở trên")))
                            Act(QuestAction.Submit, _quest.Id, (byte)Mathf.Max(0, _choice));
                        GUI.enabled = true;
                    }
                    y += Row + 6f;
                    break;
                case QuestStatus.InProgress:
                    if (UiButton.Draw(new Rect(x, y, w, Row), Loc.T("Bỏ nhiệm vụ"))) Act(QuestAction.Abandon, _quest.Id);
                    y += Row + 6f;
                    break;
                default:
                    // Statuses without a button still reserve the row so the Close button stays
                    // where Bounds measured it.
                    y += Row + 6f;
                    break;
            }
            if (UiButton.Draw(new Rect(x, y, w, Row), Loc.T("Đóng"))) Close();
        }

        /// <summary>Phần thưởng dưới dạng ô giỏ đồ; ô "chọn" chỉ bấm được khi nhiệm vụ đã xong.</summary>
        private float DrawRewards(float x, float y, float w)
        {
            if (RewardsHeight <= 0f) return y;
            GUI.Label(new Rect(x, y, w, 18f), Loc.T("Phần thưởng:"), _bold);
            y += 20f;
            // Fixed rewards are shown only: never clickable or selected.
            for (int index = 0; index < _quest.RewardItems.Count; index++)
                RewardCellAt(x, y, index, _quest.RewardItems[index], false, false);
            y += RewardRows(_quest.RewardItems.Count) * RewardRowHeight;
            if (_quest.ChooseItems.Count == 0) return y;
            GUI.Label(new Rect(x, y, w, 18f), Loc.T("Chọn MỘT trong (bấm ô):"), _dim);
            y += 20f;
            bool ready = _status == QuestStatus.Ready;
            for (int index = 0; index < _quest.ChooseItems.Count; index++)
            {
                // Choice cells accept clicks only in Ready status, and the clicked index becomes
                // _choice, which the Submit action sends as its slot.
                if (RewardCellAt(x, y, index, _quest.ChooseItems[index], ready, _choice == index) && ready)
                    _choice = index;
            }
            y += RewardRows(_quest.ChooseItems.Count) * RewardRowHeight;
            return y;
        }

        private string BodyText()
        {
            switch (_status)
            {
                // Ready and finished states both show the completion text. In-progress shows
                // progress text, Closed shows a fixed notice, and anything else shows the offer.
                case QuestStatus.Ready: return _quest.DoneText;
                case QuestStatus.Done:
                case QuestStatus.DoneToday: return _quest.DoneText;
                case QuestStatus.InProgress: return _quest.ProgressText;
                case QuestStatus.Closed: return Loc.T("Sự kiện này hiện không mở.");
                default: return _quest.OfferText;
            }
        }

        private void DrawLog(Rect box)
        {
            float x = box.x + Pad, w = box.width - Pad * 2f, y = box.y + Pad;
            UiFrame.Title(box, Loc.T("Sổ nhiệm vụ · đã xong ") + _log.CompletedCount);
            y += 30f;

            // Called every log frame, but throttled internally so the catalog scan runs at most
            // twice a second.
            RefreshAvailable();
            // The active count is shown out of a fixed 10.
            string[] tabs = { Loc.T("Đang làm (") + _log.ActiveCount + "/" + 10 + ")",
                Loc.T("Chưa nhận (") + _available.Count + ")" };
            for (int index = 0; index < tabs.Length; index++)
            {
                var previous = GUI.color;
                if (index == _logTab) GUI.color = new Color(1f, 0.82f, 0.35f);
                // Each tab takes half the width. Switching tabs resets the scroll because the two
                // lists share _scroll.
                if (UiButton.Draw(new Rect(x + index * (w * 0.5f), y, w * 0.5f - 2f, 26f), tabs[index]) && index != _logTab)
                { _logTab = index; _scroll = Vector2.zero; }
                GUI.color = previous;
            }
            y += 30f;

            if (_logTab == 1)
            {
                DrawAvailable(x, y, w);
                y += LogHeight;
                if (UiButton.Draw(new Rect(x, y, w, Row), Loc.T("Đóng"))) Close();
                return;
            }

            // Active entries whose id is missing from the catalog, or any entries while the
            // catalog is unloaded, are silently left out.
            List<QuestDefinition> active = new List<QuestDefinition>();
            if (QuestCatalog.IsLoaded)
                foreach (KeyValuePair<ushort, int> entry in _log.Active)
                    if (QuestCatalog.Current.TryGetById(entry.Key, out QuestDefinition question)) active.Add(question);
            // Quests that reached their target sort first; within each group they sort by Order
            // (main, side, daily, other).
            active.Sort(delegate(QuestDefinition left, QuestDefinition right)
            {
                bool leftReady = _log.ProgressOf(left) >= left.TargetCount;
                bool rightReady = _log.ProgressOf(right) >= right.TargetCount;
                if (leftReady != rightReady) return leftReady ? -1 : 1;
                return Order(left).CompareTo(Order(right));
            });

            // The text column leaves 20 for the scrollbar and 70 for the right-hand buttons.
            float lineWidth = w - 20f - 70f;
            string[] wheres = new string[active.Count];
            string[] subLines = new string[active.Count];
            float[] whereHeights = new float[active.Count];
            float[] subHeights = new float[active.Count];
            float[] tops = new float[active.Count];
            float contentHeight = 0f;
            // Row heights vary with wrapped text, so they are measured first to place rows and
            // size the scroll content. Ready rows skip the location line. With a location of 18
            // and a sub line of 36, a row takes max(64, 61 + 54) + 10 = 125.
            for (int i = 0; i < active.Count; i++)
            {
                bool i_ready = _log.ProgressOf(active[i]) >= active[i].TargetCount;
                wheres[i] = i_ready ? "" : NpcFunctionText.Where(active[i]);
                subLines[i] = (i_ready ? active[i].DoneText : active[i].ProgressText) ?? "";
                // An empty progress or done text falls back to the offer text.
                if (subLines[i].Length == 0) subLines[i] = active[i].OfferText ?? "";
                whereHeights[i] = wheres[i].Length > 0 ? _where.CalcHeight(new GUIContent(wheres[i]), lineWidth) : 0f;
                subHeights[i] = subLines[i].Length > 0 ? _dim.CalcHeight(new GUIContent(subLines[i]), lineWidth) : 0f;
                tops[i] = contentHeight;
                contentHeight += Mathf.Max(64f, 22f + 19f + 20f + whereHeights[i] + subHeights[i]) + 10f;
            }

            Rect content = new Rect(0f, 0f, w - 20f, Mathf.Max(24f, contentHeight));
            _scroll = TouchScroll.Begin(new Rect(x, y, w, LogHeight), _scroll, content);
            if (active.Count == 0)
                GUI.Label(new Rect(0f, 0f, content.width, 22f),
                    Loc.T("Chưa nhận nhiệm vụ nào. Tới gặp NPC ở Thành Trì."), _dim);

            for (int index = 0; index < active.Count; index++)
            {
                QuestDefinition question = active[index];
                int progress = _log.ProgressOf(question);
                bool ready = progress >= question.TargetCount;
                float rowY = tops[index];
                if (index > 0)
                {
                    var ruleTint = GUI.color;
                    GUI.color = RuleColor;
                    // A divider sits 6 above every row after the first, inside the 10 units of
                    // spacing added per row.
                    GUI.DrawTexture(new Rect(0f, rowY - 6f, content.width, 1f), Texture2D.whiteTexture);
                    GUI.color = ruleTint;
                }
                var rowStyle = GUI.color;
                // Each row starts from the normal text colour and is restored afterwards, so one
                // row's tint does not leak into the next.
                GUI.color = UiInk.Text;
                if (question.Category == QuestCategory.Event) GUI.color = EventColor;
                else if (question.Category == QuestCategory.Daily) GUI.color = DailyColor;
                GUI.Label(new Rect(0f, rowY, lineWidth, 22f), (ready ? "? " : "") + question.DisplayName, _name);
                GUI.color = rowStyle;
                GUI.Label(new Rect(0f, rowY + 22f, lineWidth, 19f),
                    NpcFunctionText.Tags(question, _log.TimesToday(question.Id)), _dim);
                var objectiveText = NpcFunctionText.Objective(question, progress);
                if (question.Kind == QuestKind.Escort && _escortQuest == question.Id)
                    objectiveText += Loc.T(" — còn ") + Clock(EscortSecondsLeft(Time.time));
                if (ready) objectiveText += Loc.T(" — về trả ở ") + NpcFunctionText.NpcName(question.SubmitKey);
                GUI.Label(new Rect(0f, rowY + 41f, lineWidth, 20f), objectiveText, _objective);
                float subY = rowY + 61f;
                if (whereHeights[index] > 0f)
                {
                    GUI.Label(new Rect(0f, subY, lineWidth, whereHeights[index]), wheres[index], _where);
                    subY += whereHeights[index];
                }
                if (subHeights[index] > 0f)
                    GUI.Label(new Rect(0f, subY, lineWidth, subHeights[index]), subLines[index], _dim);

                // Abandon is offered on every active row regardless of progress.
                if (UiButton.Draw(new Rect(content.width - 64f, rowY + 4f, 64f, 24f), Loc.T("Bỏ")))
                    Act(QuestAction.Abandon, question.Id);
                // Nhiệm vụ đã xong thì dẫn về NPC trả; còn lại thì dẫn tới mục tiêu.
                if (ready)
                {
                    // Finished quests lead to their submit NPC; the others pass an empty key,
                    // which means the objective itself.
                    if (UiButton.Draw(new Rect(content.width - 64f, rowY + 30f, 64f, 24f), Loc.T("Trả")))
                        GoTo(question, question.SubmitKey);
                }
                else if (UiButton.Draw(new Rect(content.width - 64f, rowY + 30f, 64f, 24f), Loc.T("Đi tới")))
                    GoTo(question, "");
            }
            TouchScroll.End(true);
            y += LogHeight;
            if (UiButton.Draw(new Rect(x, y, w, Row), Loc.T("Đóng"))) Close();
        }

        private void RefreshAvailable()
        {
            // Runs at most every 0.5 s of unscaled time, so pausing game time does not freeze the
            // list.
            if (Time.unscaledTime < _availableAt) return;
            _availableAt = Time.unscaledTime + 0.5f;
            _available.Clear();
            if (!QuestCatalog.IsLoaded) return;
            foreach (QuestDefinition question in QuestCatalog.Current.All())
                if (_log.StatusOf(question, _level) == QuestStatus.Available) _available.Add(question);
            // Sorted by Order, then higher required level first within the same category.
            _available.Sort(delegate(QuestDefinition left, QuestDefinition right)
            { int order = Order(left).CompareTo(Order(right)); return order != 0 ? order : right.NeedLevel.CompareTo(left.NeedLevel); });
        }

        private void DrawAvailable(float x, float y, float w)
        {
            // Rows have a fixed height, so only the visible slice is drawn. At scroll 500: first =
            // 5 - 1 = 4 and last = 4 + 3 + 3 = 10, giving rows 4 to 9 (y 384 to 960) around the
            // 320-tall viewport.
            const float rowHeight = 96f;
            Rect content = new Rect(0f, 0f, w - 20f, Mathf.Max(24f, _available.Count * rowHeight));
            _scroll = TouchScroll.Begin(new Rect(x, y, w, LogHeight), _scroll, content);
            if (_available.Count == 0)
                GUI.Label(new Rect(0f, 0f, content.width, 22f), Loc.T("Chưa có nhiệm vụ nào nhận được lúc này."), _dim);
            int first = Mathf.Max(0, (int)(_scroll.y / rowHeight) - 1);
            int last = Mathf.Min(_available.Count, first + (int)(LogHeight / rowHeight) + 3);
            for (int index = first; index < last; index++)
            {
                QuestDefinition question = _available[index];
                float rowY = index * rowHeight;
                var previous = GUI.color;
                GUI.color = UiInk.Text;
                if (question.Category == QuestCategory.Event) GUI.color = EventColor;
                else if (question.Category == QuestCategory.Daily) GUI.color = DailyColor;
                GUI.Label(new Rect(0f, rowY, content.width - 80f, 22f), "! " + question.DisplayName + Loc.T("  (cấp ") + question.NeedLevel + ")", _name);
                GUI.color = previous;
                GUI.Label(new Rect(0f, rowY + 22f, content.width - 80f, 19f), NpcFunctionText.Tags(question, _log.TimesToday(question.Id)), _dim);
                GUI.Label(new Rect(0f, rowY + 41f, content.width, 38f), Loc.T("Nhận ở: ") + GiverWhere(question), _dim);
                if (UiButton.Draw(new Rect(content.width - 74f, rowY + 4f, 74f, 24f), Loc.T("Đi tới")))
                    GoTo(question, question.GiverKey);
                // Dividers sit 8 above each row's bottom edge and are skipped after the last row.
                if (index < _available.Count - 1)
                {
                    var ruleTint = GUI.color;
                    GUI.color = RuleColor;
                    GUI.DrawTexture(new Rect(0f, rowY + rowHeight - 8f, content.width, 1f), Texture2D.whiteTexture);
                    GUI.color = ruleTint;
                }
            }
            TouchScroll.End(true);
        }

        private static string GiverWhere(QuestDefinition quest)
        {
            return GiverOrSubmitWhere(quest.GiverKey);
        }

        private static string GiverOrSubmitWhere(string npcKey)
        {
            // Without the NPC catalog entry only the NPC name is shown. Otherwise it shows the
            // name plus the map's display name, or the raw map key when the map is unknown.
            if (!NpcCatalog.IsLoaded || !NpcCatalog.Current.TryGet(npcKey, out NpcDefinition npc))
                return NpcFunctionText.NpcName(npcKey);
            string map = MapCatalog.IsLoaded && MapCatalog.Current.TryGet(npc.MapKey, out MapDefinition mapDefinition)
                ? mapDefinition.DisplayName : npc.MapKey;
            return npc.DisplayName + " — " + map;
        }

        /// <summary>
        /// Sort rank: Main 0, Side 1, Daily 2, and every other category (Event included) 3. Public,
        /// so other code can share the same ordering.
        /// </summary>
        public static int Order(QuestDefinition quest)
        {
            switch (quest.Category)
            {
                case QuestCategory.Main: return 0;
                case QuestCategory.Side: return 1;
                case QuestCategory.Daily: return 2;
                default: return 3;
            }
        }

        private static string Clock(float seconds)
        {
            // Rounded up, so 61.2 seconds becomes 62 and shows "1:02", and the display reaches
            // 0:00 only when no time is left.
            int whole = Mathf.CeilToInt(seconds);
            return (whole / 60) + ":" + (whole % 60).ToString("00");
        }

        private void EnsureStyles()
        {
            // Styles are built once, on first use inside drawing, from GUI.skin. _title being set
            // marks the whole group as ready.
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter };
            _bold = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
            _body = new GUIStyle(GUI.skin.label) { wordWrap = true };
            _dim = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            _caption = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.UpperCenter, clipping = TextClipping.Clip };
            _title.normal.textColor = UiInk.Text; _bold.normal.textColor = UiInk.Text;
            _body.normal.textColor = UiInk.Text; _caption.normal.textColor = UiInk.Text;
            _dim.normal.textColor = UiInk.Dim;
            // The derived styles copy _bold or _dim after their base colours are set, then
            // override only colour or alignment.
            _name = new GUIStyle(_bold) { normal = { textColor = Color.white } };
            _dimCentre = new GUIStyle(_dim) { alignment = TextAnchor.MiddleCenter };
            _objective = new GUIStyle(_dim) { normal = { textColor = UiInk.Text } };
            _where = new GUIStyle(_dim) { normal = { textColor = UiInk.Gold } };
        }
    }
}
