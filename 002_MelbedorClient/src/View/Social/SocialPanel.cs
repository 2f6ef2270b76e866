/*
 * Draws the party window with Unity IMGUI and turns button presses into SocialCommand values that
 * the caller drains through TakeCommand. Bind must supply the SocialState and the player's own
 * name before Draw shows anything. Draw paints the frame, then DrawParty lays out either a lone
 * invite row when outside a party, or a scrolling member table followed by the applications list,
 * the invite row and the leave button. Invite popups come from DrawInvites, which uses the state
 * passed to it and ignores Visible, then clears each answered invite on that state. Commands wait
 * in a pending slot that is read before a second slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Social;

namespace Melbedor.Client.View.Social
{
    /// <summary>Cửa sổ tổ đội: danh sách thành viên, đơn xin vào, rủ người và rời đội.
    /// Lời mời được vẽ riêng trên màn hình, ngoài cửa sổ.</summary>
    public sealed class SocialPanel : IFramedPanel
    {
        private const float Width = 380f;
        private const float RowHeight = 22f;
        private const float RowGap = 8f;      // Khoảng cách mỗi hàng
        private const float Pad = 8f;
        private Vector2 _scroll;
        /// <summary>
        /// Holds one command only: a second Queue call before TakeCommand replaces the first, so
        /// the last press in a frame wins.
        /// </summary>
        private SocialCommand _pending; // Lệnh chờ lấy ở frame sau
        private bool _hasPending;
        private GUIStyle _dimStyle;
        private GUIStyle _rowStyle;
        private GUIStyle _dimRowStyle;
        private GUIStyle _cellStyle;
        private GUIStyle _cellDimStyle;
        /// <summary>Cấp VIP của mình; từ 9 trở lên thì hiện nút Tới.</summary>
        public int VipLevel;

        private GUIStyle _titleStyle;
        private SocialCommand _second; // Lệnh thứ hai + cờ báo
        private bool _hasSecond;
        private const float InviteWidth = 340f;
        private const float InviteHeight = 62f;
        private SocialState _social;

        /// <summary>
        /// Control rows are at least 28 high and grow with UiInput.Height.
        /// </summary>
        private static float ControlRow => Mathf.Max(28f, UiInput.Height);
        public bool Visible { get; set; }
        /// <summary>Mở cửa sổ tổ đội.</summary>
        public void OpenParty() => Visible = true;
        public Rect Bounds
        {
            get
            {
                Rect safe = HudLayout.Safe;
                // Height is capped at 400 and at the safe height minus 4, and the window is
                // centred. Example: a 800x600 safe area at the origin gives (210, 100, 380, 400).
                float height = Mathf.Min(400f, safe.height - 4f);
                return new Rect(safe.x + (safe.width - Width) * 0.5f, safe.y + (safe.height - height) * 0.5f, Width, height);
            }
        }

        /// <summary>
        /// Left empty; the window has no stacking order to change.
        /// </summary>
        public void BringToFront() { }

        public bool ContainsMouse(Vector2 mouse)
        {
            return Visible && Bounds.Contains(mouse);
        }

        /// <summary>Lệnh xã giao đang chờ — chỉ lấy 1 lần.</summary>
        public bool TakeCommand(out SocialCommand command)
        {
            // The pending command is returned first and the second slot only on a later call; each
            // flag is cleared when read so every command is delivered once. With no second command
            // the out value still holds the old _second, but the return is false.
            if (_hasPending)
            {
                command = _pending;
                _hasPending = false;
                return true;
            }
            command = _second;
            bool second = _hasSecond;
            _hasSecond = false;
            return second;
        }

        void Queue(PartyAction action, string target = "")
        {
            // Target defaults to empty for actions that name nobody, such as Leave or Accept.
            _pending = new SocialCommand { HasParty = true, PartyAction = action, Target = target };
            _hasPending = true;
        }

        void Queue(GuildAction action, string target = "")
        {
            _pending = new SocialCommand { HasGuild = true, GuildAction = action, Target = target };
            _hasPending = true;
        }

        /// <summary>Lệnh thứ hai, được lấy sau lệnh chính.</summary>
        void QueueSecond(GuildAction action, string target = "")
        {
            _second = new SocialCommand { HasGuild = true, GuildAction = action, Target = target };
            _hasSecond = true;
        }
        /// <summary>Lời mời đang chờ — vẽ riêng ngoài Bounds để cửa sổ đóng mà nó vẫn ở đó.</summary>
        public void DrawInvites(SocialState social)
        {
            Rect safe = HudLayout.Safe;
            bool hasParty = !string.IsNullOrEmpty(social.PartyInviteFrom);
            bool hasGuild = !string.IsNullOrEmpty(social.GuildInviteFrom);
            bool hasApplication = !string.IsNullOrEmpty(social.GuildApplicantFrom);
            // Lời mời hiện lại mọi frame cho tới khi ai đó bấm đồng ý hoặc từ chối.
            bool clearParty = false, clearGuild = false, clearApplication = false;
            if (hasParty)
            {
                // Each kind has a fixed slot (party 0, guild 1, application 2), so a box keeps its
                // place even when the others are absent.
                DrawInvite(InviteBox(safe, 0), social.PartyInviteFrom + Loc.T(" rủ bạn lập tổ đội"),
                    () => { Queue(PartyAction.Accept); clearParty = true; },
                    () => { Queue(PartyAction.Decline); clearParty = true; });
            }
            if (hasGuild)
            {
                DrawInvite(InviteBox(safe, 1), social.GuildInviteFrom + Loc.T(" mời bạn vào bang ") + social.GuildInviteName,
                    () => { Queue(GuildAction.Accept); clearGuild = true; },
                    () => { Queue(GuildAction.Decline); clearGuild = true; });
            }
            if (hasApplication)
            {
                // Copied into a local so both callbacks send the name read in this frame.
                string applicant = social.GuildApplicantFrom;
                DrawInvite(InviteBox(safe, 2), applicant + Loc.T(" (cấp ") + social.GuildApplicantLevel + Loc.T(") xin vào bang"),
                    () => { Queue(GuildAction.AcceptApplication, applicant); clearApplication = true; },
                    () => { Queue(GuildAction.DeclineApplication, applicant); clearApplication = true; });
            }
            if (clearParty) social.ClearPartyInvite();
            if (clearGuild) social.ClearGuildInvite();
            if (clearApplication) social.ClearGuildApplication();
        }

        // Ba lời mời cùng lúc (đội + bang + xin vào) xếp chồng theo index.
        public static Rect InviteBox(Rect safe, int index)
        {
            // Boxes stack downward from 32% of the safe height, 70 apart. Example: safe y 0 and
            // height 600, index 2 gives y = 192 + 140 = 332.
            float y = safe.y + safe.height * 0.32f + index * (InviteHeight + 8f);
            return new Rect(safe.x + (safe.width - InviteWidth) * 0.5f, y, InviteWidth, InviteHeight);
        }

        // Chuột có nằm trên một lời mời đang hiện không — để chạm không đi xuyên xuống màn bên dưới.
        public bool InviteBoxContains(Vector2 mouse, SocialState social)
        {
            // Uses the same slots and emptiness tests as DrawInvites, so the hit area matches the
            // boxes actually drawn.
            if (social == null) return false;
            if (!string.IsNullOrEmpty(social.PartyInviteFrom) && InviteBox(HudLayout.Safe, 0).Contains(mouse)) return true;
            if (!string.IsNullOrEmpty(social.GuildInviteFrom) && InviteBox(HudLayout.Safe, 1).Contains(mouse)) return true;
            if (!string.IsNullOrEmpty(social.GuildApplicantFrom) && InviteBox(HudLayout.Safe, 2).Contains(mouse)) return true;
            return false;
        }

        private static void DrawInvite(Rect box, string text, Action accept, Action decline)
        {
            GUI.Box(box, GUIContent.none);
            GUI.Label(new Rect(box.x + 8, box.y + 8, box.width - 16, 20), text);
            // Buttons sit 26 above the box bottom, 36 below its top for the 62-high box, under the
            // 20-high text line; they are 90 wide with the second one 96 to the right.
            float y = box.y + box.height - 26;
            if (UiButton.Draw(new Rect(box.x + 8, y, 90, 20), Loc.T("Đồng ý"))) accept();
            if (UiButton.Draw(new Rect(box.x + 8 + 96, y, 90, 20), Loc.T("Từ chối"))) decline();
        }

        public string Name => Loc.T("tổ đội");
        public void Close() { Visible = false; }
        private string _nameField = "";
        private string _myName = "";
        /// <summary>
        /// A null name becomes empty so the name comparisons in DrawParty and FindRank still work.
        /// </summary>
        public void Bind(SocialState social, string myName) { _social = social; _myName = myName ?? ""; }

        public void Draw()
        {
            // Nothing is drawn until Bind has provided a state.
            if (!Visible || _social == null) return;
            var social = _social; var myName = _myName;
            EnsureStyles();
            Rect bounds = Bounds;
            UiFrame.Paint(bounds, Loc.T("Tổ đội"), 18);
            float x = bounds.x + Pad, width = bounds.width - Pad * 2f;
            float y = bounds.y + Pad;
            // The close button only hides the window; the rest still draws this frame.
            if (UiFrame.Close(bounds)) Visible = false;
            // Skips 30 units for the title bar painted by UiFrame.
            y += 30f;
            DrawParty(social, myName, bounds, x, width, y);
        }

        // ---------------------------------------------------------- tổ đội

        private void DrawParty(SocialState social, string myName, Rect bounds, float x, float width, float y)
        {
            if (!social.InParty)
            {
                GUI.Label(new Rect(x, y, width, RowHeight), Loc.T("Chưa ở tổ đội nào."));
                y += 26;
                GUI.Label(new Rect(x, y, width, RowHeight), Loc.T("Rủ ai đó — lời mời tự lập đội, không cần lập trước."));
                y += 28;
                // Rủ là tự lập đội, không cần nút lập riêng.
                DrawInviteRow(x, width, y, Loc.T("Rủ vào đội"), () => Queue(PartyAction.Invite, _nameField));
                return;
            }
            // Falls back to Member when the player's own name is not found in the party list.
            PartyRank myRank = FindRank(social, myName);
            bool canInvite = PartyRules.CanInvite(myRank);
            bool canKick = PartyRules.CanKick(myRank);

            GUI.Label(new Rect(x, y, width, RowHeight), Loc.T("Tổ đội — ") + social.Party.Count + "/" + 10 + Loc.T(" người")); y += 26;

            int applicationsCount = social.PartyApplicants.Count;
            // Space reserved under the list: a 6 gap and the leave button, plus, for members who
            // may invite, the applications header, one "none" line or ControlRow + 8 per
            // applicant, a 4 gap, the invite row and a 6 gap. Example: ControlRow 28 and 2
            // applicants give 6 + 28 + (22 + 72 + 4 + 28 + 6) = 166, the same height
            // DrawApplications and DrawInviteRow then use.
            float fixedBelow = 6f + ControlRow
                + (canInvite ? (RowHeight + (applicationsCount == 0 ? RowHeight : applicationsCount * (ControlRow + 8f)) + 4f + ControlRow + 6f) : 0f);
            float memberHeight = bounds.yMax - y - Pad - fixedBelow;
            // The member list takes what is left but never less than two control rows.
            memberHeight = Mathf.Max(ControlRow * 2f, memberHeight);

            float listWidth = width - 18f;
            bool showVipButton = VipLevel >= 9;           // Nút Tới từ VIP 9
            float vipWidth = showVipButton ? 50f : 0f;
            float actionsWidth = (canKick ? 144f : 0f) + vipWidth;
            // The text columns take the width not used by buttons, at least 80. Example: width 364
            // gives listWidth 346; with kick rights and VIP, actionsWidth 194 leaves 152, so
            // colName is about 65.8 and colRank about 87.1.
            float name = actionsWidth > 0f ? Mathf.Max(80f, listWidth - actionsWidth) : listWidth;
            float wLvl = name * 0.42f, colName = 2f + wLvl, colRank = colName + name * 0.14f;

            UiRule.HeaderCell(x, y, colName - 4f, Loc.T("Thành viên"));
            UiRule.HeaderCell(x + colName - 4f, y, colRank - colName, Loc.T("Cấp"));
            UiRule.HeaderCell(x + colRank - 4f, y, name - colRank + 4f, Loc.T("Chức"));
            UiRule.HeaderLine(x, y, width);

            float vipOffset = showVipButton ? 50f : 0f;
            // Width of the button group: Phong and Đuổi take 66 + 4 + 66 = 136, plus 50 when the
            // teleport button shows; without kick rights only the 46-wide teleport slot counts.
            float actionsStart = canKick ? vipOffset + 136f : 46f;
            // Example from the numbers above: 152 + (346 - 152 - 186) * 0.5 = 156.
            float buttonX = name + (listWidth - name - actionsStart) * 0.5f;      // Nhóm nút căn giữa khoảng còn lại

            y += 24;
            // Takes off the 24-unit header row, still keeping at least two control rows.
            memberHeight = Mathf.Max(ControlRow * 2f, memberHeight - 24f); Rect box = new Rect(x, y, width, memberHeight);
            // Content is at least as tall as the box; otherwise 4 plus ControlRow + 8 per member,
            // matching rowY below.
            Rect content = new Rect(0f, 0f, listWidth, Mathf.Max(memberHeight, 4f + social.Party.Count * (ControlRow + 8f)));
            // Everything until TouchScroll.End is drawn in scroll-local coordinates, starting at
            // 0.
            _scroll = TouchScroll.Begin(box, _scroll, content);
            for (int index = 0; index < social.Party.Count; index++)
            {
                PartyMemberView mate = social.Party[index];
                float rowY = 4f + index * (ControlRow + 8f);
                GUIStyle cell = mate.SameZone ? _cellStyle : _cellDimStyle;
                GUI.Label(new Rect(0f, rowY, colName - 4f, ControlRow), mate.Name, cell);
                GUI.Label(new Rect(colName - 4f, rowY, colRank - colName, ControlRow), mate.Level.ToString(), cell);
                GUI.Label(new Rect(colRank - 4f, rowY, name - colRank + 4f, ControlRow), SocialText.Name(mate.Rank) + (mate.SameZone ? "" : Loc.T(" (khu khác)")), cell);
                UiRule.BetweenRows(2f, rowY + ControlRow + 4f, listWidth - 4f, index, social.Party.Count);
                // No action buttons on the player's own row.
                if (mate.Name == myName) continue;
                if (showVipButton && UiButton.Draw(new Rect(buttonX, rowY, 46, ControlRow), Loc.T("Tới"))) Queue(PartyAction.TeleportTo, mate.Name);
                if (canKick && UiButton.Draw(new Rect(buttonX + vipOffset, rowY, 66, ControlRow), "Phong")) Queue(PartyAction.Promote, mate.Name);
                if (canKick && UiButton.Draw(new Rect(buttonX + vipOffset + 70, rowY, 66, ControlRow), Loc.T("Đuổi"))) Queue(PartyAction.Kick, mate.Name);
            }
            // Column dividers span the whole content height, so they scroll with the rows.
            UiRule.Vertical(colName - 4f, 0f, content.height);
            UiRule.Vertical(colRank - 4f, 0f, content.height);
            if (actionsWidth > 0f) UiRule.Vertical(name, 0f, content.height);
            TouchScroll.End(true);
            y += memberHeight + 6;

            if (canInvite)
            {
                // DrawApplications returns the height it used, and 4 more units are added after
                // it.
                y += DrawApplications(x, y, width, social.PartyApplicants,
                    applicant => Queue(PartyAction.AcceptApplication, applicant),
                    applicant => Queue(PartyAction.DeclineApplication, applicant)) + 4;
                DrawInviteRow(x, width, y, Loc.T("Rủ vào đội"), () => Queue(PartyAction.Invite, _nameField));
                y += ControlRow + 6;
            }
            // Leave is always offered while in a party, whatever the rank.
            if (UiButton.Draw(new Rect(x, y, width, ControlRow), Loc.T("Rời đội"))) Queue(PartyAction.Leave);
        }

        // ----------------------------------------------------- xin vào đội

        /// <summary>Danh sách đơn xin vào đội, kèm nút duyệt/từ chối.</summary>
        private float DrawApplications(float x, float y, float width, IReadOnlyList<ApplicantView> rows, Action<string> accept, Action<string> decline)
        {
            float start = y;
            // Returns the height used: 44 for an empty list (header plus one line), otherwise
            // RowHeight + n * (ControlRow + 8).
            GUI.Label(new Rect(x, y, width, RowHeight), Loc.T("Đơn xin vào (") + rows.Count + ")", _dimStyle); y += RowHeight;
            if (rows.Count == 0)
            {
                GUI.Label(new Rect(x + 8, y, width - 8, RowHeight), Loc.T("— chưa có ai xin —"), _dimStyle);
                return y + RowHeight - start;
            }
            for (int index = 0; index < rows.Count; index++)
            {
                ApplicantView row = rows[index];
                // The label leaves 158 units on the right for the approve button at width - 142
                // and the decline button at width - 70.
                GUI.Label(new Rect(x + 8, y, width - 158, ControlRow), row.Name + Loc.T("  cấp ") + row.Level + Loc.T("  · chờ ") + row.Waited, _rowStyle);
                if (UiButton.Draw(new Rect(x + width - 142, y, 68, ControlRow), Loc.T("Duyệt"))) accept(row.Name);
                if (UiButton.Draw(new Rect(x + width - 70, y, 70, ControlRow), Loc.T("Từ chối"))) decline(row.Name);
                y += ControlRow + 8;
            }
            return y - start;
        }

        // ------------------------------------------------------- shared

        private void DrawInviteRow(float x, float width, float y, string label, Action send)
        {
            // _nameField persists across frames and is the one buffer for both places the invite
            // row appears.
            _nameField = UiInput.Text(new Rect(x, y, width - 110, ControlRow), _nameField, 24);
            if (UiButton.Field(new Rect(x + width - 106, y, 106, ControlRow), label)) send();
        }

        private static PartyRank FindRank(SocialState social, string myName)
        {
            for (int index = 0; index < social.Party.Count; index++)
                if (social.Party[index].Name == myName) return social.Party[index].Rank;
            return PartyRank.Member;
        }

        private void EnsureStyles()
        {
            // Styles are built once, on the first Draw, where GUI.skin can be read; _dimStyle
            // being set marks the rest as ready.
            if (_dimStyle != null) return;
            _dimStyle = new GUIStyle(GUI.skin.label);
            _dimStyle.normal.textColor = UiInk.Dim;
            _rowStyle = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
            _rowStyle.normal.textColor = UiInk.Text;
            _dimRowStyle = new GUIStyle(_dimStyle) { wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
            // Table cells are centred with no padding; the dim variants mark members in another
            // zone.
            _cellStyle = new GUIStyle(_rowStyle) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) };
            _cellDimStyle = new GUIStyle(_dimRowStyle) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) };
            _titleStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
        }
    }
}
