/*
 * Draws a two-pane guild window with Unity's immediate-mode GUI and turns clicks into guild
 * commands that wait to be collected. Each frame, Draw re-requests the guild directory while none
 * has arrived. DrawBody then lays out the left pane, which holds the own guild's summary or the
 * founding form. The right pane holds the tabbed pages, the directory, or another guild's profile,
 * and the confirmation dialogue and member context menu are painted on top. No action is sent
 * directly: Queue fills a main slot, QueueSecond a backup slot, and TakeCommand hands them out one
 * per call, while menu picks wait in string fields for the Take methods. Styles are built lazily
 * from GUI.skin, so EnsureStyles must run before any draw helper, and Tick carries out a close
 * that was requested during drawing.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Social;
using LogKind = Melbedor.Shared.Protocol.GuildLogKind;
using WarResult = Melbedor.Shared.Protocol.GuildWarResult;
using WarPhase = Melbedor.Shared.Protocol.GuildWarPhase;

namespace Melbedor.Client.View.Social
{
    /// <summary>
    /// The guild screen. The left pane shows the player's own guild, or the
    /// form to found one; the right pane holds the members, log,
    /// applications, shop and war tabs, or the directory of every guild.
    /// </summary>
    public sealed class GuildPanel : IPanel, ISessionScoped
    {
        /// <summary>
        /// The window is as wide as both panes together. Draw resizes its height to NaturalHeight
        /// every frame, so the 380 given here is only the starting height.
        /// </summary>
        private readonly UiWindow _window = new UiWindow(WindowId, Width, 380f);
        /// <summary>
        /// The name typed into the founding form. It is queued with Create exactly as typed,
        /// untrimmed and possibly empty, and cleared once queued.
        /// </summary>
        private string _guildNameField = "";
        /// <summary>
        /// The directory filter. An empty string shows every guild; otherwise Matches does a
        /// case-insensitive substring test against each guild name.
        /// </summary>
        private string _guildSearch = "";

        // The donate box's starting amount.
        private string _donateField = "10000";

        // The shop's per-item quantities, keyed by GoodsId, and its scroller.
        private readonly System.Collections.Generic.Dictionary<ushort, string> _shopQuantity =
            new System.Collections.Generic.Dictionary<ushort, string>();
        /// <summary>
        /// Scroll offsets for the log and shop lists. Each list keeps its own, so switching tabs
        /// does not carry one list's position into the other.
        /// </summary>
        private UnityEngine.Vector2 _logScroll;
        private UnityEngine.Vector2 _shopScroll;
        /// <summary>
        /// The name typed into the invite row under the roster. It is trimmed before queuing and
        /// cleared only when an invite is actually queued.
        /// </summary>
        private string _inviteName = "";
        private string _mottoDraft = "";
        /// <summary>
        /// Starts far in the past so Draw's three-second check passes on the first frame. The
        /// realtime clock is never negative, so the difference is at least 100.
        /// </summary>
        private float _listAskedAt = -100f;
        /// <summary>
        /// Which confirmation dialogue is open, if any. DrawConfirm branches on it, and DrawBody
        /// shields the page and disables window dragging while it is not None.
        /// </summary>
        private enum Ask
        {
            None,
            Disband,
            Leave,

            /// <summary>
            /// Kicking waits for a confirmation: the member can only come
            /// back by applying again and being approved.
            /// </summary>
            Kick,
        }
        /// <summary>
        /// The order must match the names array in DrawTabs, because the index returned by
        /// UiFrame.Tabs is cast straight to Tab.
        /// </summary>
        public enum Tab { Members, Log, Applications, Shop, War }
        private Ask _asking;
        /// <summary>
        /// The member name the kick dialogue is about. It is set together with Ask.Kick, either
        /// from a row's kick button or from the context menu.
        /// </summary>
        private string _askingAbout = "";
        private readonly RowMenu _memberMenu = new RowMenu();
        /// <summary>
        /// A single static list reused on every draw: it is cleared and refilled, and the chosen
        /// index is mapped back into it. Its capacity of four is only a starting size, and the list
        /// can grow to five items.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> MenuItems =
            new System.Collections.Generic.List<string>(4);
        /// <summary>
        /// Set through SetMyName. DrawMemberMenu compares it case-insensitively with the menu
        /// target to hide the entries that make no sense for the viewer's own row.
        /// </summary>
        private string _myName = "";
        /// <summary>
        /// One-shot outboxes for menu picks. Each holds a player name until the matching Take
        /// method returns it once and clears it; an empty string means nothing is waiting.
        /// </summary>
        private string _inspect = "";
        private string _whisper = "";
        private string _partyInvite = "";
        private string _befriend = "";

        /// <summary>
        /// Scroll offset for the war history list, separate from the reward-box roster's scroller.
        /// </summary>
        private UnityEngine.Vector2 _warScroll;
        // The war box roster's own scroller.
        private UnityEngine.Vector2 _warBoxScroll;
        // Asked for once, when the box list first finds the roster empty.
        private bool _warBoxRosterAsked;
        /// <summary>
        /// The guild whose profile page was asked for. While it is non-empty, the right pane shows
        /// DrawProfile and the title switches to the profile heading.
        /// </summary>
        private string _profileName = "";
        private Vector2 _profileScroll;
        /// <summary>
        /// Indexed by bit number in the war schedule mask. WarDays visits indices 1 through 6 and
        /// then 0, so entry 0 is listed last. WarDayNames passes these through Loc.Array whenever
        /// they are read.
        /// </summary>
        private static readonly string[] WarDayNamesVi = new string[]
        {
            Loc.N("Chủ nhật"),
            Loc.N("Thứ 2"),
            Loc.N("Thứ 3"),
            Loc.N("Thứ 4"),
            Loc.N("Thứ 5"),
            Loc.N("Thứ 6"),
            Loc.N("Thứ 7"),
        };
        /// <summary>
        /// The fill painted behind the confirmation box, drawn over the dark veil.
        /// </summary>
        private static readonly Color ConfirmFill = UiFrame.PaperFill;

        // Styles built on first use (style properties need GUI.skin, which is
        // only safe inside OnGUI).
        private GUIStyle _oneLine;
        /// <summary>
        /// Lazily built single-line and wrapped variants. OneLineDim and WrapDim copy _dimStyle, so
        /// they are only valid after EnsureStyles has run.
        /// </summary>
        private GUIStyle _oneLineDim;
        private GUIStyle _wrapDim;
        private GUIStyle _warnDim;

        /// <summary>
        /// Recoloured copies filled by Inked on first use. The text colour is fixed by whichever
        /// call builds the copy first.
        /// </summary>
        private GUIStyle _goldTitle;
        private GUIStyle _wonLine;
        private GUIStyle _lostLine;

        public const int WindowId = 9105;

        /// <summary>
        /// The left pane is 260 wide and the right 540, which makes Width 800. ConfirmBox centres
        /// its 320-wide box on this total.
        /// </summary>
        private const float LeftWidth = 260f;
        private const float RightWidth = 540f;
        public const float Width = LeftWidth + RightWidth;
        private const float Row = 22f;
        private const float RowGap = 14f;
        private const float Pad = 10f;
        private const float TabHeight = 24f;
        /// <summary>
        /// The width reserved for per-row buttons. At 130 it fits two 60-wide buttons with a
        /// 4-pixel gap (124), with 3 pixels to spare on each side.
        /// </summary>
        private const float ActionColumn = 130f;
        /// <summary>
        /// Static, so one copy is shared by every panel instance and is built only once.
        /// </summary>
        private static GUIStyle _actionButtonStyle;

        /// <summary>
        /// Used by DrawLogTab as the height taken off the log list. It equals the 22 + 30 + 4
        /// pixels the donate rows use above the list.
        /// </summary>
        private const float IconSize = 56f;

        /// <summary>
        /// The selected right-pane tab. Close keeps it, so reopening returns to the same tab;
        /// ResetForNewSession sets it back to Members.
        /// </summary>
        private Tab _tab = Tab.Members;
        private Vector2 _scroll;
        private Vector2 _directoryScroll;
        private bool _editingMotto;
        private bool _closeRequested;
        /// <summary>
        /// A two-slot outbox. _pending is the main slot and _second a backup, each with its own
        /// flag. TakeCommand empties the main slot before looking at the backup.
        /// </summary>
        private SocialCommand _pending;
        private bool _hasPending;
        // A second command, handed out once the first has gone.
        private SocialCommand _second;
        private bool _hasSecond;
        /// <summary>
        /// Bound through Bind. Draw returns at once while this is null, so no draw helper ever sees
        /// a null state.
        /// </summary>
        private SocialState _social;

        /// <summary>
        /// The viewer's faction; the directory won't offer to apply to a
        /// guild of another faction.
        /// </summary>
        public System.Func<string> MyFaction;
        /// <summary>
        /// Only meaningful to a guild member. A player outside a guild always sees the directory,
        /// whatever this flag holds.
        /// </summary>
        private bool _showingDirectory;

        public UiWindow Window { get { return _window; } }
        public bool Visible { get { return _window.Visible; } }

        /// <summary>
        /// Shows the window, asks it to place itself centred at NaturalHeight, then queues the data
        /// requests through Refresh. Refresh reads the state passed in here, not the one stored by
        /// Bind.
        /// </summary>
        public void Open(SocialState social)
        {
            _window.Visible = true;
            _window.PlaceCentredOnce(NaturalHeight);
            Refresh(social);
        }

        /// <summary>
        /// Example: a 1000-high screen gives 780, clamped to 560, and min(960, 560) is 560. A
        /// 500-high screen gives 390. A 400-high screen gives 312, raised to 380, but min(360, 380)
        /// is 360, so the 40-pixel margin wins over the 380 floor.
        /// </summary>
        private static float NaturalHeight
        {
            get { return Mathf.Min(UiScale.Height - 40f, Mathf.Clamp(UiScale.Height * 0.78f, 380f, 560f)); }
        }
        /// <summary>
        /// Hides the panel and drops every overlay: the motto editor, the directory view, the
        /// profile page, the context menu and any open confirmation. The selected tab, typed fields
        /// and queued commands survive.
        /// </summary>
        public void Close()
        {
            _window.Visible = false;
            _editingMotto = false;
            _showingDirectory = false;
            _profileName = "";
            _memberMenu.Close();
            _asking = Ask.None;
            _askingAbout = "";
        }

        /// <summary>
        /// Closes the panel and clears what belonged to the previous session,
        /// so no other account's state is shown.
        /// </summary>
        public void ResetForNewSession()
        {
            // Close runs first, so every overlay is cleared before the per-account fields are
            // emptied and both command slots are dropped.
            Close();
            _tab = Tab.Members;
            _inviteName = "";
            _mottoDraft = "";
            _guildNameField = "";
            _guildSearch = "";
            _myName = "";
            _scroll = UnityEngine.Vector2.zero;
            _inspect = "";
            _whisper = "";
            _befriend = "";
            _hasPending = false;
            _hasSecond = false;
        }

        public bool ContainsMouse(Vector2 mouse)
        {
            return _window.Visible && _window.ContainsMouse(mouse);
        }
        public void BringToFront() { _window.BringToFront(); }

        /// <summary>
        /// Inside a guild, the roster takes the main slot and the applications the backup, so two
        /// TakeCommand calls fetch both. Outside a guild, only the directory is requested.
        /// </summary>
        public void Refresh(SocialState social)
        {
            if (social.InGuild)
            {
                Queue(Melbedor.Shared.Protocol.GuildAction.RequestRoster);
                QueueSecond(Melbedor.Shared.Protocol.GuildAction.RequestApplications);
            }
            else
            {
                Queue(Melbedor.Shared.Protocol.GuildAction.RequestList);
            }
        }

        /// <summary>
        /// Hands out at most one command per call: the main slot first, the second slot only once
        /// the main one is empty. After a Refresh in a guild, the first call gives RequestRoster, the
        /// second RequestApplications, and the third returns false.
        /// </summary>
        public bool TakeCommand(out SocialCommand command)
        {
            // The main slot is handed out first and cleared, so the next call moves on to the
            // backup slot.
            if (_hasPending)
            {
                command = _pending;
                _hasPending = false;
                return true;
            }
            // The out parameter has to be assigned, so the backup command is copied even when its
            // flag is clear. Callers must go by the return value.
            command = _second;
            var held = _hasSecond;
            _hasSecond = false;
            return held;
        }

        /// <summary>
        /// The close button is hit inside DrawBody's callback, which only sets a flag. The close
        /// itself happens here, outside the draw pass.
        /// </summary>
        public void Tick()
        {
            if (!_closeRequested) return;
            _closeRequested = false;
            Close();
        }

        /// <summary>
        /// Overwrites whatever is still in the main slot. If two actions are queued before
        /// TakeCommand runs, only the later one is sent.
        /// </summary>
        private void Queue(Melbedor.Shared.Protocol.GuildAction action, string target = "")
        {
            _pending = new SocialCommand
            {
                HasGuild = true,
                GuildAction = action,
                Target = target,
            };
            _hasPending = true;
        }

        /// <summary>
        /// Only Refresh uses the backup slot. It is likewise overwritten rather than added to.
        /// </summary>
        private void QueueSecond(Melbedor.Shared.Protocol.GuildAction action, string target = "")
        {
            _second = new SocialCommand
            {
                HasGuild = true,
                GuildAction = action,
                Target = target,
            };
            _hasSecond = true;
        }

        public string Name { get { return Loc.T("bang hội"); } }

        /// <summary>
        /// Stores the shared social state that every draw helper reads. Until this has been called,
        /// Draw does nothing.
        /// </summary>
        public void Bind(SocialState social)
        {
            _social = social;
        }

        public void Draw()
        {
            if (!_window.Visible || _social == null) return;

            EnsureStyles();

            // Without a guild, the directory is asked for again every three
            // seconds until it arrives.
            if (!_social.InGuild && _social.GuildList.Count == 0
                && Time.realtimeSinceStartup - _listAskedAt > 3.0f)
            {
                // Stamping the time before queuing spaces the requests: with an empty list,
                // RequestList is queued at most once every three seconds.
                _listAskedAt = Time.realtimeSinceStartup;
                Queue(Melbedor.Shared.Protocol.GuildAction.RequestList);
            }
            // Out of the guild there is nothing left to confirm.
            if (!_social.InGuild)
            {
                _asking = Ask.None;
            }

            // The size and position are reapplied every frame, so the window follows screen-size
            // changes and never drifts off screen.
            _window.Resize(Width, NaturalHeight);
            _window.ClampToScreen();

            // The profile page wins. Otherwise a member who is not browsing the directory sees the
            // guild name, and everyone else sees the directory title.
            string title = _profileName.Length > 0
                ? Loc.T("Thông Tin Bang Hội")
                : (_social.InGuild && !_showingDirectory
                    ? _social.GuildName
                    : Loc.T("Danh Sách Bang"));
            _window.Draw(title, DrawBody);
        }

        /// <summary>
        /// The order matters. The page is drawn first, then the pane divider, the context menu and
        /// the confirmation dialogue, so the overlays render on top. The outside-click check and
        /// the drag bar come last.
        /// </summary>
        private void DrawBody(int id)
        {
            float height = _window.Height;
            bool asking = _asking != Ask.None;

            // The confirmation dialogue and the member context menu
            // overlay everything, so clicks under either are shielded from
            // the page behind them.
            GuiShield.Draw(asking || _memberMenu.Visible,
                delegate
                {
                    // Each pane gets its own rectangle, and DrawLeft and DrawRight open a GUI
                    // group on it, so their coordinates start at the pane's own corner.
                    DrawLeft(new Rect(0f, 0f, LeftWidth, height));
                    DrawRight(new Rect(LeftWidth, 0f, RightWidth, height));
                    // The close button is given the whole window's rectangle to position itself
                    // in; a hit only raises the flag that Tick acts on.
                    if (PanelStack.CloseButton(new Rect(0f, 0f, Width, height)))
                    {
                        _closeRequested = true;
                    }
                });

            // A faint divider between the two panes.
            Color before = GUI.color;
            // A thin brown line, nearly half transparent, drawn from below the title bar to near
            // the bottom of the window.
            GUI.color = new Color(0.37f, 0.24f, 0.1f, 0.45f);
            GUI.DrawTexture(new Rect(LeftWidth, 26f, 1f, height - 32f), Texture2D.whiteTexture);
            GUI.color = before;

            // The context menu is drawn before the dialogue, so a confirmation opened from the
            // menu sits above the menu.
            DrawMemberMenu();
            DrawConfirm(height);
            // A click anywhere else dismisses the context menu.
            if (_memberMenu.Visible && !asking
                && GuiShield.EatOutside(new Rect(0f, 0f, Width, height)))
            {
                _memberMenu.Close();
            }

            // Dragging is disabled while an overlay is open, so a press on the title bar cannot
            // move the window under a dialogue.
            if (!asking && !_memberMenu.Visible)
                UiWindow.DragBar();
        }

        // ---------- left: my guild ----------

        private void DrawLeft(Rect area)
        {
            // Everything in the left pane is drawn in a group, and each return path must end that
            // group first, as the early return for the founding form does.
            GUI.BeginGroup(area);

            float x = Pad;
            float width = area.width - Pad * 2f;
            float y = TabHeight;

            if (!_social.InGuild)
            {
                DrawCreateGuild(x, y, width);
                GUI.EndGroup();
                return;
            }

            // Only the president sees disband and upgrade. Every other rank gets the leave button
            // instead.
            bool president = _social.GuildRank == Melbedor.Shared.Social.GuildRank.President;

            // The title is narrowed by the 76-pixel button plus a 4-pixel gap, so the name never
            // runs under the button.
            GUI.Label(new Rect(x, y, width - 76f - 4f, Row), _social.GuildName, _titleStyle);
            if (UiButton.Draw(new Rect(x + width - 76f, y, 76f, Row),
                president ? Loc.T("Giải tán") : Loc.T("Rời bang")))
            {
                // Either choice only opens a confirmation. DrawConfirm queues Disband or Leave
                // once the player confirms.
                _asking = president ? Ask.Disband : Ask.Leave;
            }
            y += 26f;
            // Shows the level and members against the cap, which GuildRules.MemberCap derives from
            // the guild level.
            GUI.Label(
                new Rect(x, y, width, Row),
                Loc.T("cấp ") + _social.GuildLevel + " · " + _social.GuildMemberCount + "/"
                    + GuildRules.MemberCap(_social.GuildLevel) + Loc.T(" người"),
                _centreDim);
            y += 28f;

            y = DrawMotto(x, y, width);

            string fundLine = Loc.T("Quỹ bang: ") + Money.Format(_social.GuildFund) + Loc.T(" vàng");
            // The line grows taller only if it wraps. Taking 4 pixels off afterwards pulls the
            // contribution line up close under it.
            float fundHeight = Mathf.Max(Row, _centreDim.CalcHeight(new GUIContent(fundLine), width));
            GUI.Label(new Rect(x, y, width, fundHeight), fundLine, _centreDim);
            y += fundHeight - 4f;

            string pledgeLine = ContributionText();
            float pledgeHeight = Mathf.Max(Row, _centreDim.CalcHeight(new GUIContent(pledgeLine), width));
            GUI.Label(new Rect(x, y, width, pledgeHeight), pledgeLine, _centreDim);
            y += pledgeHeight + 4f;

            if (_social.GuildRank == Melbedor.Shared.Social.GuildRank.President)
            {
                // An upgrade cost of zero or below means there is no further level. The button is
                // then disabled and shows the maximum-level text instead of a price.
                long upgradeCost = GuildRules.UpgradeCost(_social.GuildLevel);
                bool can = upgradeCost > 0
                    && _social.GuildFund >= upgradeCost;
                // GUI.enabled is global GUI state. Resetting it right after the button keeps every
                // later control in the window from being greyed out.
                GUI.enabled = can;
                if (UiButton.Draw(new Rect(x, y, width, Row),
                    upgradeCost > 0
                        ? Loc.T("Nâng cấp — ") + Money.Format(upgradeCost) + Loc.T(" từ quỹ")
                        : Loc.T("Đã kịch cấp")))
                {
                    Queue(Melbedor.Shared.Protocol.GuildAction.Upgrade);
                }
                GUI.enabled = true;
            }

            // The switch between the guild's own pages and the directory,
            // labelled with where the click leads.
            DrawDirectoryToggle(x, area.height, width);

            GUI.EndGroup();
        }

        /// <summary>
        /// The button is pinned to the bottom of the pane. Opening the directory also queues
        /// RequestList, so the list is fresh; going back requests nothing.
        /// </summary>
        private void DrawDirectoryToggle(float x, float areaHeight, float width)
        {
            if (!UiButton.Field(new Rect(x, areaHeight - Row - Pad, width, Row),
                _showingDirectory ? Loc.T("◂ Về bang của tôi") : Loc.T("Xem danh sách bang")))
            {
                return;
            }
            _showingDirectory = !_showingDirectory;
            if (_showingDirectory)
            {
                Queue(Melbedor.Shared.Protocol.GuildAction.RequestList);
            }
        }

        /// <summary>
        /// Disband and leave share one dialogue, told apart by _asking. Kick has its own, because
        /// it names a member rather than the guild.
        /// </summary>
        private void DrawConfirm(float height)
        {
            if (_asking == Ask.None) return;
            if (_asking == Ask.Kick) { DrawConfirmKick(height); return; }

            bool disband = _asking == Ask.Disband;
            // ConfirmBox paints the veil and the frame, and returns the box so the text and
            // buttons can be placed inside it.
            Rect confirmBox = ConfirmBox(height);

            float x = confirmBox.x + Pad;
            float width = confirmBox.width - Pad * 2f;
            float y = confirmBox.y + Pad;

            GUI.Label(
                new Rect(x, y, width, Row),
                disband ? Loc.T("Giải tán bang?") : Loc.T("Rời bang?"),
                _titleStyle);
            y += TabHeight;

            // The text names the guild. For disband it gives the member count; for leave it gives
            // the rank the player loses, in lower case.
            GUI.Label(
                new Rect(x, y, width, 55f),
                disband
                    ? "Bang \"" + _social.GuildName + Loc.T("\" sẽ biến mất, cả ") + _social.GuildMemberCount
                        + Loc.T(" thành viên mất chỗ. ") + Loc.T("KHÔNG hoàn tác được.")
                    : Loc.T("Bạn rời \"") + _social.GuildName + Loc.T("\" và mất chức ")
                        + SocialText.Name(_social.GuildRank).ToLowerInvariant()
                        + Loc.T(". Vào lại phải xin và chờ có người duyệt."),
                _dimStyle);

            // The buttons sit on the box's bottom row, whatever height the text above them takes.
            y = confirmBox.yMax - Pad - Row;
            // The box is 320 wide, so the inner width is 300 and each button is (300 − 6) / 2 =
            // 147 wide, with a 6-pixel gap between them.
            float half = (width - 6f) * 0.5f;
            if (UiButton.Draw(new Rect(x, y, half, Row), disband ? Loc.T("Giải tán") : Loc.T("Rời bang")))
            {
                Queue(disband
                    ? Melbedor.Shared.Protocol.GuildAction.Disband
                    : Melbedor.Shared.Protocol.GuildAction.Leave);
                // Confirming queues the action and closes the dialogue in the same frame, so a
                // second click cannot queue it twice.
                _asking = Ask.None;
            }
            if (UiButton.Draw(new Rect(x + half + 6f, y, half, Row), Loc.T("Thôi")))
            {
                _asking = Ask.None;
            }
        }

        /// <summary>
        /// The box is 320 by 120. At x 240 its centre is 400, the middle of the 800-wide window,
        /// and it is also centred vertically in the given height.
        /// </summary>
        private static Rect ConfirmBox(float height)
        {
            // A dark veil over the whole panel, then the dialogue's own frame.
            Rect shield = new Rect(0f, 0f, Width, height);
            Color before = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.72f);
            GUI.DrawTexture(shield, Texture2D.whiteTexture);
            GUI.color = before;
            Rect confirmBox = new Rect(240f, (height - 120f) * 0.5f, 320f, 120f);
            UiShape.Rounded(confirmBox, ConfirmFill, Vector4.zero, null);
            GUI.Box(confirmBox, GUIContent.none);
            return confirmBox;
        }

        /// <summary>The contribution line, in one formatting so both pages match.</summary>
        private string ContributionText()
        {
            // Pairs the current contribution points with the lifetime contributed total, both
            // formatted with Money.Format.
            return Loc.T("Cống hiến: ") + Money.Format(_social.MyContribution)
                + Loc.T(" điểm (tổng ") + Money.Format(_social.MyContributedTotal) + ")";
        }

        /// <summary>
        /// The motto's block. Only the president gets the editor.
        /// </summary>
        private float DrawMotto(float x, float y, float width)
        {
            bool editor = _social.GuildRank == Melbedor.Shared.Social.GuildRank.President;
            if (_editingMotto)
            {
                // The draft is capped at 60 characters. Save queues SetMotto with the draft
                // exactly as typed; cancel just leaves the editor without queuing anything.
                _mottoDraft = UiInput.Text(new Rect(x, y, width, Row), _mottoDraft, 60);
                y += TabHeight;
                float half = (width - 4f) * 0.5f;
                if (UiButton.Draw(new Rect(x, y, half, Row), Loc.T("Lưu")))
                {
                    Queue(Melbedor.Shared.Protocol.GuildAction.SetMotto, _mottoDraft);
                    _editingMotto = false;
                }
                if (UiButton.Draw(new Rect(x + half + 4f, y, half, Row), Loc.T("Thôi")))
                {
                    _editingMotto = false;
                }
                return y + Row + 6f;
            }

            // An empty or null motto shows a placeholder; otherwise the motto is wrapped in curly
            // quotes.
            string line = string.IsNullOrEmpty(_social.GuildMotto)
                ? Loc.T("(chưa có khẩu hiệu)")
                : "“" + _social.GuildMotto + "”";
            GUI.Label(new Rect(x, y, width, 44f), line, _mottoStyle);
            y += 44f;
            if (editor && UiButton.Draw(new Rect(x, y, width, Row), Loc.T("Sửa khẩu hiệu")))
            {
                // The draft starts from the current motto, with null turned into an empty string,
                // so editing begins from what is shown.
                _mottoDraft = _social.GuildMotto ?? "";
                _editingMotto = true;
            }
            // 28 pixels below the label leaves room for the president's edit button; other viewers
            // only get a 6-pixel gap.
            return y + (editor ? 28f : 6f);
        }

        /// <summary>
        /// Shown when the player has no guild. The requirements text is fixed in the code, and
        /// Create is queued with the typed name even when it is empty, leaving the check to whoever
        /// receives the command.
        /// </summary>
        private void DrawCreateGuild(float x, float y, float width)
        {
            GUI.Label(new Rect(x, y, width, 44f),
                Loc.T("Bạn chưa vào bang nào."), _titleStyle);
            y += 44f;
            GUI.Label(new Rect(x, y, width, 66f),
                Loc.T("Lập bang cần cấp ") + 20 + Loc.T(" và 1 Thẻ Thành Lập Bang (Thần Y bán, ")
                    + Money.Format(1080L) + Loc.T(" ngọc)."),
                _dimStyle);
            y += 66f;

            // The guild name is capped at 24 characters, the same limit as the invite and search
            // fields.
            _guildNameField = UiInput.Text(new Rect(x, y, width, Row), _guildNameField, 24);
            y += 26f;

            if (UiButton.Draw(new Rect(x, y, width, Row), Loc.T("Lập bang")))
            {
                Queue(Melbedor.Shared.Protocol.GuildAction.Create, _guildNameField);
                _guildNameField = "";
            }
        }
        // ---------- right: roster, tabs, or the directory ----------

        private void DrawRight(Rect area)
        {
            GUI.BeginGroup(area);

            float x = Pad;
            float width = area.width - Pad * 2f;
            float y = TabHeight;

            // Another guild's page that this player asked to see.
            if (_profileName.Length > 0)
            {
                DrawProfile(x, y, width, area.height - y - Pad);
                GUI.EndGroup();
                return;
            }

            if (!_social.InGuild || _showingDirectory)
            {
                DrawDirectory(x, y, width, area.height);
                GUI.EndGroup();
                return;
            }

            DrawTabs(x, y, width);
            y += 30f;

            // The page height is what is left below the tab strip and the 30 pixels it takes,
            // minus the bottom padding.
            float height = area.height - y - Pad;
            switch (_tab)
            {
                case Tab.Members:
                    DrawMembers(x, y, width, height); break;
                case Tab.Applications:
                    DrawApplications(x, y, width, height); break;
                case Tab.Log:
                    DrawLogTab(x, y, width, height); break;
                case Tab.Shop:
                    DrawShopTab(x, y, width, height); break;
                default:
                    DrawWarTab(x, y, width, height); break;
            }

            GUI.EndGroup();
        }

        /// <summary>
        /// The applications tab label carries the waiting count whenever there is one. Whichever
        /// index UiFrame.Tabs returns becomes the current tab, and the request for that page's data
        /// is queued.
        /// </summary>
        private void DrawTabs(float x, float y, float width)
        {
            int held = _social.GuildApplicants.Count;
            string[] names = new string[]
            {
                Loc.T("Thành viên"),
                Loc.T("Nhật ký"),
                held > 0 ? Loc.T("Đơn (") + held + ")" : Loc.T("Đơn"),
                Loc.T("Cửa hàng"),
                Loc.T("Bang chiến"),
            };

            // The strip is given the current tab and a 6-pixel spacing.
            int picked = UiFrame.Tabs(new Rect(x, y, width, TabHeight), names, (int)_tab, 6f);

            for (int i = 0; i < names.Length; i++)
            {
                Color before = GUI.color;
                if (picked == i)
                {
                    _tab = (Tab)i;
                    if (_tab == Tab.Members)
                    {
                        Queue(Melbedor.Shared.Protocol.GuildAction.RequestRoster);
                    }
                    else if (_tab == Tab.Applications)
                    {
                        Queue(Melbedor.Shared.Protocol.GuildAction.RequestApplications);
                    }
                    else if (_tab == Tab.Log)
                    {
                        Queue(Melbedor.Shared.Protocol.GuildAction.RequestLog);
                    }
                    else if (_tab == Tab.Shop)
                    {
                        Queue(Melbedor.Shared.Protocol.GuildAction.RequestShop);
                    }
                    else if (_tab == Tab.War)
                    {
                        Queue(Melbedor.Shared.Protocol.GuildAction.RequestWar);
                    }
                }
                GUI.color = before;
            }
        }

        /// <summary>
        /// Example: width 370 with a 130 action column gives a body of 240. The name width is 132,
        /// levelX is 134, the third column starts at 134 + 43.2 = 177.2, and the actions begin at
        /// 240. The body is never taken below 80.
        /// </summary>
        private static void SplitColumns(float width, float actions,
            out float nameWidth, out float levelX, out float thirdX, out float actionX)
        {
            float body = Mathf.Max(80f, width - actions);
            nameWidth = body * 0.55f;
            levelX = 2f + nameWidth;
            thirdX = levelX + body * 0.18f;
            actionX = width - actions;
        }

        /// <summary>
        /// The member tables' columns: name, level, rank, contribution, last
        /// seen, then the action column.
        /// </summary>
        private static void SplitMemberColumns(float width, float actions,
            out float nameWidth, out float levelX, out float rankX, out float givenX, out float seenX, out float actionX)
        {
            float body = Mathf.Max(120f, width - actions);
            nameWidth = body * 0.24f;
            levelX = 2f + nameWidth;
            rankX = levelX + body * 0.08f;
            givenX = rankX + body * 0.23f;
            seenX = givenX + body * 0.20f;
            actionX = width - actions;
        }

        /// <summary>
        /// The roster table. Row clicks open the context menu; the president gets promote and
        /// demote buttons, kick rights add a kick button, and invite rights add an invite row under
        /// the list.
        /// </summary>
        private void DrawMembers(float x, float y, float width, float height)
        {
            bool canKick = GuildRules.CanKick(_social.GuildRank);
            bool canInvite = GuildRules.CanInvite(_social.GuildRank);
            // Promote/demote is the president's alone; officers only kick.
            bool president = _social.GuildRank == Melbedor.Shared.Social.GuildRank.President;
            float body = width - 18f;
            // With neither power, the action column collapses to zero width, so the last-seen
            // column reaches the right edge.
            float actions = president || canKick ? ActionColumn : 0f;

            float nameWidth, levelX, rankX, givenX, seenX, actionX;
            SplitMemberColumns(body, actions, out nameWidth, out levelX, out rankX, out givenX, out seenX, out actionX);

            UiRule.HeaderCell(x, y, levelX - 4f, Loc.T("Thành viên"));
            UiRule.HeaderCell(x + levelX - 4f, y, rankX - levelX, Loc.T("Cấp"));
            UiRule.HeaderCell(x + rankX - 4f, y, givenX - rankX, Loc.T("Chức"));
            UiRule.HeaderCell(x + givenX - 4f, y, seenX - givenX, Loc.T("Cống hiến"));
            UiRule.HeaderCell(x + seenX - 4f, y, actionX - seenX + 4f, Loc.T("Lần cuối"));
            UiRule.HeaderLine(x, y, width);

            y += TabHeight;

            // The action buttons, centred in their column.
            float actionsBase = actionX + (actions - (president ? 124f : 60f)) * 0.5f;
            float kickX = president ? actionsBase + 64f : actionsBase;

            // Invite holders lose 28 pixels of list height to make room for the invite row.
            float listHeight = height - TabHeight - (canInvite ? 28f : 0f);
            Rect listBox = new Rect(x, y, width, listHeight);
            Rect scrollInner = new Rect(0f, 0f, body,
                Mathf.Max(listHeight, _social.Roster.Count * 36f));
            _scroll = TouchScroll.Begin(listBox, _scroll, scrollInner);
            for (int i = 0; i < _social.Roster.Count; i++)
            {
                GuildMemberView member = _social.Roster[i];
                // Row positions are in the scroll view's own coordinates, starting at 0, not at
                // the list's top in the pane.
                float rowY = i * 36f;
                GUIStyle cell = member.Online ? _cellStyle : _cellDimStyle;

                // Click a row for the member menu — first, so the buttons
                // drawn after it sit on top of its band.
                if (GUI.Button(new Rect(0f, rowY, actionX, Row), GUIContent.none, GUIStyle.none))
                {
                    // The menu needs window coordinates: the list's top in the pane plus the row's
                    // offset, minus the scroll. MenuArea then adds the left pane's width.
                    _memberMenu.Toggle(member.Name, MenuArea(x, width, listBox.y + rowY - _scroll.y));
                }

                GUI.Label(new Rect(0, rowY, levelX - 4, Row), member.Name, cell);
                GUI.Label(new Rect(levelX - 4, rowY, rankX - levelX, Row), member.Level.ToString(), cell);
                GUI.Label(new Rect(rankX - 4, rowY, givenX - rankX, Row), SocialText.Name(member.Rank), cell);
                GUI.Label(
                    new Rect(givenX - 4, rowY, seenX - givenX, Row),
                    Money.Format(member.Contributed), cell);
                GUI.Label(
                    new Rect(seenX - 4, rowY, actionX - seenX + 4, Row),
                    member.LastSeen, cell);

                // Another president's row gets no button. Officers are offered demotion, and every
                // other rank promotion.
                if (president && member.Rank != Melbedor.Shared.Social.GuildRank.President)
                {
                    bool officer = member.Rank == Melbedor.Shared.Social.GuildRank.Officer;
                    if (UiButton.Draw(new Rect(actionsBase, rowY, 60f, Row), officer ? Loc.T("Giáng") : "Phong"))
                    {
                        Queue(officer
                            ? Melbedor.Shared.Protocol.GuildAction.Demote
                            : Melbedor.Shared.Protocol.GuildAction.Promote, member.Name);
                    }
                }

                // Kicking waits for the confirmation dialogue rather than
                // firing straight from the row.
                if (canKick && (int)member.Rank < (int)_social.GuildRank
                    && UiButton.Draw(new Rect(kickX, rowY, 60f, Row), Loc.T("Đuổi")))
                {
                    _asking = Ask.Kick;
                    _askingAbout = member.Name;
                }
                // BetweenRows is given the row's index and the count of rows, along with the y
                // just below the row.
                UiRule.BetweenRows(2f, rowY + Row + 7f, body - 4f, i, _social.Roster.Count);
            }
            // The column rules run the full inner height, so they continue through the empty space
            // below a short roster.
            UiRule.Vertical(levelX - 4f, 0f, scrollInner.height);
            UiRule.Vertical(rankX - 4f, 0f, scrollInner.height);
            UiRule.Vertical(givenX - 4f, 0f, scrollInner.height);
            UiRule.Vertical(seenX - 4f, 0f, scrollInner.height);
            if (actions > 0f)
            {
                UiRule.Vertical(actionX, 0f, scrollInner.height);
            }
            TouchScroll.End(true);

            // Without invite rights, the invite row is not drawn at all.
            if (!canInvite) return;

            // The invite row sits under the list.
            y += listHeight + 4f;
            _inviteName = UiInput.Text(new Rect(x, y, width - 106f, Row), _inviteName, 24);
            // A blank or whitespace-only name is ignored and the field keeps its text; a real name
            // is sent trimmed and then cleared.
            if (UiButton.Field(new Rect(x + width - 102f, y, 102f, Row), Loc.T("Mời vào bang"))
                && _inviteName.Trim().Length > 0)
            {
                Queue(Melbedor.Shared.Protocol.GuildAction.Invite, _inviteName.Trim());
                _inviteName = "";
            }
        }

        /// The member menu's area, from the clicked row down.
        private Rect MenuArea(float x, float width, float rowY)
        {
            return new Rect(LeftWidth + x + 20f, rowY, width, Mathf.Max(0f, _window.Height - rowY));
        }

        /// The clicked member's menu: inspect, whisper, party invite,
        /// befriend and, for those who may, kick.
        private void DrawMemberMenu()
        {
            if (!_memberMenu.Visible) return;

            string target = _memberMenu.Target;
            bool self = string.Equals(target, _myName, System.StringComparison.OrdinalIgnoreCase);
            bool already = IsFriend(target);
            bool onProfile = _profileName.Length > 0;
            // The target's own rank; only subordinates can be kicked.
            var targetRank = Melbedor.Shared.Social.GuildRank.Member;
            for (int i = 0; i < _social.Roster.Count; i++)
            {
                if (string.Equals(_social.Roster[i].Name, target, System.StringComparison.OrdinalIgnoreCase))
                {
                    targetRank = _social.Roster[i].Rank;
                    break;
                }
            }
            // Kick is never offered for the viewer's own row or on a profile page. It also needs
            // kick rights and a target ranked strictly below the viewer.
            bool canKickTarget = !self && !onProfile && GuildRules.CanKick(_social.GuildRank)
                && (int)targetRank < (int)_social.GuildRank;

            MenuItems.Clear();
            MenuItems.Add(Loc.T("Xem thông tin"));
            // The viewer's own row offers only inspection. Party invites are withheld on profile
            // pages, and the friend entry disappears for names already on the friend list.
            if (!self) MenuItems.Add(Loc.T("Nhắn riêng"));
            if (!self && !onProfile) MenuItems.Add(Loc.T("Mời vào đội"));
            if (!self && !already) MenuItems.Add(Loc.T("Kết bạn"));
            if (canKickTarget) MenuItems.Add(Loc.T("Đuổi khỏi bang"));

            int chosen = _memberMenu.Draw(MenuItems);
            if (chosen < 0) return;

            string picked = MenuItems[chosen];
            // Items are matched by their localised label rather than by index, so each branch
            // stays correct whichever optional items were left out.
            if (picked == Loc.T("Xem thông tin")) { _inspect = target; return; }
            if (picked == Loc.T("Nhắn riêng")) { _whisper = target; return; }
            if (picked == Loc.T("Mời vào đội")) { _partyInvite = target; return; }
            if (picked == Loc.T("Kết bạn")) { _befriend = target; return; }
            if (picked == Loc.T("Đuổi khỏi bang")) { _asking = Ask.Kick; _askingAbout = target; return; }
        }

        public void CloseMenu() { _memberMenu.Close(); }

        /// Kicking takes the member out, and getting back in needs their own
        /// application — which somebody must then approve.
        private void DrawConfirmKick(float height)
        {
            Rect confirmBox = ConfirmBox(height);

            float x = confirmBox.x + Pad;
            float width = confirmBox.width - Pad * 2f;
            float y = confirmBox.y + Pad;

            GUI.Label(
                new Rect(x, y, width, Row),
                Loc.T("Đuổi khỏi bang?"), _titleStyle);
            y += TabHeight;

            GUI.Label(
                new Rect(x, y, width, 55f),
                _askingAbout + Loc.T(" sẽ rời bang ngay. Muốn vào lại thì họ phải xin và chờ ")
                    + Loc.T("có người duyệt."), _dimStyle);

            y = confirmBox.yMax - Pad - Row;
            float half = (width - 6f) * 0.5f;
            if (UiButton.Draw(new Rect(x, y, half, Row), Loc.T("Đuổi")))
            {
                Queue(Melbedor.Shared.Protocol.GuildAction.Kick, _askingAbout);
                _asking = Ask.None;
                _askingAbout = "";
            }
            if (UiButton.Draw(new Rect(x + half + 6f, y, half, Row), Loc.T("Thôi")))
            {
                _asking = Ask.None;
                _askingAbout = "";
            }
        }

        /// <summary>
        /// A linear, case-insensitive search of the friend list. It returns false when no state is
        /// bound.
        /// </summary>
        private bool IsFriend(string name)
        {
            if (_social == null) return false;
            for (int i = 0; i < _social.Friends.Count; i++)
                if (string.Equals(_social.Friends[i].Name, name, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>The caller's own name, for the menu's self check.</summary>
        public void SetMyName(string name) { _myName = name ?? ""; }

        /// <summary>
        /// Each Take method returns its stored name once and clears it, so every pick is acted on a
        /// single time. An empty name returns false.
        /// </summary>
        public bool TakePartyInvite(out string name)
        {
            name = _partyInvite;
            _partyInvite = "";
            return name.Length > 0;
        }

        public bool TakeInspect(out string name)
        {
            name = _inspect;
            _inspect = "";
            return name.Length > 0;
        }

        public bool TakeWhisper(out string name)
        {
            name = _whisper;
            _whisper = "";
            return name.Length > 0;
        }

        public bool TakeBefriend(out string name)
        {
            name = _befriend;
            _befriend = "";
            return name.Length > 0;
        }

        /// <summary>
        /// Applications are shown only to ranks that may invite; other ranks get an explanatory
        /// line. An empty list also gets a line instead of a table.
        /// </summary>
        private void DrawApplications(float x, float y, float width, float height)
        {
            if (!GuildRules.CanInvite(_social.GuildRank))
            {
                DrawNotYet(x, y, width, Loc.T("Chỉ phó bang trở lên mới xem và duyệt được đơn."));
                return;
            }

            var applicants = _social.GuildApplicants;
            if (applicants.Count == 0)
            {
                DrawNotYet(x, y, width, Loc.T("Chưa có ai xin vào bang."));
                return;
            }

            float body = width - 18f;
            // Two 60-wide buttons with a 4-pixel gap between them.
            const float applicantActions = 124f;  // Duyệt + gap + Từ chối
            float nameWidth, levelX, waitedX, buttonsX;
            SplitColumns(body, ActionColumn, out nameWidth, out levelX, out waitedX, out buttonsX);
            UiRule.HeaderCell(x, y, levelX - 4f, Loc.T("Người xin"));
            UiRule.HeaderCell(x + levelX - 4f, y, waitedX - levelX, Loc.T("Cấp"));
            UiRule.HeaderCell(x + waitedX - 4f, y, buttonsX - waitedX + 4f, Loc.T("Chờ"));
            UiRule.HeaderLine(x, y, width);

            y += TabHeight;

            // Example: a body of 502 gives buttonsX = 502 − 130 = 372, and the buttons start at
            // 372 + (502 − 372 − 124) / 2 = 375.
            float buttonBaseX = buttonsX + (body - buttonsX - applicantActions) * 0.5f;

            float listHeight = height - TabHeight;
            Rect listBox = new Rect(x, y, width, listHeight);
            Rect scrollInner = new Rect(0f, 0f, body, Mathf.Max(listHeight, applicants.Count * 36f));
            // The members tab uses the same scroll offset, so switching between the two pages
            // keeps the position.
            _scroll = TouchScroll.Begin(listBox, _scroll, scrollInner);
            for (int i = 0; i < applicants.Count; i++)
            {
                ApplicantView applicant = applicants[i];
                float rowY = i * 36f;

                GUI.Label(new Rect(0, rowY, levelX - 4, Row), applicant.Name, _cellStyle);
                GUI.Label(new Rect(levelX - 4, rowY, waitedX - levelX, Row),
                    applicant.Level.ToString(), _cellStyle);
                GUI.Label(new Rect(waitedX - 4, rowY, buttonsX - waitedX + 4, Row),
                    applicant.Waited, _cellDimStyle);
                // Accept and decline only queue a command. The list on screen stays as it is until
                // the state is updated.
                if (UiButton.Draw(new Rect(buttonBaseX, rowY, 60f, Row), Loc.T("Duyệt")))
                {
                    Queue(Melbedor.Shared.Protocol.GuildAction.AcceptApplication, applicant.Name);
                }
                if (UiButton.Draw(new Rect(buttonBaseX + 64f, rowY, 60f, Row), Loc.T("Từ chối")))
                {
                    Queue(Melbedor.Shared.Protocol.GuildAction.DeclineApplication, applicant.Name);
                }
                UiRule.BetweenRows(2f, rowY + Row + 7f, body - 4f, i, applicants.Count);
            }
            UiRule.Vertical(levelX - 4f, 0f, scrollInner.height);
            UiRule.Vertical(waitedX - 4f, 0f, scrollInner.height);
            UiRule.Vertical(buttonsX, 0f, scrollInner.height);
            TouchScroll.End(true);
        }

        /// <summary>
        /// Matching guilds are counted first, so the scroll height fits exactly the rows that will
        /// be drawn and an empty result can be explained.
        /// </summary>
        private void DrawDirectory(float x, float y, float width, float height)
        {
            _guildSearch = UiInput.Text(new Rect(x, y, width - 74f, Row), _guildSearch, 24);
            if (UiButton.Field(new Rect(x + width - 70f, y, 70f, Row), Loc.T("Làm mới")))
            {
                Queue(Melbedor.Shared.Protocol.GuildAction.RequestList);
            }
            y += 28f;

            int shown = 0;
            for (int i = 0; i < _social.GuildList.Count; i++)
            {
                if (Matches(_social.GuildList[i].Name))
                {
                    shown++;
                }
            }

            float columnWidth = width - 18f;
            float firstWidth, secondX, thirdX, buttonsX;
            // A member's rows hold one 74-wide view button, so the action column is 84. A
            // non-member's rows hold view (50) plus apply (88) with a 4-pixel gap, which is 142,
            // so the column is 150.
            SplitColumns(columnWidth, _social.InGuild ? 84f : 150f, out firstWidth, out secondX, out thirdX, out buttonsX);
            UiRule.HeaderCell(x, y, secondX - 4f, Loc.T("Tên bang"));
            UiRule.HeaderCell(x + secondX - 4f, y, thirdX - secondX, Loc.T("Cấp"));
            UiRule.HeaderCell(x + thirdX - 4f, y, buttonsX - thirdX + 4f, Loc.T("Thành viên"));
            UiRule.HeaderLine(x, y, width);

            y += TabHeight;

            // The row's buttons, centred in their column.
            float secondButtonX = buttonsX + (columnWidth - buttonsX - (_social.InGuild ? 74f : 142f)) * 0.5f;

            // The height passed in is the whole pane's, so the y already used by the search row
            // and header is subtracted here.
            float listHeight = height - y - Pad;
            Rect listBox = new Rect(x, y, width, listHeight);
            Rect scrollInner = new Rect(0f, 0f, columnWidth, Mathf.Max(listHeight, shown * 36f));
            _directoryScroll = TouchScroll.Begin(listBox, _directoryScroll, scrollInner);
            if (shown == 0)
            {
                GUI.Label(new Rect(2f, 0f, scrollInner.width, 44f),
                    _social.GuildList.Count == 0
                        ? Loc.T("Máy chủ chưa có bang nào. Lập một cái?")
                        : Loc.T("Không có bang nào khớp."),
                    _dimStyle);
            }
            int rowDrawn = 0;  // the divider goes between rows that both drew
            for (int i = 0; i < _social.GuildList.Count; i++)
            {
                GuildListRow row = _social.GuildList[i];
                if (!Matches(row.Name))
                {
                    continue;
                }

                // Only matching rows take a slot, so filtered rows leave no gaps.
                float rowY = rowDrawn++ * 36f;
                GUIStyle cell = row.HasRoom ? _cellStyle : _cellDimStyle;

                GUI.Label(new Rect(0, rowY, secondX - 4, Row), row.Name, cell);
                GUI.Label(new Rect(secondX - 4, rowY, thirdX - secondX, Row),
                    row.Level.ToString(), cell);
                GUI.Label(new Rect(thirdX - 4, rowY, buttonsX - thirdX + 4, Row),
                    row.MemberCount + "/" + row.Capacity, cell);
                if (_social.InGuild)
                {
                    // A member is only looking; the row offers the page.
                    if (UiButton.Draw(new Rect(secondButtonX, rowY, 74f, Row),
                        Loc.T("Xem")))
                    {
                        OpenProfile(row.Name);
                    }
                }
                else
                {
                    bool mine = row.Applied;
                    if (GUI.Button(new Rect(secondButtonX, rowY, 50f, Row),
                        Loc.T("Xem"), ActionButtonStyle()))
                    {
                        OpenProfile(row.Name);
                    }
                    // A guild counts as another faction only when both factions are known and
                    // differ; an empty value on either side never blocks applying.
                    string faction = MyFaction != null ? MyFaction() : "";
                    bool otherFaction = !string.IsNullOrEmpty(row.Faction) && !string.IsNullOrEmpty(faction)
                        && row.Faction != faction;
                    // The apply button is disabled when the player has already applied, the guild
                    // is full, or it is another faction. Its label gives the first of those
                    // reasons in that order.
                    GUI.enabled = !mine && row.HasRoom && !otherFaction;
                    if (GUI.Button(new Rect(secondButtonX + 54f, rowY, 88f, Row),
                        mine ? Loc.T("Đã xin")
                            : (otherFaction ? Loc.T("Khác phe")
                                : (row.HasRoom ? Loc.T("Xin vào") : Loc.T("Đầy"))),
                        ActionButtonStyle()))
                    {
                        Queue(Melbedor.Shared.Protocol.GuildAction.Apply, row.Name);
                    }
                    GUI.enabled = true;
                }

                // rowDrawn was already incremented, so rowDrawn − 1 is this row's index among the
                // shown rows, and shown is the total.
                UiRule.BetweenRows(2f, rowY + Row + 7f, columnWidth - 4f, rowDrawn - 1, shown);
            }
            UiRule.Vertical(secondX - 4f, 0f, scrollInner.height);
            UiRule.Vertical(thirdX - 4f, 0f, scrollInner.height);
            UiRule.Vertical(buttonsX, 0f, scrollInner.height);
            TouchScroll.End(true);
        }

        /// <summary>
        /// The directory's row buttons: centred, one line, with narrow side
        /// padding.
        /// </summary>
        private static GUIStyle ActionButtonStyle()
        {
            // Built once from the skin's button style: centred, never wrapping, with 2-pixel side
            // padding and overflow rather than clipping, so short labels fit narrow buttons.
            if (_actionButtonStyle != null) return _actionButtonStyle;
            _actionButtonStyle = new GUIStyle(GUI.skin.button);
            _actionButtonStyle.alignment = TextAnchor.MiddleCenter;
            _actionButtonStyle.wordWrap = false;
            _actionButtonStyle.padding = new RectOffset(2, 2, _actionButtonStyle.padding.top, _actionButtonStyle.padding.bottom);
            _actionButtonStyle.clipping = TextClipping.Overflow;
            return _actionButtonStyle;
        }
        /// <summary>
        /// Opens another guild's page and asks the server for it.
        /// </summary>
        private void OpenProfile(string guildName)
        {
            // A null name is stored as empty, which leaves the profile view closed. The scroll is
            // reset, so a new page starts at the top.
            _profileName = guildName ?? "";
            _profileScroll = Vector2.zero;
            Queue(Melbedor.Shared.Protocol.GuildAction.RequestProfile, _profileName);
        }


        /// <summary>
        /// The back button clears both the local name and the profile held in the social state, and
        /// closes any menu opened from this page.
        /// </summary>
        private void DrawProfile(float x, float y, float width, float height)
        {
            if (GUI.Button(new Rect(x, y, 90f, Row), Loc.T("◂ Danh sách"), _tabStyle))
            {
                _profileName = "";
                _social.ClearGuildProfile();
                _memberMenu.Close();
                return;
            }
            y += 28f;

            // The page is drawn only once the state holds a profile whose name matches the
            // request, case-insensitively, so an earlier guild's page is never shown under a new
            // heading.
            bool have = _social.ProfileName.Length > 0
                && string.Equals(_social.ProfileName, _profileName, System.StringComparison.OrdinalIgnoreCase);
            if (!have)
            {
                // Stays on this line until the page arrives.
                GUI.Label(new Rect(x, y, width, 44f), Loc.T("Đang hỏi máy chủ..."), _dimStyle);
                return;
            }

            GUI.Label(new Rect(x, y, width, Row), _social.ProfileName, _titleStyle);
            y += Row;
            GUI.Label(new Rect(x, y, width, Row),
                Loc.T("cấp ") + _social.ProfileLevel + " · " + _social.ProfileMemberCount + "/" + _social.ProfileCapacity
                    + Loc.T(" người · bang chủ ")
                    + (_social.ProfilePresident.Length > 0 ? _social.ProfilePresident : Loc.T("(chưa rõ)")),
                _dimStyle);
            y += TabHeight;

            var info = _social.ProfileMotto.Length > 0 ? "“" + _social.ProfileMotto + "”" : Loc.T("(chưa có khẩu hiệu)");
            GUI.Label(new Rect(x, y, width, Row), info, _mottoStyle);
            y += 28f;

            float body = width - 18f;
            float nameWidth, levelX, rankX, givenX, seenX, actionX;
            // Passing zero for actions gives the same columns as the roster, without an action
            // column.
            SplitMemberColumns(body, 0f, out nameWidth, out levelX, out rankX, out givenX, out seenX, out actionX);
            UiRule.HeaderCell(x, y, levelX - 4f, Loc.T("Thành viên"));
            UiRule.HeaderCell(x + levelX - 4f, y, rankX - levelX, Loc.T("Cấp"));
            UiRule.HeaderCell(x + rankX - 4f, y, givenX - rankX, Loc.T("Chức"));
            UiRule.HeaderCell(x + givenX - 4f, y, seenX - givenX, Loc.T("Cống hiến"));
            UiRule.HeaderCell(x + seenX - 4f, y, actionX - seenX + 4f, Loc.T("Lần cuối"));
            UiRule.HeaderLine(x, y, width);
            y += TabHeight;

            // Clickable rows: a member here gets the same menu the roster
            // gives, minus what only the own guild allows.
            IReadOnlyList<GuildMemberView> members = _social.ProfileMembers;
            // The list is at least 44 pixels tall, even when the header rows above have used up
            // the space.
            float listHeight = Mathf.Max(44f, height - (y - Pad));
            Rect listBox = new Rect(x, y, width, listHeight);
            Rect inner = new Rect(0f, 0f, body,
                Mathf.Max(listHeight, members.Count * 36f));
            _profileScroll = TouchScroll.Begin(listBox, _profileScroll, inner);
            for (int i = 0; i < members.Count; i++)
            {
                GuildMemberView member = members[i];
                float rowY = i * 36f;
                GUIStyle cell = member.Online ? _cellStyle : _cellDimStyle;

                // The whole row width is clickable, since there is no action column here. The row
                // opens the same context menu with the own-guild actions filtered out.
                if (GUI.Button(new Rect(0f, rowY, body, Row), GUIContent.none, GUIStyle.none))
                {
                    _memberMenu.Toggle(member.Name, MenuArea(x, width, listBox.y + rowY - _profileScroll.y));
                }

                GUI.Label(new Rect(0, rowY, levelX - 4, Row), member.Name, cell);
                GUI.Label(new Rect(levelX - 4, rowY, rankX - levelX, Row), member.Level.ToString(), cell);
                GUI.Label(new Rect(rankX - 4, rowY, givenX - rankX, Row), SocialText.Name(member.Rank), cell);
                GUI.Label(new Rect(givenX - 4, rowY, seenX - givenX, Row),
                    Money.Format(member.Contributed), cell);
                GUI.Label(new Rect(seenX - 4, rowY, actionX - seenX + 4, Row),
                    member.LastSeen, cell);
                UiRule.BetweenRows(2f, rowY + Row + 7f, body - 4f, i, members.Count);
            }
            UiRule.Vertical(levelX - 4f, 0f, inner.height);
            UiRule.Vertical(rankX - 4f, 0f, inner.height);
            UiRule.Vertical(givenX - 4f, 0f, inner.height);
            UiRule.Vertical(seenX - 4f, 0f, inner.height);
            TouchScroll.End(true);
        }

        /// <summary>
        /// An empty search matches every name; otherwise an ordinal, case-insensitive substring
        /// test is used.
        /// </summary>
        private bool Matches(string name)
        {
            if (_guildSearch.Length == 0)
            {
                return true;
            }

            return name.IndexOf(_guildSearch, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>A page the viewer can't use, or that has nothing yet, says so.</summary>
        private void DrawNotYet(float x, float y, float width, string text)
        {
            // A fixed 120-pixel box with wrapping, so long notices break over several lines.
            GUI.Label(new Rect(x, y, width, 120f), text, _notYetStyle);
        }

        // ---------- war ----------

        private void DrawWarTab(float x, float y, float width, float height)
        {
            if (!_social.HasWarState)
            {
                GUI.Label(new Rect(x, y, width, Row), Loc.T("Đang hỏi máy chủ…"), _dimStyle);
                return;
            }

            float top = y;
            Melbedor.Shared.Protocol.GuildWarStatePacket war = _social.WarState;
            // Elapsed time is measured with Time.time, so WarStateAt has to be a Time.time stamp
            // for both countdowns to be right.
            float elapsed = Time.time - _social.WarStateAt;
            int untilNext = Mathf.Max(0, war.SecondsToNext - Mathf.FloorToInt(elapsed));

            string rules = Loc.T("Lịch: ") + WarDays(war.DaysMask) + Loc.T(" lúc ") + Clock(war.StartMinute)
                + Loc.T(", đánh loại trực tiếp tới chung kết. Báo danh lúc nào cũng được cho buổi kế tiếp. ")
                + Loc.T("Mỗi trận: thành viên online được đưa vào chiến trường, đếm ngược 3 phút (vào / rời tự do), ")
                + Loc.T("rồi khoá cửa — bang nào hết người trước thì thua, hết giờ thì bang còn nhiều người hơn thắng.");
            // The schedule and rules paragraph is measured at the pane width, rounded up and given
            // 2 pixels of slack, so the wrapped text is not clipped.
            float rulesHeight = Mathf.Ceil(WrapDim().CalcHeight(new GUIContent(rules), width)) + 2f;
            GUI.Label(new Rect(x, y, width, rulesHeight), rules, WrapDim());
            y += rulesHeight + 6f;

            bool running = war.Phase == WarPhase.Fighting;
            // While fighting, the headline shows the round when it is above zero; otherwise it
            // shows the countdown to the next start.
            string headline = running
                ? Loc.T("GIẢI ĐANG ĐÁNH") + (war.Round > 0 ? Loc.T(" — vòng ") + war.Round : "")
                : Loc.T("Khai giải sau ") + Duration(untilNext);
            GUI.Label(new Rect(x, y, width, Row), headline, _titleStyle);
            y += TabHeight;

            GUI.Label(new Rect(x, y, width, Row),
                (war.Registered ? Loc.T("Bang đã báo danh buổi kế tiếp.") : Loc.T("Bang chưa báo danh."))
                    + " · " + war.RegisteredCount + Loc.T(" bang đã báo danh · phí ")
                    + Money.Format(war.RegisterCost) + Loc.T(" từ quỹ"),
                _dimStyle);
            y += 26f;

            // Rounded up to whole minutes: 61 seconds gives (61 + 59) / 60 = 2, 60 gives 1, and 1
            // gives 1. Once it reaches zero the notice disappears.
            int locked = Mathf.Max(0, war.EventLockSeconds - Mathf.FloorToInt(elapsed));
            if (locked > 0)
            {
                GUI.Label(new Rect(x, y, width, 44f), SocialText.EventLocked((locked + 59) / 60) + ".",
                    Inked(ref _warnDim, _dimStyle, UiInk.Gold));
                y += 48f;
            }

            bool president = _social.GuildRank == Melbedor.Shared.Social.GuildRank.President;
            // The enter button appears only while the state allows entry. It is tinted gold and
            // given a taller 26-pixel row.
            if (war.CanEnter)
            {
                Color before = GUI.color;
                GUI.color = new Color(1f, 0.82f, 0.35f);
                if (UiButton.Draw(new Rect(x, y, width, 26f), Loc.T("Vào chiến trường (đang đếm ngược)")))
                {
                    Queue(Melbedor.Shared.Protocol.GuildAction.WarEnter);
                }
                GUI.color = before;
                y += 32f;
            }

            // Registering needs the president, an unregistered guild and no war running. The label
            // explains the first of these that blocks it.
            GUI.enabled = president && !war.Registered && !running;
            if (UiButton.Draw(new Rect(x, y, width, Row),
                !president
                    ? Loc.T("Chỉ bang chủ báo danh được")
                    : (running
                        ? Loc.T("Giải đang đánh — báo danh sau khi kết thúc")
                        : Loc.T("Báo danh bang chiến"))))
            {
                Queue(Melbedor.Shared.Protocol.GuildAction.WarRegister);
            }
            GUI.enabled = true;
            y += 30f;

            // The box block appears only while undistributed boxes remain; it returns the y where
            // the history continues.
            if (war.Boxes > 0)
            {
                y = DrawWarBoxes(x, y, width, war.Boxes, president);
            }

            GUI.Label(new Rect(x, y, width, Row), Loc.T("Lịch sử:"), _dimStyle);
            y += Row;

            List<Melbedor.Shared.Protocol.GuildWarHistoryEntry> history = war.History;
            int count = history == null ? 0 : history.Count;
            // The history viewport fills the remaining height but is held between 44 and 200
            // pixels.
            float listHeight = Mathf.Clamp(height - (y - top) - 4f, 44f, 200f);
            float body = width - 18f;
            Rect inner = new Rect(0f, 0f, body, Mathf.Max(Row, count * 36f));
            _warScroll = TouchScroll.Begin(new Rect(x, y, width, listHeight), _warScroll, inner);
            if (count == 0)
            {
                GUI.Label(new Rect(2f, 0f, body, Row), Loc.T("Chưa đánh trận nào."), _dimStyle);
            }
            for (int i = 0; i < count; i++)
            {
                Melbedor.Shared.Protocol.GuildWarHistoryEntry entry = history[i];
                // Won and Lost get their own text and inked styles; any other result is shown as
                // the third outcome in the plain label style.
                string result = entry.Result == WarResult.Won
                    ? Loc.T("THẮNG")
                    : (entry.Result == WarResult.Lost ? "thua" : Loc.T("hoà"));
                GUIStyle style = entry.Result == WarResult.Won
                    ? Inked(ref _wonLine, GUI.skin.label, UiInk.Good)
                    : (entry.Result == WarResult.Lost
                        ? Inked(ref _lostLine, GUI.skin.label, UiInk.Bad)
                        : GUI.skin.label);
                GUI.Label(new Rect(2f, i * 36f, body - 100f, Row), result + " — " + entry.Opponent, style);
                GUI.Label(new Rect(body - 96f, i * 36f, 96f, Row), Ago(entry.MinutesAgo), _dimStyle);
            }
            TouchScroll.End(true);
        }

        /// <summary>
        /// The war reward boxes still to hand out. The president picks a
        /// member for each; everyone else only sees the count.
        /// </summary>
        private float DrawWarBoxes(float x, float y, float width, int boxes, bool president)
        {
            GUI.Label(new Rect(x, y, width, Row),
                Loc.T("Hộp quà bang chiến chưa phát: ") + boxes
                    + (president ? Loc.T(" — chọn thành viên nhận:") : Loc.T(" (bang chủ phát)")),
                Inked(ref _goldTitle, _titleStyle, UiInk.Gold));
            y += TabHeight;
            if (!president)
            {
                return y + 4f;
            }

            IReadOnlyList<GuildMemberView> roster = _social.Roster;
            // An empty roster is requested once per panel instance. The flag is never cleared
            // here, so only the first empty view asks, and a waiting line is shown meanwhile.
            if (roster.Count == 0)
            {
                if (!_warBoxRosterAsked)
                {
                    _warBoxRosterAsked = true;
                    Queue(Melbedor.Shared.Protocol.GuildAction.RequestRoster);
                }
                GUI.Label(new Rect(x, y, width, Row), Loc.T("Đang lấy danh sách thành viên…"), _dimStyle);
                return y + Row + 6f;
            }

            float body = width - 18f;
            Rect inner = new Rect(0f, 0f, body, Mathf.Max(96f, roster.Count * 36f));
            _warBoxScroll = TouchScroll.Begin(new Rect(x, y, width, 96f), _warBoxScroll, inner);
            for (int i = 0; i < roster.Count; i++)
            {
                float rowY = i * 36f;
                GUI.Label(new Rect(2f, rowY, body - 70f, Row), roster[i].Name);
                if (UiButton.Draw(new Rect(body - 64f, rowY, 62f, Row), Loc.T("Phát")))
                {
                    // Each give click queues one box for that member. The count shown only changes
                    // when new war state arrives.
                    Queue(Melbedor.Shared.Protocol.GuildAction.WarGiveBox, roster[i].Name);
                }
            }
            TouchScroll.End(true);
            return y + 96f + 8f;
        }

        /// <summary>
        /// The names are localised through Loc.Array each time this is read.
        /// </summary>
        private static string[] WarDayNames { get { return Loc.Array(WarDayNamesVi); } }

        /// <summary>
        /// Example: mask 34 (bits 1 and 5) lists names[1] then names[5]. Bit 0 is visited last,
        /// because day 7 maps to index 0. A mask with all seven low bits set gives the every-day
        /// text, zero gives the no-schedule text, and bit 7 is ignored.
        /// </summary>
        private static string WarDays(byte mask)
        {
            // All seven day bits set.
            if ((mask & 127) == 127)
            {
                return Loc.T("Mỗi ngày");
            }
            var days = new StringBuilder();
            for (int day = 1; day <= 7; day++)
            {
                int index = day % 7;
                if ((mask & (1 << index)) == 0) continue;
                if (days.Length > 0) days.Append(", ");
                days.Append(WarDayNames[index]);
            }
            return days.Length == 0 ? Loc.T("chưa có lịch") : days.ToString();
        }

        // ---------- draw-time caches ----------

        /// <summary>
        /// A recoloured copy of a style, built once into its own cache so the
        /// shared style is never re-inked.
        /// </summary>
        private static GUIStyle Inked(ref GUIStyle cache, GUIStyle from, Color color)
        {
            if (cache == null)
            {
                cache = new GUIStyle(from);
                cache.normal.textColor = color;
            }
            return cache;
        }

        /// <summary>
        /// No wrapping, and clipping at the edge, so a long item name stays on one row and does not
        /// spill into the price column.
        /// </summary>
        private GUIStyle OneLine()
        {
            if (_oneLine == null)
            {
                _oneLine = new GUIStyle(GUI.skin.label) { wordWrap = false, clipping = TextClipping.Clip };
            }
            return _oneLine;
        }
        private GUIStyle OneLineDim()
        {
            if (_oneLineDim == null)
            {
                _oneLineDim = new GUIStyle(_dimStyle) { wordWrap = false, clipping = TextClipping.Clip };
            }
            return _oneLineDim;
        }
        private GUIStyle WrapDim()
        {
            if (_wrapDim == null)
            {
                _wrapDim = new GUIStyle(_dimStyle) { wordWrap = true };
            }
            return _wrapDim;
        }
        private GUIStyle _notYetStyle;
        private GUIStyle _cellStyle;
        private GUIStyle _cellDimStyle;

        private const int SecondsPerHour = 3600;
        private const int SecondsPerDay = 86400;

        /// <summary>
        /// Turns minutes since midnight into two-digit hours and minutes. Example: 570 gives 09:30.
        /// There is no wrap at 24 hours, so 1500 gives 25:00.
        /// </summary>
        private static string Clock(int minute)
        {
            return (minute / 60).ToString("00") + ":" + (minute % 60).ToString("00");
        }
        /// <summary>
        /// Example: 90061 seconds gives 1 day 1 hour, 3725 gives 1 hour 2 minutes, and 125 gives
        /// 2:05. Leftover seconds are dropped above one hour.
        /// </summary>
        private static string Duration(int seconds)
        {
            if (seconds >= SecondsPerDay) return (seconds / SecondsPerDay) + Loc.T(" ngày ") + (seconds % SecondsPerDay / SecondsPerHour) + Loc.T(" giờ");
            if (seconds >= SecondsPerHour) return (seconds / SecondsPerHour) + Loc.T(" giờ ") + (seconds % SecondsPerHour / 60) + Loc.T(" phút");
            return (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>
        /// Each item row keeps its own quantity text. Buy is enabled only when the guild level is
        /// reached, the quantity parses to 1 through 999, and the player's contribution covers the
        /// total price.
        /// </summary>
        private void DrawShopTab(float x, float y, float width, float height)
        {
            GUI.Label(new Rect(x, y, width, Row),
                Loc.T("Điểm cống hiến: ") + Money.Format(_social.MyContribution)
                    + Loc.T(" — góp vàng ở tab Nhật ký để có thêm."), _dimStyle);
            y += 26f;

            IReadOnlyList<Melbedor.Shared.Protocol.GuildShopEntry> shop = _social.GuildShop;
            float body = width - 18f;
            float scrollViewH = height - Row - 4f;
            Rect container = new Rect(0f, 0f, body,
                Mathf.Max(scrollViewH, shop.Count * 36f));
            _shopScroll = TouchScroll.Begin(new Rect(x, y, width, scrollViewH), _shopScroll, container);

            if (shop.Count == 0)
            {
                GUI.Label(new Rect(2f, 0f, body, Row),
                    Loc.T("Đang tải hàng…"), _dimStyle);
            }

            for (int i = 0; i < shop.Count; i++)
            {
                Melbedor.Shared.Protocol.GuildShopEntry entry = shop[i];
                float rowY = i * 36f;

                // Items the guild's level doesn't reach yet are listed, with
                // the level they need.
                GoodsDefinition goods;
                // Falls back to "#" and the numeric id when the goods catalogue is not loaded or
                // does not know the id.
                string goodsName = GoodsCatalog.IsLoaded
                    && GoodsCatalog.Current.TryGetById(entry.GoodsId, out goods)
                    ? goods.DisplayName
                    : "#" + entry.GoodsId;
                // Items above the guild's level are still listed; the price line gains the level
                // they need.
                bool rankReady = _social.GuildLevel >= entry.NeedGuildLevel;
                string priceText = entry.Price + Loc.T(" điểm") + (rankReady ? "" : Loc.T(" · bang cấp ") + entry.NeedGuildLevel);

                // Quantity: number field; price multiplier
                if (!_shopQuantity.TryGetValue(entry.GoodsId, out string qtyStr)) qtyStr = "1";
                bool validQty = int.TryParse(qtyStr.Trim(), out int qty) && qty >= 1 && qty <= 999;
                // The multiplication is done in long so that large prices times a quantity up to
                // 999 cannot overflow int. An invalid quantity gives 0, and Buy stays disabled
                // because validQty is false.
                long totalPrice = validQty ? (long)entry.Price * qty : 0L;
                if (validQty && qty > 1) priceText += " · " + Money.Format(totalPrice) + " cho " + qty;

                // Item name: fixed width, never overlaps price
                float nameW = body * 0.38f;
                GUI.Label(new Rect(2f, rowY, nameW - 6f, Row), goodsName, OneLine());
                GUI.Label(new Rect(nameW, rowY, body - 124f - nameW, Row),
                    priceText, OneLineDim());

                // Quantity field, on the same row as the price
                float fieldX = body - 118f;
                // The typed text is stored back every frame, capped at three characters, so it
                // survives redraws and matches the 999 limit.
                _shopQuantity[entry.GoodsId] = UiInput.Text(new Rect(fieldX, rowY, 52f, Row), qtyStr, 3);

                GUI.enabled = rankReady && validQty && _social.MyContribution >= totalPrice;
                if (UiButton.Field(new Rect(body - 62f, rowY, 60f, Row), Loc.T("Mua")))
                {
                    // The target carries the goods id and the quantity joined by a colon, for
                    // example 17:3.
                    Queue(Melbedor.Shared.Protocol.GuildAction.BuyShop, entry.GoodsId + ":" + qty);
                }
                GUI.enabled = true;
            }
            TouchScroll.End(true);
        }

        /// <summary>
        /// The donate row sits above the guild log. Dots and commas are stripped before sending, so
        /// 10.000 and 10,000 both become 10000, which is sent as text.
        /// </summary>
        private void DrawLogTab(float x, float y, float width, float height)
        {
            // The donate box: gold into the guild fund, earning contribution
            // points.
            GUI.Label(new Rect(x, y, width, Row),
                Loc.T("Góp vàng vào quỹ: ") + 100L + Loc.T(" vàng = 1 điểm cống hiến · hôm nay đã góp ")
                    + Money.Format(_social.MyDonatedToday), _dimStyle);
            y += Row;
            _donateField = UiInput.Text(new Rect(x, y, width - 100f, Row), _donateField, 12);
            if (UiButton.Field(new Rect(x + width - 94f, y, 94f, Row), Loc.T("Góp")))
            {
                // The typed figure, stripped of the usual separators.
                string amount = (_donateField ?? "").Replace(".", "").Replace(",", "").Trim();
                if (amount.Length > 0)
                {
                    Queue(Melbedor.Shared.Protocol.GuildAction.Donate, amount);
                }
                // The field is cleared after every press, even when nothing was queued because it
                // was blank.
                _donateField = "";
            }
            y += 30f;

            UiRule.HeaderLine(x, y, width);
            y += 4f;

            IReadOnlyList<GuildLogView> rows = _social.GuildLog;
            float scrollViewH = height - IconSize;
            float body = width - 18f;
            Rect container = new Rect(0f, 0f, body,
                Mathf.Max(scrollViewH, rows.Count * 36f));
            _logScroll = TouchScroll.Begin(new Rect(x, y, width, scrollViewH), _logScroll, container);

            if (rows.Count == 0)
            {
                GUI.Label(new Rect(2f, 0f, container.width, Row),
                    Loc.T("Chưa có gì trong nhật ký."), _dimStyle);
            }

            for (int i = 0; i < rows.Count; i++)
            {
                GuildLogView row = rows[i];
                float rowY = i * 36f;
                // Each row shows the formatted entry on the left and its age in a fixed 86-pixel
                // column on the right.
                GUI.Label(new Rect(2f, rowY, body - 90f, Row), LogText(row));
                GUI.Label(new Rect(body - 86f, rowY, 86f, Row), Ago(row.MinutesAgo), _dimStyle);
            }
            TouchScroll.End(true);
        }

        /// <summary>
        /// Formats one log entry by kind. A war registration with an actor is the fee that actor
        /// paid; without one it is money returned to the fund. A war result with an actor, or whose
        /// detail lacks a fixed prefix, is a match line with a count; otherwise it is a reward paid
        /// into the fund.
        /// </summary>
        private static string LogText(GuildLogView row)
        {
            switch (row.Kind)
            {
                case LogKind.Donate:
                    return row.Actor + Loc.T(" góp ") + Money.Format(row.Amount) + Loc.T(" vàng");
                case LogKind.ShopBuy:
                    return row.Actor + Loc.T(" đổi ") + Loc.Server(row.Detail) + " (" + row.Amount + Loc.T(" điểm)");
                case LogKind.Upgrade:
                    return row.Actor + Loc.T(" nâng bang lên ") + Loc.Server(row.Detail)
                        + " (" + Money.Format(row.Amount) + Loc.T(" từ quỹ)");
                case LogKind.Icon:
                    // An icon change shows the fund cost only when the amount is above zero.
                    return row.Actor + Loc.T(" đổi icon bang")
                        + (row.Amount > 0L ? " (" + Money.Format(row.Amount) + Loc.T(" từ quỹ)") : "");
                case LogKind.WarRegister:
                    if (!string.IsNullOrEmpty(row.Actor))
                    {
                        return row.Actor + Loc.T(" báo danh bang chiến (") + Money.Format(row.Amount) + Loc.T(" từ quỹ)");
                    }
                    return Loc.T("Quỹ nhận lại ") + Money.Format(row.Amount) + " — " + Loc.Server(row.Detail);
                case LogKind.WarResult:
                    if (!string.IsNullOrEmpty(row.Actor) || !row.Detail.StartsWith("thưởng"))
                    {
                        return Loc.T("Bang chiến: ") + Loc.Server(row.Detail) + " (" + row.Amount + Loc.T(" lượt hạ)");
                    }
                    return Loc.T("Thưởng bang chiến: +") + Money.Format(row.Amount) + Loc.T(" vào quỹ");
                default:
                    // Unknown kinds fall back to the server's detail text, passed through
                    // Loc.Server.
                    return Loc.Server(row.Detail);
            }
        }

        /// <summary>
        /// Example: 0 gives the just-now text, 59 gives 59 minutes, 150 gives 2 hours, and 3000
        /// gives 2 days. Each step rounds down.
        /// </summary>
        private static string Ago(int minutes)
        {
            if (minutes < 1) return Loc.T("vừa xong");
            if (minutes < 60) return minutes + Loc.T(" phút trước");
            if (minutes < 1440) return (minutes / 60) + Loc.T(" giờ trước");
            return (minutes / 1440) + Loc.T(" ngày trước");
        }

        private GUIStyle _tabStyle;
        private GUIStyle _titleStyle;
        private GUIStyle _dimStyle;

        private GUIStyle _centreDim;
        private GUIStyle _mottoStyle;
        private GUIStyle _iconStyle;

        /// <summary>
        /// Every style is built in one pass, guarded by _titleStyle. Derived styles copy _dimStyle
        /// after it is set up, so they inherit its 13-point size, wrapping and dim colour.
        /// </summary>
        private void EnsureStyles()
        {
            if (_titleStyle != null)
            {
                return;
            }

            _titleStyle = new GUIStyle(GUI.skin.label);
            _titleStyle.normal.textColor = UiInk.Text;
            _titleStyle.fontStyle = FontStyle.Bold;
            _titleStyle.alignment = TextAnchor.UpperCenter;
            _titleStyle.wordWrap = true;

            _dimStyle = new GUIStyle(GUI.skin.label);
            _dimStyle.fontSize = 13;
            _dimStyle.wordWrap = true;
            _dimStyle.normal.textColor = UiInk.Dim;

            _centreDim = new GUIStyle(_dimStyle);
            _centreDim.alignment = TextAnchor.UpperCenter;

            _mottoStyle = new GUIStyle(_dimStyle);
            _mottoStyle.alignment = TextAnchor.UpperCenter;
            _mottoStyle.fontStyle = FontStyle.Italic;
            _mottoStyle.normal.textColor = UiInk.Gold;

            _iconStyle = new GUIStyle(_dimStyle);
            _iconStyle.alignment = TextAnchor.MiddleCenter;
            _iconStyle.fontSize = 11;

            _tabStyle = new GUIStyle(GUI.skin.button);
            _tabStyle.fontSize = 13;

            _notYetStyle = new GUIStyle(_dimStyle);
            _notYetStyle.wordWrap = true;

            // Table cells stay on one line, so a long name can't grow its row.
            _cellStyle = new GUIStyle(GUI.skin.label);
            _cellStyle.alignment = TextAnchor.MiddleCenter;
            _cellStyle.wordWrap = false;
            _cellStyle.clipping = TextClipping.Clip;
            _cellStyle.padding = new RectOffset(0, 0, 0, 0);
            _cellStyle.normal.textColor = UiInk.Text;

            // The dim counterpart of the cell style, used for offline members and for directory
            // guilds without room.
            _cellDimStyle = new GUIStyle(_dimStyle);
            _cellDimStyle.alignment = TextAnchor.MiddleCenter;
            _cellDimStyle.wordWrap = false;
            _cellDimStyle.clipping = TextClipping.Clip;
            _cellDimStyle.padding = new RectOffset(0, 0, 0, 0);
        }
    }
}
