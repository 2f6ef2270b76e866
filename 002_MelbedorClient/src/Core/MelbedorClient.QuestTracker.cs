/*
 * Draws the quest tracker on the HUD and handles the rename prompt, the death and revive dialog,
 * and incoming scripture state for the client. DrawQuestTracker rebuilds the active list from the
 * quest log each frame, and a throttled refresh rebuilds the available list. It then draws a
 * two-tab header and the body, registering hit rects in _trackerHits and _trackerRowHits so clicks
 * can be mapped back by index. The rename and revive flows each send one reliable intent packet
 * and hold a waiting flag or busy timer until the server's reply packet is applied. Scripture
 * packets update the role state and decide when the skill bar should be rebuilt for a class
 * change.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Melbedor.Client.Config;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.Ugui.Framework;
using Melbedor.Client.View.Ugui.Hud;
using Melbedor.Client.View.Ugui.World;
using Melbedor.Client.View.World;
using Melbedor.Shared.Ids;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Npcs;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Quests;
using Melbedor.Shared.Skills;
using Melbedor.Shared.Social;

namespace Melbedor.Client.Core
{
    public sealed partial class MelbedorClient : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when the list body was actually drawn. Every early exit leaves
        /// _trackerRows empty, because the clear runs first, so row hits from the previous frame
        /// cannot point into a stale list.
        /// </summary>
        bool DrawQuestTracker(bool hud, Rect safe)
        {
            _trackerRows.Clear();
            // Needs the HUD pass, a known local entity (id 0 means none) and a loaded catalog,
            // since every row is a catalog definition.
            if (!hud || _myEntityId == 0 || !QuestCatalog.IsLoaded) return false;
            if (_worldMap.Visible) return false;
            // Overlap is tested against the tracker rect before the header or plate are drawn, so
            // a panel hides the whole tracker, not just part of it.
            if (_panels.Overlaps(TrackerRect(safe))) return false;     // a window sits on the tracker — step aside

            // Active entries whose id is missing from the catalog are skipped silently, not shown
            // as blanks.
            foreach (KeyValuePair<ushort, int> pair in _questLog.Active)
            {
                QuestDefinition definition;
                if (QuestCatalog.Current.TryGetById(pair.Key, out definition)) _trackerRows.Add(definition);
            }
            // Ready to hand in first.
            _trackerRows.Sort(delegate(QuestDefinition a, QuestDefinition b) { return Ready(b).CompareTo(Ready(a)); });
            // Runs before the hidden check, so the available tab's data stays current while the
            // tracker is collapsed away. The refresh itself is throttled.
            RefreshTrackerAvailable();

            Rect box = TrackerRect(safe);
            if (_trackerHidden) return false;
            // The hover plate extends the box by 8 on every side, so a 200x300 box gives a 216x316
            // plate starting 8 up and left.
            Rect plate = new Rect(box.x - 8f, box.y - 8f, box.width + 16f, box.height + 16f);
            if (plate.Contains(HudPaint.Mouse)) _trackerBand.Fill(plate, new Color(0f, 0f, 0f, 0.55f));
            DrawTrackerHeader(safe);
            if (!TrackerBodyShowing) return false;
            // The body starts under the header and the list gap, and loses the same amount of
            // height, so it never overlaps the tabs.
            DrawTrackerBody(new Rect(box.x, box.y + TrackerHeader + TrackerListGap, box.width, box.height - TrackerHeader - TrackerListGap));
            return true;
        }

        static float TrackerTabTextSize
        {
            // Tab labels start from 10 on touch layouts and 13 otherwise, then HudPaint.Fit sizes
            // them against the room in each tab.
            get { return TouchMenu.Wanted ? 10f : 13f; }
        }

        /// <summary>The side tab has both axes on a phone, so the glyph goes too.</summary>
        static float TrackerTabSize
        {
            // 12 on touch layouts and 15 otherwise. It is only used for the fallback text drawn in
            // the jewel when the icon sprite is missing.
            get { return TouchMenu.Wanted ? 12f : 15f; }
        }

        /// <summary>
        /// Draws the two tab parallelograms, the pulsing jewel between them and the collapse sign.
        /// Each one is registered in _trackerHits with an id: 0 and 1 for the tabs, 2 for the jewel
        /// and 3 for the collapse control.
        /// </summary>
        void DrawTrackerHeader(Rect safe)
        {
            WorldBand band = _trackerBand;
            Rect bar = TrackerBarRect(safe);
            Rect jewel = TrackerDiamondRect(safe);
            Rect collapse = TrackerCollapseRect(safe);
            string[] labels = { Loc.T("Đang làm"), Loc.T("Chưa nhận") };
            float half = bar.width * 0.5f;
            bool mobile = TouchMenu.Wanted;
            // Each tab keeps half the jewel width plus a margin free next to the centre, so the
            // labels do not run under the jewel.
            float tabInset = TrackerDiamond * 0.5f + (mobile ? 5f : 12f);   // clear of the jewel — and that gap has to live on a phone too
            float labelGap = mobile ? 3f : 8f;
            // The left label also loses labelGap because its text rect starts labelGap past the
            // slant. The right label starts at tabInset and only needs that inset removed.
            float fitUp = half - TrackerSlant - tabInset - labelGap;
            float fitDown = half - TrackerSlant - tabInset;
            // Each label is fitted to its own width and the smaller size is used for both, so the
            // two tabs always show text at one size.
            float tabTextSize = Mathf.Min(HudPaint.Fit(band, labels[0], TrackerTabTextSize, 8f, fitUp),
                HudPaint.Fit(band, labels[1], TrackerTabTextSize, 8f, fitDown));
            for (int i = 0; i < 2; i++)
            {
                Rect slot = new Rect(bar.x + i * half, bar.y, half, bar.height);
                _trackerHits.Add(slot, i);
                // A tab shows as active only when it is the selected tab and the tracker is
                // expanded. A collapsed tracker shows both tabs dark.
                bool on = _trackerTab == i && !_trackerCollapsed;
                float join = TrackerSlant * 0.5f + 1f;          // stack flush, with a fraction in hand for the seam
                // The left tab widens to the right and the right tab starts earlier by join, so
                // the two slanted shapes overlap at the seam.
                Rect tab = i == 0 ? new Rect(slot.x, slot.y, slot.width + join, slot.height)
                    : new Rect(slot.x - join, slot.y, slot.width + join, slot.height);
                HudPaint.Parallelogram(band, tab, on ? TrackerActive : TrackerDark, TrackerSlant, mobile);
                Rect text = i == 0 ? new Rect(slot.x + TrackerSlant + labelGap, slot.y, fitUp, slot.height)
                    : new Rect(slot.x + tabInset, slot.y, fitDown, slot.height);
                band.Text(text, labels[i], tabTextSize, on ? new Color(1f, 0.82f, DoubleClickSeconds) : new Color(1f, 0.95f, 0.84f),
                    TextAlignmentOptions.Center, null, false);
            }

            /* The glow is drawn as stacked flat layers under the jewel. */
            float pulse = 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.8f));
            // The sine term runs 0..1, so pulse runs 0.55..1.0 with a period of about 2.24 s. The
            // outer layer peaks at alpha 0.22 and the inner one at 0.75.
            HudPaint.Diamond(band, Grow(jewel, 7f), new Color(1f, 0.78f, 0.30f, 0.22f * pulse));
            HudPaint.Diamond(band, Grow(jewel, 3.5f), new Color(1f, 0.82f, 0.38f, 0.75f * pulse));
            HudPaint.Diamond(band, jewel, TrackerDiamondFill);
            Sprite mark = ArtLibrary.Sprite("Icon/Item", 127);
            if (mark != null)
            {
                // The diamond wears the quest-item icon.
                float size = Mathf.Round(jewel.width * 0.52f);
                // The icon is 52% of the jewel width, centred, and every coordinate is rounded so
                // the glyph lands on whole pixels.
                Rect glyph = new Rect(Mathf.Round(jewel.center.x - size * 0.5f), Mathf.Round(jewel.center.y - size * 0.5f), size, size);
                band.Image(ItemView.IconFit(glyph, mark, 0f), mark, Color.white);
            }
            else band.Text(jewel, Loc.T("Sổ"), TrackerTabSize, Color.white, TextAlignmentOptions.Center, null, false);
            _trackerHits.Add(jewel, 2);
            // By default the collapse plate reaches from just inside the bar's right slant to the
            // collapse rect's right edge. The left-side variant mirrors this from the collapse
            // rect's left edge to just past the bar's left slant.
            float slant = bar.xMax - TrackerSlant - 3f;
            Rect sign = new Rect(slant, collapse.y, collapse.xMax - slant, collapse.height);
            if (TrackerCollapseOnLeft) sign = new Rect(collapse.x, collapse.y, bar.x + TrackerSlant + 3f - collapse.x, collapse.height);
            if (TrackerCollapseOnLeft) HudPaint.SlantRightDown(band, sign, TrackerCollapseFill, TrackerSlant);
            else HudPaint.Parallelogram(band, sign, TrackerCollapseFill, TrackerSlant, TouchMenu.Wanted);
            Vector2 center = new Vector2(Mathf.Round(sign.center.x), Mathf.Round(sign.center.y));
            Color markColor = new Color(1f, 0.95f, 0.84f);
            // A 10x2 bar is always drawn, and a 2x10 bar is added when collapsed. The sign reads
            // as a plus when the tracker is collapsed and as a minus when it is open.
            band.Fill(new Rect(center.x - 5f, center.y - 1f, 10f, 2f), markColor);
            if (_trackerCollapsed) band.Fill(new Rect(center.x - 1f, center.y - 5f, 2f, 10f), markColor);
            _trackerHits.Add(collapse, 3);
        }

        /// <summary>
        /// Expands a rect by the same amount on each side, keeping the centre. A 20x20 rect grown
        /// by 7 becomes 34x34, shifted 7 up and left.
        /// </summary>
        static Rect Grow(Rect rect, float by)
        {
            return new Rect(rect.x - by, rect.y - by, rect.width + by * 2f, rect.height + by * 2f);
        }

        /// <summary>
        /// Lays out the rows of the selected tab inside a scrolling clip. Row rects are local to
        /// the clip, so y runs from 0 at the viewport top and the scroll offset is subtracted from
        /// it.
        /// </summary>
        void DrawTrackerBody(Rect box)
        {
            List<QuestDefinition> list = _trackerTab == 0 ? _trackerRows : _trackerAvailable;
            float top = box.y + 2f;
            if (list.Count == 0)
            {
                // With nothing to list, the clip is collapsed to an empty rect and a single fitted
                // message is drawn in its place.
                UiPlace.At(_trackerClip, Rect.zero);
                string empty = _trackerTab == 0 ? Loc.T("Chưa nhận nhiệm vụ nào") : Loc.T("Chưa có nhiệm vụ nhận được");
                Rect line = new Rect(box.x + 8f, top, box.width - 16f, TrackerEmptyRow);
                _trackerBand.Text(line, empty, HudPaint.Fit(_trackerBand, empty, TrackerLineSize, 8f, line.width), TrackerLineColor,
                    TextAlignmentOptions.MidlineLeft, null, false);
                return;
            }

            Rect viewport = new Rect(box.x, top, box.width, box.yMax - top - 2f);
            // Each row takes TrackerRow plus 2 spacing. For example, with 40-high rows, 5 rows
            // need 210; a 150 viewport then overflows and maxScroll is 60.
            float totalHeight = list.Count * (TrackerRow + 2f);
            // The 0.5 margin keeps rounding noise from showing a scrollbar when the rows fit
            // exactly.
            bool overflow = totalHeight > viewport.height + 0.5f;
            // When it overflows, 12 px on the right is given up for the scrollbar track.
            float width = overflow ? viewport.width - 12f : viewport.width;
            float maxScroll = Mathf.Max(0f, totalHeight - viewport.height);

            if (viewport.Contains(HudPaint.Mouse) && UnityEngine.Input.mouseScrollDelta.y != 0f)
            {
                // One wheel notch moves the list 40 px, and wheel-up lowers the offset. The clamp
                // that follows also corrects any offset left over when the list has shrunk.
                _trackerScroll.y -= UnityEngine.Input.mouseScrollDelta.y * 40f;
            }
            _trackerScroll.y = Mathf.Clamp(_trackerScroll.y, 0f, maxScroll);
            UiPlace.At(_trackerClip, viewport);
            // Row hits record indices into this list, so it is stored to turn a clicked index back
            // into a quest.
            _trackerShown = list;

            for (int i = 0; i < list.Count; i++)
            {
                Rect row = new Rect(2f, i * (TrackerRow + 2f) - _trackerScroll.y, width - 4f, TrackerRow);
                if (row.yMax < 0f || row.y > viewport.height) continue;   // rows that have scrolled out are not drawn nor clickable
                _trackerRowHits.Add(row, i);
                if (_trackerTab == 0) DrawActiveRow(list[i], row);
                else DrawAvailableRow(list[i], row);
            }
            if (overflow)
            {
                Rect track = new Rect(viewport.width - 8f, 0f, 6f, viewport.height);
                // The thumb is scaled by the visible fraction but never shorter than 16. In the
                // 210/150 example it is about 107 high, and at scroll 30 its top sits at
                // 30/60*(150-107) ≈ 21.
                float thumbHeight = Mathf.Max(16f, viewport.height * viewport.height / totalHeight);
                float thumbY = maxScroll > 0f ? _trackerScroll.y / maxScroll * (viewport.height - thumbHeight) : 0f;
                _trackerList.Fill(track, TrackerBarTrack);
                _trackerList.Fill(new Rect(track.x, thumbY, track.width, thumbHeight), TrackerBarThumb);
            }
        }

        /// <summary>
        /// Draws one row of the available tab. The name line is tinted by category, and on desktop
        /// it adds the required level and a second line naming the giving NPC.
        /// </summary>
        void DrawAvailableRow(QuestDefinition quest, Rect row)
        {
            Color tone = quest.Category == QuestCategory.LeagueHunt ? new Color(1f, 0.62f, 0.25f)
                : quest.Category == QuestCategory.Daily ? new Color(0.55f, 0.85f, 1f) : new Color(1f, 0.78f, DoubleClickSeconds);
            TrackerLabel(new Rect(row.x + 6f, row.y + TrackerRowPad, row.width - 12f, TrackerLine),
                "! " + quest.DisplayName + (TouchMenu.Wanted ? "" : Loc.T("  (cấp ") + quest.NeedLevel + ")"), TrackerNameSize, HudPaint.SkinText * tone);
            if (TouchMenu.Wanted) return;        // one line on a phone
            TrackerLabel(new Rect(row.x + 6f, row.y + TrackerRowPad + TrackerLine - 2f, row.width - 12f, TrackerLine),
                Loc.T("Nhận ở: ") + NpcFunctionText.NpcName(quest.GiverKey), TrackerLineSize, TrackerLineColor);
        }

        /// <summary>The «Chưa nhận» list, asked of the catalog at most twice a second.</summary>
        void RefreshTrackerAvailable()
        {
            // The catalog scan runs at most every 0.5 s of unscaled time, so it keeps running
            // while the game is paused.
            if (Time.unscaledTime < _trackerAvailableAt) return;
            _trackerAvailableAt = Time.unscaledTime + 0.5f;
            _trackerAvailable.Clear();
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            // Without a local entity the list is left empty until the next throttled pass, since
            // status depends on the player's level.
            if (me == null) return;
            foreach (QuestDefinition definition in QuestCatalog.Current.All())
            {
                if (_questLog.StatusOf(definition, me.Level) == QuestStatus.Available) _trackerAvailable.Add(definition);
            }
            _trackerAvailable.Sort(delegate(QuestDefinition a, QuestDefinition b)
            {
                int rank = QuestPanel.Order(a).CompareTo(QuestPanel.Order(b));
                // Sorts by the quest panel's order first, and within the same order higher
                // required levels come first.
                return rank != 0 ? rank : b.NeedLevel.CompareTo(a.NeedLevel);
            });
        }

        /// <summary>
        /// Draws one active-tab row. A finished quest gets a check mark and the completed tint in
        /// place of its category colour. On desktop the second line names the NPC to hand it in to,
        /// or shows objective progress.
        /// </summary>
        void DrawActiveRow(QuestDefinition quest, Rect row)
        {
            bool done = Ready(quest);
            Color tone = done ? new Color(1f, 0.78f, DoubleClickSeconds)
                : quest.Category == QuestCategory.LeagueHunt ? new Color(1f, 0.62f, 0.25f)
                : quest.Category == QuestCategory.Daily ? new Color(0.55f, 0.85f, 1f) : Color.white;
            TrackerLabel(new Rect(row.x + 6f, row.y + TrackerRowPad, row.width - 12f, TrackerLine), (done ? "✔ " : "") + quest.DisplayName,
                TrackerNameSize, HudPaint.SkinText * tone);
            if (TouchMenu.Wanted) return;
            string detail = done ? Loc.T("✔ Về trả: ") + NpcFunctionText.NpcName(quest.SubmitKey)
                : NpcFunctionText.Objective(quest, _questLog.ProgressOf(quest));
            if (quest.Kind == QuestKind.Escort && _questPanel.EscortQuestId == quest.Id)
            {
                // Only the escort currently running in the quest panel shows a timer. Seconds
                // round up and are shown as m:ss, so 125.2 seconds left displays as 2:06.
                int left = Mathf.CeilToInt(_questPanel.EscortSecondsLeft(Time.time));
                detail += " · " + (left / 60) + ":" + (left % 60).ToString("00");
            }
            TrackerLabel(new Rect(row.x + 6f, row.y + TrackerRowPad + TrackerLine - 2f, row.width - 12f, TrackerLine), detail, TrackerLineSize, TrackerLineColor);
        }

        bool Ready(QuestDefinition quest)
        {
            // A quest counts as ready once logged progress reaches its target count. Values past
            // the target also count.
            return _questLog.ProgressOf(quest) >= quest.TargetCount;
        }

        /// <summary>The ! / ? sign this quest shows over an NPC, the quest panel's own rule.</summary>
        NpcQuestMark QuestSignFor(NpcDefinition npc)
        {
            EntityView me = _world != null ? _world.Get(_myEntityId) : null;
            // Returns None when there is no local entity, no NPC or no loaded catalog, because the
            // mark depends on the player's level and the catalog's quests at that NPC.
            if (me == null || npc == null || !QuestCatalog.IsLoaded) return NpcQuestMark.None;
            return _questLog.NpcMark(npc.Key, QuestCatalog.Current.AtNpc(npc.Key), me.Level);
        }

        /// <summary>The tracked task: finish it where you are, or head for who you owe it to.</summary>
        void TrackQuest(QuestDefinition quest)
        {
            // Destinations are tried in order: a running escort's point, then the hint spot of an
            // unfinished quest, then an NPC. The NPC is the submitter when the quest is ready and
            // the giver otherwise.
            bool ready = Ready(quest);
            if (!ready && quest.Kind == QuestKind.Escort && _questPanel.EscortQuestId == quest.Id)
            {
                StartAutoTravel(quest.EscortMap, quest.EscortX, quest.EscortY, null);
                return;
            }
            // An unfinished task with a hint spot heads for that spot first.
            if (!ready && quest.HasHint)
            {
                TravelOrAsk(quest.HintMap, quest.HintX, quest.HintY, null, quest, true);
                return;
            }
            NpcDefinition npc;
            string key = ready ? quest.SubmitKey : quest.GiverKey;
            // If the NPC catalog is not loaded or lacks the key, nothing happens.
            if (NpcCatalog.IsLoaded && NpcCatalog.Current.TryGet(key, out npc)) TravelOrAsk(npc.MapKey, npc.X, npc.Y, npc, quest, true);
        }

        /// <summary>The tracker's own small slot.</summary>
        void TrackerLabel(Rect rect, string text, float size, Color color)
        {
            // Same as the band text call but drawn into the list layer, so it is clipped with the
            // rows. 12 is passed as the floor argument to Fit, in place of the 8 used for the
            // header.
            _trackerList.Text(rect, text, HudPaint.Fit(_trackerList, text, size, 12f, rect.width), color, TextAlignmentOptions.MidlineLeft, null, false);
        }

        static int TrackerNameSize
        {
            get { return TouchMenu.Wanted ? 17 : 16; }
        }

        static int TrackerLineSize
        {
            get { return TouchMenu.Wanted ? 14 : 14; }
        }

        /// <summary>
        /// Starts the draft from the current name and asks for keyboard focus, which the window
        /// hands over on its next layout event.
        /// </summary>
        void OpenRenamePrompt()
        {
            _renamePromptOpen = true;
            _renameDraft = MyCharacterName;
            _renameFocus = true;
        }

        Rect RenamePromptRect
        {
            get
            {
                Rect safe = HudLayout.Safe;
                // Up to 420 wide, keeping 16 px clear on each side of narrow safe areas. A
                // 360-wide safe area gives a 328-wide prompt at safe.x + 16, placed 30% of the way
                // down.
                float width = Mathf.Min(420f, safe.width - 32f);
                return new Rect(safe.x + (safe.width - width) * 0.5f, safe.y + safe.height * 0.30f, width, 140f);
            }
        }

        bool PointerOverRenamePrompt(Vector2 point)
        {
            // Lets input code treat points over the open prompt as taken by it.
            return _renamePromptOpen && RenamePromptRect.Contains(point);
        }

        void DrawRenamePrompt()
        {
            if (!_renamePromptOpen) return;
            GUI.BringWindowToFront(9121);
            // Window id 9121 has to match the id used for the focus call inside DrawRenameWindow.
            GUI.Window(9121, RenamePromptRect, DrawRenameWindow, GUIContent.none, GUIStyle.none);
            GUI.BringWindowToFront(9121);
        }

        /// <summary>
        /// Draws the prompt contents in window-local coordinates. Enter confirms and Escape
        /// cancels, in addition to the two buttons.
        /// </summary>
        void DrawRenameWindow(int id)
        {
            Rect box = new Rect(0f, 0f, RenamePromptRect.width, RenamePromptRect.height);
            GUI.Box(box, GUIContent.none);
            GUI.Box(box, GUIContent.none);
            float x = box.x + 10f;
            float width = box.width - 20f;
            float y = box.y + 8f;
            Color restore = GUI.color;
            GUI.color = new Color(1f, 0.85f, 0.55f);
            GUI.Label(new Rect(x, y, width, 22f), Loc.T("Thẻ Đổi Tên — nhập tên nhân vật mới"));
            GUI.color = restore;
            y += 22f;
            GUI.Label(new Rect(x, y, width, 20f), 5 + "–" + 24 + Loc.T(" ký tự, chữ và số. Tên cũ được giữ cho bạn 7 ngày."));
            y += 26f;
            Event key = Event.current;
            bool enter = key.type == EventType.KeyDown && (key.keyCode == KeyCode.Return || key.keyCode == KeyCode.KeypadEnter);
            bool escape = key.type == EventType.KeyDown && key.keyCode == KeyCode.Escape;
            GUI.SetNextControlName(RenameField);
            // The field caps input at 24 characters, the upper bound given in the hint line above
            // it.
            _renameDraft = UiInput.Text(new Rect(x, y, width, 30f), _renameDraft ?? "", 24);
            // Keyboard focus is handed over on the layout pass.
            if (_renameFocus && key.type == EventType.Layout)
            {
                GUI.FocusWindow(9121);
                GUI.FocusControl(RenameField);
                _renameFocus = false;
            }
            y += 34f;
            string proposed = CharacterNameRules.Normalize(_renameDraft);
            // Confirm is allowed only for a valid normalised name that differs from the current
            // one, and never while a request is pending.
            bool okay = CharacterNameRules.IsValid(proposed) && proposed != MyCharacterName && !_renameWaiting;
            float half = (width - 6f) * 0.5f;
            bool was = GUI.enabled;
            GUI.enabled = okay;
            // Enter counts only when the name is allowed, so pressing it on an invalid draft does
            // nothing and does not consume the key.
            bool confirm = GUI.Button(new Rect(x, y, half, 30f), _renameWaiting ? Loc.T("Đang đổi…") : Loc.T("Đổi tên")) || (enter && okay);
            GUI.enabled = was;
            bool cancel = GUI.Button(new Rect(x + half + 6f, y, half, 30f), Loc.T("Huỷ")) || escape;
            // Confirm is checked before cancel. The key event is consumed only when it was the key
            // that acted, so other handlers still see unrelated keys.
            if (confirm && okay) { SendRename(proposed); if (enter) key.Use(); }
            else if (cancel) { CloseRenamePrompt(); if (escape) key.Use(); }
        }

        void CloseRenamePrompt()
        {
            _renamePromptOpen = false;
            _renameDraft = "";
            // Setting keyboardControl to 0 drops focus from the name field, so typing no longer
            // goes into the hidden control.
            GUIUtility.keyboardControl = 0;
        }

        void SendRename(string name)
        {
            if (_myEntityId == 0) return;
            // Set before sending. It disables the confirm button until ApplyRenameResult clears
            // it.
            _renameWaiting = true;
            PacketWriter writer = new PacketWriter(_sendBuffer);
            new RenameIntentPacket { Name = name }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        void ApplyRenameResult(RenameResultPacket packet)
        {
            // Any reply ends the wait. Only Ok closes the prompt, so after a failure the draft
            // stays open for another try.
            _renameWaiting = false;
            if (packet.Result == RenameResult.Ok)
            {
                CloseRenamePrompt();
                ShowNotice(Loc.T("Đã đổi tên thành «") + packet.Name + "».");
                return;
            }
            ShowNotice(RenameResultText(packet.Result));
        }

        /// <summary>
        /// Maps each server result to a player notice. Any result not listed falls through to the
        /// generic failure text.
        /// </summary>
        static string RenameResultText(RenameResult result)
        {
            switch (result)
            {
                case RenameResult.NoCard: return Loc.T("Bạn không còn Thẻ Đổi Tên.");
                case RenameResult.InvalidName: return Loc.T("Tên dài ") + 5 + "–" + 24 + Loc.T(" ký tự, chỉ gồm chữ, số và dấu cách đơn.");
                case RenameResult.SameName: return Loc.T("Tên mới trùng tên hiện tại.");
                case RenameResult.NameTaken: return Loc.T("Tên này đã có người dùng.");
                case RenameResult.NameReserved: return Loc.T("Tên này vừa được người khác đổi đi, đang giữ chỗ cho họ. Chọn tên khác nhé.");
                case RenameResult.Busy: return Loc.T("Đang bận (giao dịch / đang đổi tên). Thử lại sau giây lát.");
                default: return Loc.T("Không đổi được tên lúc này. Thẻ vẫn còn trong túi.");
            }
        }

        /// <summary>Once per death, asks the server; its reply opens the dialog.</summary>
        void TickRevive(EntityView me)
        {
            // A living or absent player resets the whole flow. This lets the next death send a new
            // request, and it closes the dialog without waiting for the server.
            if (me == null || me.IsAlive)
            {
                _reviveAsked = false;
                _reviveOpen = false;          // the reborn round closes it locally, before the ack even arrives
                _reviveBusyUntil = 0f;
                return;
            }
            if (_reviveAsked) return;
            _reviveAsked = true;          // "let the server decide" once per death — the reply opens the dialog
            // Asks with Wait only; the server's reply decides whether the dialog opens.
            SendReviveIntent(ReviveChoice.Wait);
        }

        void SendReviveIntent(ReviveChoice choice)
        {
            if (_myEntityId == 0) return;
            PacketWriter writer = new PacketWriter(_sendBuffer);
            new ReviveIntentPacket { Choice = choice }.Write(ref writer);
            _transport.SendReliable(writer.Written());
        }

        void ApplyReviveResult(ReviveResultPacket result)
        {
            // A cost of zero or less in the reply keeps the last known cost, so it is not
            // overwritten.
            if (result.InPlaceGemCost > 0) _reviveGemCost = result.InPlaceGemCost;
            // Any reply ends the 4 s busy window started by a button press, which re-enables the
            // dialog buttons.
            _reviveBusyUntil = 0f;
            switch (result.Outcome)
            {
                // Waiting, NotEnoughGems and Failed keep the dialog up so the player can choose
                // again. Any other outcome is treated as revived and closes it.
                case ReviveOutcome.Waiting:
                    _reviveOpen = true;
                    return;
                case ReviveOutcome.NotEnoughGems:
                    _reviveOpen = true;
                    ShowNotice(Loc.T("Không đủ ngọc để hồi sinh tại chỗ (cần ") + _reviveGemCost + Loc.T(" ngọc)."));
                    return;
                case ReviveOutcome.Failed:
                    _reviveOpen = true;
                    ShowNotice(Loc.T("Chưa về thành được — thử lại."));
                    return;
                default:
                    _reviveOpen = false;          // Revived, in place or in town: the sprite wakes up a moment later
                    return;
            }
        }

        void DrawReviveDialog(Rect safe)
        {
            if (!_reviveOpen) return;
            if (_reviveBody == null)
            {
                // Built lazily on the first draw, since GUI.skin can only be read during a GUI
                // pass, and then reused.
                _reviveBody = new GUIStyle(GUI.skin.label) { wordWrap = true, alignment = TextAnchor.MiddleCenter, fontSize = 15 };
                _reviveBody.normal.textColor = new Color(1f, 0.93f, 0.78f);
            }

            float height = 167f;
            Rect box = new Rect(safe.center.x - 210f, safe.center.y - height * 0.5f, 420f, height);
            UiFrame.PaintDark(box, Loc.T("Bạn đã gục"), 56f);
            Rect body = UiFrame.Body(box, 56f);
            GUI.Label(new Rect(body.x + 6f, body.y, body.width - 12f, body.height),
                _vipRevives > 0 ? (Loc.T("Hồi sinh tại chỗ miễn phí (VIP — hôm nay còn ") + _vipRevives + Loc.T(" lượt), hoặc về thành gần nhất.")) :
                Loc.T("Hồi sinh tại chỗ tốn ") + _reviveGemCost + Loc.T(" ngọc (đang có ") + _myGems + Loc.T("), hoặc về thành gần nhất miễn phí."), _reviveBody);

            // Buttons stay disabled for up to 4 s after a choice, or until a reply clears the
            // window, so a second request is not sent meanwhile.
            bool busy = Time.time < _reviveBusyUntil;
            bool was = GUI.enabled;
            GUI.enabled = was && !busy;
            Rect footer = UiFrame.Footer(box, 56f);
            float rowY = footer.y + 10f;
            if (UiButton.Draw(new Rect(footer.center.x - 180f - 8f, rowY, 180f, 34f),
                _vipRevives > 0 ? Loc.T("Hồi sinh tại chỗ (miễn phí)") : Loc.T("Hồi sinh tại chỗ (") + _reviveGemCost + Loc.T(" ngọc)")))
            {
                // Without free VIP revives, the gem balance is checked locally first and a short
                // balance is reported without contacting the server.
                if (_vipRevives <= 0 && _myGems < _reviveGemCost)
                {
                    ShowNotice(Loc.T("Không đủ ngọc để hồi sinh tại chỗ (cần ") + _reviveGemCost + Loc.T(" ngọc)."));
                }
                else
                {
                    _reviveBusyUntil = Time.time + 4f;
                    SendReviveIntent(ReviveChoice.InPlace);
                }
            }
            if (UiButton.Draw(new Rect(footer.center.x + 8f, rowY, 180f, 34f), Loc.T("Về thành")))
            {
                _reviveBusyUntil = Time.time + 4f;
                SendReviveIntent(ReviveChoice.Town);
            }
            GUI.enabled = was;
        }

        /// <summary>Matches the rect of DrawReviveDialog so the click guard covers it.</summary>
        Rect ReviveDialogRect()
        {
            // Returns an empty rect while closed. Its size and centring repeat the numbers in
            // DrawReviveDialog and must change together with them.
            if (!_reviveOpen) return new Rect(0f, 0f, 0f, 0f);
            Rect safe = HudLayout.Safe;
            float height = 167f;
            return new Rect(safe.center.x - 210f, safe.center.y - height * 0.5f, 420f, height);
        }

        /// <summary>
        /// Resets all scripture state to empty, with no roles and no cooldown, and drops any
        /// pending class-switch rebuild.
        /// </summary>
        void ClearScripture()
        {
            _scriptureOpened = null;
            _scriptureActiveRole = RoleId.None;
            _scriptureHomeRole = RoleId.None;
            _scriptureSwitchReadyAt = 0f;
            _skillBarClassSwitch = false;
        }

        void ApplyScriptureState(ScriptureStatePacket packet)
        {
            // A class changeover is the ONLY trigger for the hand-rebuild: an idle snapshot and a
            // first paint must not wipe the player's arrangement.
            if (packet.Result == ScriptureResult.Ok && !_scriptureActiveRole.IsNone
                && packet.ActiveRole != _scriptureActiveRole)
            {
                // Requires a known previous role, so the first snapshot after ClearScripture (role
                // None) never triggers the rebuild.
                _skillBarClassSwitch = true;
            }
            // A missing opened list becomes an empty array, so later readers need no null check.
            _scriptureOpened = packet.Opened ?? new ushort[0];
            _scriptureActiveRole = packet.ActiveRole;
            _scriptureHomeRole = packet.HomeRole;
            // The cooldown is counted from arrival on game time. A cooldown of 0 makes switching
            // available at once.
            _scriptureSwitchReadyAt = Time.time + packet.SwitchCooldownSeconds;
            // A plain State snapshot stops here. It does not touch the panel's waiting flag or
            // message and does not rebuild the board.
            if (packet.Result == ScriptureResult.State) return;
            _scripturePanel.Waiting = false;
            string name = "";
            SkillDefinition skill;
            if (packet.NewSkillId != 0
                && SkillCatalogs.Skills != null && SkillCatalogs.Skills.TryGet(packet.NewSkillId, out skill))
            {
                name = skill.DisplayName;
            }
            string message = ScriptureBoard.Describe(packet.Result, name);
            _scripturePanel.MessageGood = packet.Result == ScriptureResult.Ok;
            _scripturePanel.Message = message;
            // Ok repeats the board's own line: one toast per action.
            if (packet.Result != ScriptureResult.Ok || packet.NewSkillId != 0) ShowNotice(message);
            RebuildSkillBoard();
        }
    }
}
