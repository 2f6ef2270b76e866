/*
 * A Unity IMGUI window that shows the ScriptureBoard handed to Bind and lets the player open the
 * next node or change class. Each GUI event, Draw sizes the window to the screen and DrawBody
 * works down a running y: meridian tabs, totals, the scrolling node chart (DrawChart) with the
 * skill cells (DrawSkills) and next-node rows (DrawNext) beside it, then the class switch row
 * (DrawSwitch). Clicks send nothing themselves. Request records one pending action, which a caller
 * collects with TakeRequest, and Waiting disables further actions until it is cleared from
 * outside, by Toggle or by Close. Scroll, follow and skill-pick state live in two-slot arrays
 * chosen by meridian index, while the glow and ring textures are built once and shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.Config;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Skills;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// The library «Tàng Kinh Các»: each meridian is a board of nodes opened with
    /// cores and scripture books. The meridian's picture scrolls on the left, with
    /// arrows to step a tier. Opened nodes shine along a lit line and the next node
    /// breathes; clicking that node opens it. The skills the meridian grants sit on
    /// the right, and the switch row below changes class.
    /// </summary>
    public sealed class ScripturePanel : IPanel, ISessionScoped
    {
        /// <summary>
        /// The id handed to the UiWindow below; Width is the widest the window gets, while its
        /// height is set again on every Draw.
        /// </summary>
        public const int WindowId = 9127;
        private const float Width = 760f;
        private const float Pad = 12f;
        private const float Top = 28f;
        /// <summary>
        /// The height of one text row; it is also the extra height Draw adds when the level warning
        /// is shown.
        /// </summary>
        private const float Line = 20f;

        // The height of the tab row.
        private const float Tab = 28f;

        // The space between the picture and the skills.
        private const float Gutter = 16f;

        // The picture's view height — it scrolls within this. MinMain keeps it
        // readable when the window meets the screen.
        private const float Main = 320f;
        private const float MinMain = 270f;

        // A node is a round coin; its hit area is the node grown by HitPad on each side.
        private const float NodeSize = 28f;

        // The book node is a larger medallion of its skill's art.
        private const float IconNode = 42f;
        private const float HitPad = 6f;

        // The skills: one art cell per skill, granted by the picture's book nodes.
        private const float SkillCell = 44f;
        /// <summary>
        /// Cells sit SkillCell plus SkillGap apart (56), and a row is 50 high, so seven skills fill
        /// one row of five and start a second row.
        /// </summary>
        private const float SkillGap = 12f;
        /// <summary>
        /// The number of cells before the row wraps; it is also used to centre the row, which is 5
        /// × 56 − 12 = 268 wide.
        /// </summary>
        private const int SkillsPerRow = 5;
        /// <summary>
        /// Caches for the two generated textures, filled on first use by the _Glow and _Ring
        /// getters and kept for the life of the process.
        /// </summary>
        private static UnityEngine.Texture2D _glow;
        private static UnityEngine.Texture2D _ring;

        // Each tier's path: the x of its ten nodes as a fraction of Spread; the
        // patterns repeat past the last one.
        private static readonly float[][] Patterns =
        {
            new[] { .50f, .36f, .62f, .39f, .64f, .36f, .61f, .38f, .63f, .50f },
            new[] { .50f, .60f, .67f, .62f, .50f, .38f, .33f, .38f, .45f, .50f },
            new[] { .50f, .44f, .57f, .38f, .63f, .33f, .67f, .36f, .62f, .50f },
            new[] { .50f, .63f, .67f, .55f, .40f, .33f, .40f, .56f, .64f, .50f },
            new[] { .50f, .60f, .43f, .68f, .38f, .58f, .31f, .52f, .66f, .50f },
            new[] { .50f, .34f, .66f, .38f, .62f, .42f, .58f, .46f, .54f, .50f },
            new[] { .50f, .42f, .34f, .50f, .66f, .58f, .42f, .34f, .44f, .50f },
            new[] { .50f, .40f, .58f, .48f, .66f, .32f, .50f, .40f, .60f, .50f },
            new[] { .50f, .40f, .32f, .35f, .46f, .60f, .68f, .64f, .56f, .50f },
            new[] { .50f, .36f, .36f, .64f, .64f, .36f, .36f, .64f, .64f, .50f },
            new[] { .50f, .44f, .58f, .36f, .66f, .34f, .64f, .40f, .56f, .50f },
            new[] { .50f, .58f, .48f, .66f, .56f, .70f, .46f, .60f, .40f, .50f },
            new[] { .50f, .42f, .52f, .34f, .44f, .30f, .54f, .40f, .60f, .50f },
            new[] { .50f, .37f, .33f, .45f, .60f, .67f, .60f, .45f, .40f, .50f },
            new[] { .50f, .32f, .68f, .32f, .68f, .32f, .68f, .40f, .60f, .50f },
        };

        // The picture behind each meridian, from the in-game UI art, alternating by meridian.
        private static readonly string[] ChartArt = { "scripture_doc", "scripture_nham" };

        // The lit and ink colours alternate by meridian: green, then gold.
        private static readonly UnityEngine.Color[] LitColors =
        {
            new(0.35f, 0.95f, 0.5f, 1f), new(1f, 0.8f, 0.25f, 1f),
        };
        /// <summary>
        /// Darker partners of LitColors at the same index, used for the labels of opened nodes and
        /// completed tiers.
        /// </summary>
        private static readonly UnityEngine.Color[] InkColors =
        {
            new(0.05f, 0.42f, 0.16f, 1f), new(0.55f, 0.33f, 0.02f, 1f),
        };
        /// <summary>
        /// The fill and edge of a closed node's coin; GreyEdge also rims the next node and a closed
        /// book.
        /// </summary>
        private static readonly UnityEngine.Color Grey = new(0.62f, 0.62f, 0.64f, 1f);
        private static readonly UnityEngine.Color GreyEdge = new(0.25f, 0.25f, 0.27f, 1f);

        // The path between two closed nodes — visible, greyish so the lit line reads.
        private static readonly UnityEngine.Color GreyLine = new(0.45f, 0.42f, 0.4f, 0.75f);

        // The white core of a lit node — the shine's heart.
        private static readonly UnityEngine.Color Core = new(1f, 0.98f, 0.88f, 1f);
        /// <summary>
        /// The translucent backing behind node labels and the tier indicator.
        /// </summary>
        private static readonly UnityEngine.Color LabelBack = new(0.95f, 0.89f, 0.76f, 0.88f);
        /// <summary>
        /// Drawn as a rectangle 2 px larger behind the current tab and the picked skill cell, so it
        /// reads as a frame.
        /// </summary>
        private static readonly UnityEngine.Color Selected = new(0.95f, 0.72f, 0.18f, 1f);

        // The space between two nodes of a tier, and the extra gap between two tiers.
        private const float Spacing = 42f;
        /// <summary>
        /// With Spacing this gives a tier 10 × 42 + 20 = 440 units of height.
        /// </summary>
        private const float TierGap = 20f;

        /// <summary>
        /// Tier 15 wraps back to pattern 0, and index must stay within 0..9. Every pattern starts
        /// and ends at .50, so the last node of one tier and the first of the next both sit on the
        /// centre line.
        /// </summary>
        private static float PatternX(int tier, int index) => Patterns[tier % Patterns.Length][index];

        /// <summary>
        /// 440 units: ten node steps plus the gap before the next tier.
        /// </summary>
        private static float TierHeight => 10f * Spacing + TierGap;

        // The width the nodes spread over, and the space at the picture's ends.
        private const float Spread = 320f;
        /// <summary>
        /// Kept above the first tier and below the last, so the scroll content is 2 × 30 + 20 +
        /// tiers × 440 high.
        /// </summary>
        private const float EndPad = 30f;

        // The heart's rhythm: two beats, a pause, then rest.
        private const float BeatSeconds = 1.2f;

        /// <summary>
        /// The 560 height holds only until the first Draw resizes the window.
        /// </summary>
        private readonly UiWindow _window = new UiWindow(WindowId, Width, 560f);
        private ScriptureBoard _board;
        /// <summary>
        /// Per-slot scroll offset of the chart, in content units.
        /// </summary>
        private readonly Vector2[] _scroll = new Vector2[2];
        /// <summary>
        /// When set, the next chart pass jumps the scroll so the next node sits at the view's
        /// centre, then clears it.
        /// </summary>
        private readonly bool[] _follow = new bool[2];
        /// <summary>
        /// The y an arrow click glides toward; −1 means no glide is running.
        /// </summary>
        private readonly float[] _target = new float[2];
        /// <summary>
        /// The opened count last seen per slot; a change sets _follow so the view chases the newly
        /// lit node.
        /// </summary>
        private readonly int[] _seenOpened = new int[2];
        /// <summary>
        /// The skill cell picked per slot; −1 means SelectedSkill picks by default.
        /// </summary>
        private readonly int[] _selectedSkill = { -1, -1 };
        /// <summary>
        /// Node centres in the chart's scroll-content coordinates, rebuilt by Layout for whichever
        /// meridian is drawn and shared by every tab.
        /// </summary>
        private Vector2[] _points = Array.Empty<Vector2>();
        private int _tab;
        /// <summary>
        /// One pending action, overwritten by a later Request and cleared by TakeRequest or
        /// ResetForNewSession.
        /// </summary>
        private bool _hasRequest;
        private ScriptureAction _requestAction;
        private byte _requestMeridian;
        /// <summary>
        /// The chart's current height, recomputed from the screen on every Draw.
        /// </summary>
        private float _main = Main;
        private bool _askedState;
        /// <summary>
        /// Built once by EnsureStyles; _plain still being null marks them as unbuilt.
        /// </summary>
        private GUIStyle _plain, _wrap, _title, _tip, _text, _textWrap, _small, _smallRight, _badge;

        /// <summary>The height kept for the next-node rows under the skills.</summary>
        private const float NextHeight = 72f;

        /// <summary>
        /// Built with the others in EnsureStyles and used for the message in the middle of the
        /// switch row.
        /// </summary>
        private GUIStyle _centreWrap;

        public string Name => Loc.T("tàng kinh các");
        public bool Visible => _window.Visible;

        /// <summary>A request has gone to the server and its answer is awaited.</summary>
        public bool Waiting { get; set; }

        /// <summary>
        /// Shown between the switch buttons; an empty string shows a hint there instead.
        /// MessageGood picks green over red.
        /// </summary>
        public string Message { get; set; }
        public bool MessageGood { get; set; }

        /// <summary>
        /// Message must not be null, because DrawSwitch reads its Length.
        /// </summary>
        public ScripturePanel()
        {
            Message = "";
        }

        /// <summary>
        /// Opening clears any old reply and the wait, sets both slots to follow their next node,
        /// cancels any arrow glide and drops skill picks. Closing does only the flip.
        /// </summary>
        public void Toggle()
        {
            _window.Visible = !_window.Visible;
            if (!_window.Visible)
            {
                return;
            }
            _window.PlaceCentredOnce(0f);
            Message = "";
            Waiting = false;
            for (int i = 0; i < _follow.Length; i++)
            {
                _follow[i] = true;
                _target[i] = -1f;
            }

            for (int i = 0; i < _selectedSkill.Length; i++)
            {
                _selectedSkill[i] = -1;
            }
            _askedState = true;
        }

        /// <summary>
        /// Clearing Waiting re-enables the actions when the window is next shown. A recorded
        /// request is kept, so TakeRequest still hands it out.
        /// </summary>
        public void Close()
        {
            _window.Visible = false;
            Waiting = false;
        }

        /// <summary>
        /// Also drops any request not yet taken and goes back to the first tab. Scroll and picks
        /// stay until the next Toggle.
        /// </summary>
        public void ResetForNewSession()
        {
            Close();
            _hasRequest = false;
            _askedState = false;
            Message = "";
            _tab = 0;
        }

        public bool ContainsMouse(Vector2 mouse) => _window.ContainsMouse(mouse);
        public void BringToFront() => _window.BringToFront();

        /// <summary>Takes the board to show; a tab beyond its meridians falls back to the first.</summary>
        public void Bind(ScriptureBoard board)
        {
            // A null board is allowed; DrawBody then shows the loading text.
            _board = board;
            if (_board != null && _tab >= _board.Meridians.Count)
            {
                _tab = 0;
            }
        }

        /// <summary>Show the meridian being walked on, if any is in use.</summary>
        public void FocusActive()
        {
            if (_board is null)
            {
                return;
            }

            // The loop does not stop early, so if several meridians are in use, the last of them
            // becomes the tab.
            for (int i = 0; i < _board.Meridians.Count; i++)
            {
                if (_board.Meridians[i].InUse)
                {
                    _tab = i;
                }
            }
        }

        /// <summary>
        /// Only records the action for TakeRequest. It replaces any earlier one not yet taken, and
        /// clears Message so an old reply does not linger beside the wait.
        /// </summary>
        private void Request(ScriptureAction action, byte meridian)
        {
            _hasRequest = true;
            _requestAction = action;
            _requestMeridian = meridian;
            Waiting = true;
            Message = "";
        }

        /// <summary>
        /// Hands the recorded request out once. Waiting stays set until the server's answer
        /// clears it.
        /// </summary>
        public bool TakeRequest(out ScriptureAction action, out byte meridian)
        {
            // The out values are the last recorded request even when false is returned, so they
            // mean something only on true.
            action = _requestAction;
            meridian = _requestMeridian;
            bool had = _hasRequest;
            _hasRequest = false;
            return had;
        }

        public void Draw()
        {
            if (!_window.Visible)
            {
                return;
            }

            // The styles read GUI.skin, which Unity allows only inside a GUI pass, so they are
            // built here rather than in the constructor.
            EnsureStyles();

            // The fixed parts: the tab row, this meridian's totals, the switch row
            // and the margins — the picture takes what is left of the window.
            float fixedH = 154f;
            // The level warning adds one more row above the tabs, and the chart gives up that
            // height.
            if (_board != null && _board.LevelTooLow)
            {
                fixedH += Line;
            }
            // The picture takes whatever is left of the screen, between MinMain and Main.
            _main = Mathf.Clamp(UiScale.Height - 40f - fixedH, MinMain, Main);
            _window.Resize(Mathf.Min(Width, UiScale.Width - 20f),
                Mathf.Min(UiScale.Height - 40f, fixedH + _main));
            _window.ClampToScreen();
            _window.Draw(Loc.T("Tàng Kinh Các"), DrawBody);
        }

        /// <summary>
        /// Lays the body out top to bottom with a running y. Each part restores GUI.color to
        /// wasColor after tinting.
        /// </summary>
        private void DrawBody(int id)
        {
            float x = Pad;
            float w = _window.Width - 2f * Pad;
            float y = Top;
            Color wasColor = GUI.color;

            // Footer still runs on this path, so the window can be closed and dragged while empty.
            if (_board is null || !_board.Available)
            {
                GUI.Label(new Rect(x, y, w, 40f),
                    Loc.T("Đang tải Tàng Kinh Các… (máy chủ chưa mở thì bảng này trống)."),
                    _textWrap);
                Footer();
                return;
            }

            if (_board.LevelTooLow)
            {
                GUI.color = UiInk.Bad;
                GUI.Label(new Rect(x, y, w, Line),
                    Loc.T("Tàng Kinh Các mở từ cấp ") + _board.MinLevel + ".", _plain);
                GUI.color = wasColor;
                y += Line;
            }

            // One row of meridian tabs sharing the width evenly.
            float rowLeft = x;
            // Tabs share the width with 8 px between them: three meridians across 736 give (736 −
            // 16) / 3 = 240 each.
            float tabW = (w - 8f * (_board.Meridians.Count - 1))
                         / Mathf.Max(1, _board.Meridians.Count);
            for (int i = 0; i < _board.Meridians.Count; i++)
            {
                ScriptureBoard.MeridianView m = _board.Meridians[i];
                Rect tabRect = new Rect(rowLeft + i * (tabW + 8f), y, tabW, 26f);
                // The highlight is drawn before the button, so it shows as a gold frame around it.
                if (i == _tab)
                {
                    GUI.color = Selected;
                    GUI.DrawTexture(new Rect(tabRect.x - 2f, tabRect.y - 2f, tabRect.width + 4f, tabRect.height + 4f),
                        Texture2D.whiteTexture);
                    GUI.color = wasColor;
                }
                if (UiButton.Draw(tabRect, m.Name + " · " + m.ClassName
                                           + (m.InUse ? " ✓" : "")))
                {
                    _tab = i;
                }
            }

            y += 34f;
            // Bind keeps _tab inside the meridian list.
            ScriptureBoard.MeridianView view = _board.Meridians[_tab];

            GUI.color = UiInk.Gold;
            GUI.Label(new Rect(x, y, w, Line),
                view.Name + Loc.T(" — mở class ") + view.ClassName + Loc.T("   ·   cấp mạch ")
                + view.CompletedTiers + "/" + view.TierCount + Loc.T("   ·   huyệt ")
                + view.Opened + "/" + view.NodeCount, _title);
            GUI.color = wasColor;
            y += Line;
            GUI.color = UiInk.Dim;
            // An empty TotalBonus means nothing has been granted yet.
            GUI.Label(new Rect(x, y, w, Line),
                view.TotalBonus.Length > 0 ? Loc.T("Đã cộng: ") + view.TotalBonus
                                           : Loc.T("Chưa mở huyệt nào."),
                _plain);
            GUI.color = wasColor;
            y += Line;

            // The picture, with the skills to its right and the next-node rows
            // under the skills.
            float chartW = Mathf.Min(360f, (w - Gutter) * 0.5f), right = w - chartW - Gutter;
            // chartW is at most 360 or half the width left after the gutter: w 736 gives 360 and a
            // right side of 360, and w 600 gives 292 for each.
            Rect areaRect = new Rect(x, y, chartW, _main);
            DrawChart(areaRect, view);
            GUI.color = new Color(0.35f, 0.2f, 0.05f, 0.25f);
            // A 2 px divider centred in the 16 px gutter.
            GUI.DrawTexture(new Rect(x + chartW + 8f - 1f, y + 4f, 2f, _main - 8f), Texture2D.whiteTexture);
            GUI.color = wasColor;
            // The bottom NextHeight of the right column is kept for DrawNext, and DrawSkills must
            // stop above it.
            float skillY = y + _main - NextHeight;
            DrawSkills(x + chartW + Gutter, y, right, skillY, view);
            DrawNext(x + chartW + Gutter, skillY, right, view);
            y += _main + 8f;

            DrawSwitch(x, y, w, view);

            Footer();
        }

        /// <summary>
        /// Runs at the end of both DrawBody paths, so closing and dragging work whether or not the
        /// board is shown.
        /// </summary>
        private void Footer()
        {
            if (_window.TakeClose())
            {
                Close();
            }
            UiWindow.DragBar();
        }

        /// <summary>The scroll slot a meridian uses.</summary>
        private int Slot(ScriptureBoard.MeridianView view) => view.Index % _scroll.Length;

        /// <summary>The skill a meridian's right side shows: the one picked, the next to open, then the last.</summary>
        private int SelectedSkill(ScriptureBoard.MeridianView view)
        {
            // The default is the skill of the tier being worked on: NextTier 3 gives index 2, and
            // NextTier 0 (all opened) gives the last tier. Any index outside the skill list, an
            // empty list included, becomes −1.
            int pick = _selectedSkill[Slot(view)];

            if (pick < 0)
            {
                pick = view.NextTier > 0 ? view.NextTier - 1 : view.TierCount - 1;
            }
            return pick < 0 || pick >= view.Skills.Count ? -1 : pick;
        }

        /// <summary>
        /// Reuses the array while the node count is unchanged. Node i sits on tier i / 10 at step i
        /// % 10. x swings round centreX by (pattern − 0.5) × 320, so .36 lands 44.8 left of centre.
        /// Node 13 is tier 1, step 3, so y = 30 + 20 + 440 + 126 = 616.
        /// </summary>
        private void Layout(int nodeCount, float centreX)
        {
            if (_points.Length != nodeCount)
            {
                _points = new Vector2[nodeCount];
            }

            for (int i = 0; i < nodeCount; i++)
            {
                int tier = i / 10;
                int index = i % 10;
                _points[i] = new Vector2(centreX + (PatternX(tier, index) - 0.5f) * Spread,
                                         EndPad + TierGap + tier * TierHeight + index * Spacing);
            }
        }

        /// <summary>
        /// Draws the picture and runs its scroll: the tier shown at the strip's
        /// centre named in the corner; the opened nodes shining, with a light
        /// running the opened line; the next node breathing, opened by clicking it;
        /// a book node picking its skill; and the arrows stepping a whole tier.
        /// </summary>
        private void DrawChart(Rect area, ScriptureBoard.MeridianView view)
        {
            // Only Repaint events paint, but layout, hit tests and buttons run in every event, so
            // clicks still reach the invisible node buttons.
            Color wasColor = GUI.color;
            int slot = Slot(view);
            int colour = view.Index % LitColors.Length;
            Color lit = LitColors[colour];
            Color ink = InkColors[colour];
            bool drawing = Event.current.type == EventType.Repaint;
            float now = Time.realtimeSinceStartup;
            int perTier = 10;

            // The picture itself, faded behind the nodes.
            Sprite art = ArtLibrary.Sprite("Ui/InGame", ChartArt[view.Index % ChartArt.Length]);
            // Painted in the area's own coordinates before the scroll begins, so the picture stays
            // still behind the moving nodes; it is 95% of the area's smaller side, centred.
            if (art != null && drawing)
            {
                float fit = Mathf.Min(area.height, area.width) * 0.95f;

                GUI.color = Alpha(Color.white, 0.75f);
                GUI.DrawTexture(new Rect(area.center.x - fit * 0.5f,
                        area.center.y - fit * 0.5f, fit, fit),
                    art.texture, ScaleMode.ScaleToFit);
                GUI.color = wasColor;
            }

            float width = area.width - 10f;
            Layout(view.NodeCount, width * 0.5f);
            // Three tiers give 80 + 1320 = 1400 content height; with a 320 view, max scroll is
            // 1080.
            float height = 2f * EndPad + TierGap + view.TierCount * TierHeight;
            Rect view_ = new Rect(0f, 0f, width, height);
            float max = Mathf.Max(0f, height - area.height);

            // A node opened since the last pass makes the view follow the new next node.
            if (_seenOpened[slot] != view.Opened)
            {
                _follow[slot] = true;
                _seenOpened[slot] = view.Opened;
            }

            if (_follow[slot] && _points.Length > 0)
            {
                // The next node is index Opened, clamped to the last node once all are open.
                // Opened 13 puts node 13 at y 616, so a 320 view scrolls to 616 − 160 = 456,
                // clamped to 0..max.
                int node = Mathf.Clamp(view.Opened, 0, _points.Length - 1);
                _scroll[slot].y = Mathf.Clamp(_points[node].y - area.height * 0.5f, 0f, max);
                _follow[slot] = false;
                _target[slot] = -1f;
            }

            // A real swipe takes the view again and lets go of an arrow's glide.
            if (TouchScroll.Swiping)
            {
                // Dropping the target stops the glide below from fighting the finger.
                _target[slot] = -1f;
            }

            if (_target[slot] >= 0f && drawing)
            {
                // The easing does not depend on frame rate: at 60 fps, dt ≈ 0.0167 gives step ≈
                // 0.18, so each frame covers about 18% of the gap, and the scroll snaps once
                // within half a unit.
                float step = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 12f);

                _scroll[slot].y = Mathf.Lerp(_scroll[slot].y, _target[slot], step);
                if (Mathf.Abs(_scroll[slot].y - _target[slot]) < 0.5f)
                {
                    _scroll[slot].y = _target[slot];
                    _target[slot] = -1f;
                }
            }

            // From here until TouchScroll.End, nodes are placed by the content coordinates in
            // _points. The visible band is widened by 60 units at each end, so half-visible nodes
            // and their glows still draw.
            _scroll[slot] = TouchScroll.Begin(area, _scroll[slot], view_);
            float top = _scroll[slot].y - 60f, bottom = _scroll[slot].y + area.height + 60f;

            // Only what you can see: the line between two nodes, the cấp mạch's mark.
            if (drawing)
            {
                // A segment is skipped only when both its ends lie outside the band. Segment i is
                // lit when i < Opened: with Opened 3, the segments into nodes 1 and 2 are lit and
                // the one into the next node, 3, is grey.
                for (int i = 1; i < _points.Length; i++)
                {
                    if (_points[i].y < top || _points[i - 1].y > bottom)
                    {
                        continue;
                    }
                    bool isLit = i < view.Opened;
                    DottedLine(_points[i - 1], _points[i], 1f, isLit ? lit : GreyLine, isLit);
                }

                Spark(_points, view.Opened, top, bottom, lit, now);
            }

            // The cấp mạch labels, standing level with each tier's start.
            for (int tier = 0; tier < view.TierCount; tier++)
            {
                // Sits 8 units below the tier's top, 12 above its first node; completed tiers are
                // written in ink, the rest dimmed.
                float labelY = EndPad + tier * TierHeight + 10f - 2f;
                if (labelY < top || labelY > bottom)
                {
                    continue;
                }
                GUI.color = tier < view.CompletedTiers ? ink : UiInk.Dim;
                GUI.Label(new Rect(6f, labelY - 8f, 80f, 16f),
                    Loc.T("Cấp ") + (tier + 1), _small);
                GUI.color = wasColor;
            }

            int hover = -1;
            ScriptureCatalog catalog = ScriptureCatalog.Current;
            // The whole content rectangle, which NodeLabel uses to keep labels on the page.
            Rect page = new Rect(0f, 0f, width, height);

            for (int i = 0; i < _points.Length; i++)
            {
                Vector2 centre = _points[i];
                if (centre.y < top || centre.y > bottom)
                {
                    continue;
                }
                // tier is 1-based here, unlike in Layout: node 19 is tier 2, step 9, the book that
                // grants skill index 1.
                int tier = i / perTier + 1;
                int index = i % perTier;
                bool opened = i < view.Opened;
                bool isNext = i == view.Opened;
                bool isBook = index == perTier - 1;
                float size = isBook ? IconNode : NodeSize;
                Rect rect = new Rect(centre.x - size * 0.5f, centre.y - size * 0.5f, size, size);
                if (drawing)
                {
                    // Each node's phase lags its neighbour by 0.7 radians, so the breathing
                    // ripples along the path.
                    float breath = 0.5f + 0.5f * Mathf.Sin(now * 2.6f - i * 0.7f);
                    if (isBook)
                    {
                        DrawSkillNode(rect, view, tier, opened, isNext, lit, breath, now);
                    }
                    else
                    {
                        DrawNode(rect, opened, isNext, lit, breath, now);
                    }
                }

                // Runs in every event, not just Repaint, so its labels lay out alongside the
                // buttons.
                NodeLabel(rect, centre, width * 0.5f, page, view, catalog, i, opened, isNext, ink);

                // For a plain node the hit square is 28 + 2 × 6 = 40 units.
                Rect hit = new Rect(rect.x - HitPad, rect.y - HitPad,
                    rect.width + 2f * HitPad, rect.height + 2f * HitPad);
                if (hit.Contains(Event.current.mousePosition))
                {
                    hover = i;
                }
                // Clicking a node: a book node picks its skill, the next node asks
                // to open. Skipped during a swipe.
                if (GUI.Button(hit, GUIContent.none, GUIStyle.none) && !TouchScroll.Swiping)
                {
                    // GUI.Button is evaluated first, so the control takes part in every event; a
                    // swipe only drops the click's effect. A book click picks its skill even when
                    // that book is also the next node to open.
                    hover = i;
                    if (isBook)
                    {
                        _selectedSkill[slot] = tier - 1;
                    }
                    // Only the next node acts, and only when no request is waiting; a blocked open
                    // shows the reason in red instead.
                    if (isNext && !Waiting)
                    {
                        if (view.CanOpen)
                        {
                            Request(ScriptureAction.OpenNode, (byte)view.Index);
                        }
                        else
                        {
                            MessageGood = false;
                            Message = view.OpenBlocked;
                        }
                    }
                }
            }

            // The node's own words under the cursor.
            if (hover >= 0 && !TouchScroll.Swiping)
            {
                // The tip sits 40 units above the node and is clamped sideways to stay within the
                // content width.
                Vector2 at = _points[hover];
                string words = NodeTip(view, hover / perTier + 1, hover % perTier);
                Vector2 size = _tip.CalcSize(new GUIContent(words));
                Rect tipRect = new Rect(
                    Mathf.Clamp(at.x - size.x * 0.5f - 6f,
                        0f, Mathf.Max(0f, width - size.x - 12f)),
                    at.y - 40f, size.x + 12f, 22f);

                GUI.Box(tipRect, GUIContent.none, UiSkin.Get().box);
                GUI.Label(tipRect, words, _tip);
            }
            TouchScroll.End(true);

            // Names the tier under the view's vertical centre: scroll 456 in a 320 view gives (456
            // + 160 − 30) / 440 = 1.33, floored to 1, plus 1 = tier 2, clamped to 1..TierCount.
            int shownTier = Mathf.Clamp(
                Mathf.FloorToInt((_scroll[slot].y + area.height * 0.5f - EndPad)
                                 / TierHeight) + 1,
                1, Mathf.Max(1, view.TierCount));
            string tierWords = Loc.T("Cấp ") + shownTier + " / " + view.TierCount;
            // Drawn after the scroll ends, in area coordinates, so it stays fixed in the top-left
            // corner.
            Rect indicator = new Rect(area.x + 4f, area.y + 2f,
                _title.CalcSize(new GUIContent(tierWords)).x + 4f, 20f);
            if (drawing)
            {
                UiShape.Rounded(new Rect(indicator.x - 4f, indicator.y,
                        indicator.width + 8f, indicator.height),
                    LabelBack, new Vector4(5f, 5f, 5f, 5f), null);
            }
            GUI.color = UiInk.Gold;
            GUI.Label(indicator, tierWords, _title);
            GUI.color = wasColor;

            // The arrows step a whole tier, at the picture's bottom right.
            float live = _target[slot] >= 0f ? _target[slot] : _scroll[slot].y;
            // Steps are taken from the glide's target when one is running, so two quick clicks
            // down from 0 head to 440 and then 880 rather than stepping from mid-glide. Each
            // button is disabled within half a unit of its end.
            Rect up = new Rect(area.xMax - 44f, area.yMax - 62f, 30f, 28f);
            Rect down = new Rect(area.xMax - 44f, area.yMax - 30f, 30f, 28f);

            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && live > 0.5f;
            if (UiButton.Draw(up, "▲"))
            {
                // Never above the first tier or below the last.
                _target[slot] = Mathf.Max(0f, live - TierHeight);
            }

            GUI.enabled = wasEnabled && live < max - 0.5f;
            if (UiButton.Draw(down, "▼"))
            {
                _target[slot] = Mathf.Min(max, live + TierHeight);
            }
            GUI.enabled = wasEnabled;
        }

        /// <summary>A plain node as a coin: lit when opened, beating when next, grey otherwise.</summary>
        private static void DrawNode(Rect rect, bool opened, bool isNext, Color lit, float breath, float now)
        {
            // An opened node gets a breathing halo, a coin in its lit colour darkened toward black
            // at the rim, and a white core.
            Vector2 c = rect.center;
            float size = rect.width;
            if (opened)
            {
                Glow(c, size * (2.3f + 0.5f * breath), Alpha(lit, 0.35f + 0.3f * breath));
                Orb(c, size, Color.Lerp(lit, Color.black, 0.45f), lit);
                Glow(c, size * 0.75f, Alpha(Core, 0.75f + 0.25f * breath));
            }
            else if (isNext)
            {
                // The node you can take now says so: a beating heart and a
                // ring widening as it fades.
                float pulse = HeartBeat(now);
                // The ring's diameter grows from 1.2 to 2.8 node sizes over each 1.2 s cycle while
                // its alpha falls from 0.9 to 0. The coin swells up to 22% on a beat.
                float ring = Mathf.Repeat(now / BeatSeconds, 1f);
                Paint(c, size * (BeatSeconds + 1.6f * ring), _Ring, Alpha(lit, 0.9f * (1f - ring)));
                Glow(c, size * (1.8f + 0.9f * pulse), Alpha(lit, 0.25f + 0.45f * pulse));

                float beat = size * (1f + 0.22f * pulse);
                Orb(c, beat, GreyEdge, Color.Lerp(Grey, lit, 0.35f + 0.5f * pulse));
            }
            else
            {
                Orb(c, size, GreyEdge, Grey);
            }
        }

        /// <summary>A skill book node — the meridian's own scripture, the skill claimed by opening it.</summary>
        private void DrawSkillNode(Rect rect, ScriptureBoard.MeridianView view, int tier,
                                   bool opened, bool isNext, Color lit, float breath, float now)
        {
            // tier is 1-based, so the book's skill is Skills[tier − 1]; a tier without a skill
            // gets a default row whose Id of 0 draws a plain dot instead of a medal. The next
            // book's ring grows from 1.1 to 2.3 sizes, and the book swells up to 12%.
            Vector2 c = rect.center;
            float size = rect.width;
            float scale = 1f;
            if (opened)
            {
                Glow(c, size * (2.0f + 0.35f * breath), Alpha(lit, 0.35f + 0.3f * breath));
            }
            else if (isNext)
            {
                float pulse = HeartBeat(now);
                float ring = Mathf.Repeat(now / BeatSeconds, 1f);
                Paint(c, size * (1.1f + BeatSeconds * ring), _Ring, Alpha(lit, 0.9f * (1f - ring)));
                Glow(c, size * (1.6f + 0.6f * pulse), Alpha(lit, 0.2f + 0.4f * pulse));
                scale = 1f + 0.12f * pulse;
            }
            float drawnSize = size * scale;
            Paint(c, drawnSize * 1.18f, UiShape.DotTexture, opened
                ? Color.Lerp(lit, Color.black, 0.35f) : GreyEdge);

            ScriptureBoard.SkillRow skill = tier - 1 < view.Skills.Count
                ? view.Skills[tier - 1] : default;

            // The skill's own medal: full colour once opened, greyed before.
            Texture2D medal = skill.Id != 0 ? RoundIcon(skill.Id) : null;
            // The backing disc painted 1.18× larger just before shows as a rim round the medal or
            // dot.
            if (medal != null)
            {
                Paint(c, drawnSize, medal, opened ? Color.white : new Color(0.5f, 0.5f, 0.52f, 1f));
            }
            else
            {
                Paint(c, drawnSize, UiShape.DotTexture, opened ? lit : Grey);
            }

            // A breathing ring around an opened book.
            if (opened)
            {
                // The pulse follows the node's breath value, so it keeps the ripple phase
                // DrawChart gave it.
                Paint(c, drawnSize * 1.18f, _Ring, Alpha(lit, .6f + .4f * breath));
            }
        }

        /// <summary>What a node grants and, until taken, what it costs — beside the node on its outer side, unless that side lacks room.</summary>
        private void NodeLabel(Rect rect, Vector2 centre, float middle, Rect page, ScriptureBoard.MeridianView view,
                               ScriptureCatalog catalog, int node, bool opened, bool isNext, Color ink)
        {
            // Only opened nodes and the next one are labelled, and only when the shared catalog
            // has both this meridian and this node.
            if (!opened && !isNext)
            {
                return;
            }
            if (catalog is null || view.Index >= catalog.Meridians.Count || node >= catalog.NodeCount)
            {
                return;
            }

            KeyValuePair<string, int> grant = ScriptureRules.NodeBonus(
                catalog, catalog.Meridians[view.Index], node);

            string top = ScriptureBoard.StatName(grant.Key) + " +" + grant.Value;
            string bottom = "";
            if (!opened)
            {
                // The cost is shown only for the unopened next node and uses the view's NeedCores
                // and NeedBooks, which describe that node; the book name is cut by ShortName.
                bottom = view.NeedCores + " " + _board.CoreName;
                if (view.NeedBooks > 0)
                {
                    bottom += " + " + view.NeedBooks + " " + ShortName(view.NeedBookName);
                }
            }

            float width = _small.CalcSize(new GUIContent(top)).x;
            if (bottom.Length > 0)
            {
                width = Mathf.Max(width, _small.CalcSize(new GUIContent(bottom)).x);
            }

            // One row high for a grant alone, two when a cost is added.
            float height = bottom.Length > 0 ? 30f : 15f;
            float gap = rect.width * 0.5f + 6f;
            // flip places the label to the left. Nodes left of the middle label leftward (their
            // outer side) unless that runs off the page, and right-hand nodes label rightward
            // unless that overflows, then move left only where it fits. The final clamp keeps the
            // label on the page either way.
            bool flip = centre.x < middle - 1f;
            if (flip && centre.x - gap - width < page.x)
            {
                flip = false;
            }
            else if (!flip && centre.x + gap + width > page.xMax)
            {
                flip = centre.x - gap - width >= page.x; // only where it fits on the other side
            }
            float labelX = flip ? centre.x - gap - width : centre.x + gap;
            labelX = Mathf.Clamp(labelX, page.x, page.xMax - width);

            Rect back = new Rect(labelX, centre.y - height * 0.5f, width, height);
            if (Event.current.type == EventType.Repaint)
            {
                UiShape.Rounded(new Rect(back.x - 4f, back.y - 1f,
                        back.width + 8f, back.height + 2f),
                    LabelBack, new Vector4(5f, 5f, 5f, 5f), null);
            }

            // Left-side labels are right-aligned so the text ends beside the node.
            GUIStyle inkStyle = flip ? _smallRight : _small;
            Color wasColor = GUI.color;
            if (opened)
            {
                GUI.color = ink;
                GUI.Label(back, top, inkStyle);
            }
            else
            {
                GUI.color = UiInk.Dim;
                GUI.Label(new Rect(back.x, back.y, width, 15f), top, inkStyle);
                // The cost turns red when either cores or books fall short.
                GUI.color = _board.Cores < view.NeedCores || view.HaveBooks < view.NeedBooks
                    ? UiInk.Bad : UiInk.Text;
                GUI.Label(new Rect(back.x, back.y + 15f, width, 15f), bottom, inkStyle);
            }
            GUI.color = wasColor;
        }

        /// <summary>A node's hover words: meridian, tier, step, grant, skill, and whether it is still closed.</summary>
        private string NodeTip(ScriptureBoard.MeridianView view, int tier, int index)
        {
            // Returns the tip text. The node index is rebuilt as (tier − 1) × 10 + index, matching
            // Layout's numbering, so tier 2, index 3 is node 13.
            string grant = "";
            ScriptureCatalog catalog = ScriptureCatalog.Current;
            int node = (tier - 1) * 10 + index;
            if (catalog != null && view.Index < catalog.Meridians.Count && node < catalog.NodeCount)
            {
                KeyValuePair<string, int> bonus = ScriptureRules.NodeBonus(
                    catalog, catalog.Meridians[view.Index], node);

                grant = ", " + ScriptureBoard.StatName(bonus.Key) + " +" + bonus.Value;
            }

            string word = node < view.Opened ? "" : Loc.T(" (chưa mở)");

            // A book node teaches its skill the moment it is taken.
            string skill = "";
            if (index == 9 && tier - 1 < view.Skills.Count)
            {
                skill = Loc.T(" · mở chiêu «") + view.Skills[tier - 1].Name + "»";
            }
            return view.Name + Loc.T(" Cấp ") + tier + Loc.T(" Tầng ") + (index + 1) + grant + skill + word;
        }

        /// <summary>The beat, 0..1: two quick beats, a pause, rest.</summary>
        private static float HeartBeat(float now)
        {
            // Over each 1.2 s cycle the first thump peaks at phase 0.08 with half-width 0.08; the
            // second peaks at 0.30 with half-width 0.09 and is scaled to 0.7; past about 0.39 the
            // beat rests at 0. SmoothStep rounds the peaks: the second thump's 0.7 becomes 0.784.
            float phase = Mathf.Repeat(now / BeatSeconds, 1f);
            float thump1 = Mathf.Max(0f, 1f - Mathf.Abs(phase - 0.08f) / 0.08f);
            float thump2 = Mathf.Max(0f, 1f - Mathf.Abs(phase - 0.30f) / 0.09f) * 0.7f;
            return Mathf.SmoothStep(0f, 1f, Mathf.Max(thump1, thump2));
        }

        /// <summary>A line drawn as dots — small and plain when closed, larger and glowing when lit.</summary>
        private static void DottedLine(Vector2 a, Vector2 b, float unit, Color color, bool lit)
        {
            // Dots fall every 2.5 × unit with at least two steps, and the loop includes both ends,
            // so a 42-unit segment at unit 1 gets ceil(16.8) = 17 steps, 18 dots.
            float spacing = 2.5f * unit;
            int count = Mathf.Max(2, Mathf.CeilToInt(Vector2.Distance(a, b) / spacing));
            for (int i = 0; i <= count; i++)
            {
                Vector2 dot = Vector2.Lerp(a, b, i / (float)count);
                if (lit)
                {
                    Glow(dot, 11f * unit, Alpha(color, 0.35f));
                }
                Paint(dot, (lit ? 4f : 3f) * unit, UiShape.DotTexture, color);
            }
        }

        /// <summary>One light per visible opened tier, running along that tier's opened line.</summary>
        private static void Spark(Vector2[] points, int opened, float top, float bottom, Color lit, float now)
        {
            // Opened nodes are split into tier chunks: Opened 13 gives nodes 0..9 and 10..12. A
            // chunk needs two opened nodes to have a segment, and the light never crosses the link
            // between tiers.
            const int perTier = 10;
            int last = Mathf.Min(opened, points.Length);
            for (int first = 0; first < last; first += perTier)
            {
                int end = Mathf.Min(last, first + perTier) - 1;
                if (end - first < 1 || points[end].y < top || points[first].y > bottom)
                {
                    continue;
                }

                float total = 0f;
                for (int i = first + 1; i <= end; i++)
                {
                    total += Vector2.Distance(points[i - 1], points[i]);
                }

                // A fast dot (90 units a second), each tier with its own phase.
                float walked = Mathf.Repeat(now * 90f + first * 13f, total);
                // walked is wrapped to the chunk's path length, then spent segment by segment
                // until it lands inside one, where the light is drawn.
                for (int i = first + 1; i <= end; i++)
                {
                    float seg = Vector2.Distance(points[i - 1], points[i]);
                    if (walked > seg)
                    {
                        walked -= seg;
                        continue;
                    }
                    Vector2 at = Vector2.Lerp(points[i - 1], points[i], seg > 0f ? walked / seg : 0f);
                    Glow(at, 16f, Alpha(lit, 0.8f));
                    Glow(at, 6f, Core);
                    break;
                }
            }
        }

        /// <summary>
        /// The skills one meridian grants: art cells with tier badges, the picked
        /// one's name and words under them.
        /// </summary>
        private void DrawSkills(float x, float y, float w, float bottom, ScriptureBoard.MeridianView view)
        {
            // Returns early without drawing the name and description when nothing is picked or no
            // room is left above bottom.
            Color wasColor = GUI.color;

            GUI.Label(new Rect(x, y, w, Line),
                Loc.T("Chiêu ") + view.ClassName + Loc.T(" — mỗi cấp mạch mở một chiêu"), _text);
            y += 24f;

            int pick = SelectedSkill(view);
            // The row of cells is centred in the right side.
            float rowLeft = x + Mathf.Max(0f, (w - (SkillsPerRow * (SkillCell + SkillGap) - SkillGap)) * 0.5f);
            // pick is read before the cells, so a click here shows its frame on the next event.
            // Row offset example: w 360 centres the 268-wide row 46 in.
            for (int i = 0; i < view.Skills.Count; i++)
            {
                ScriptureBoard.SkillRow skill = view.Skills[i];
                Rect rect = new Rect(rowLeft + i % SkillsPerRow * (SkillCell + SkillGap),
                    y + i / SkillsPerRow * 50f, SkillCell, SkillCell);
                if (i == pick)
                {
                    GUI.color = Selected;
                    GUI.DrawTexture(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f),
                        Texture2D.whiteTexture);
                    GUI.color = wasColor;
                }
                UiSkin.DrawSlot(rect);
                Sprite icon = Icon(skill.Id);
                GUI.color = skill.Unlocked ? Color.white : new Color(0.42f, 0.42f, 0.44f, 1f);
                if (icon != null)
                {
                    ItemView.DrawIcon(rect, icon, 2f);
                }
                GUI.color = wasColor;
                GUI.Label(new Rect(rect.xMax - 20f, rect.yMax - 15f, 19f, 14f),
                    skill.Tier.ToString(), _badge);
                if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
                {
                    _selectedSkill[Slot(view)] = i;
                }
            }

            // Counts at least one row even for an empty skill list, so the name line starts below
            // that space.
            int rows = Mathf.Max(1, (view.Skills.Count + SkillsPerRow - 1) / SkillsPerRow);
            y += rows * 50f + 4f;
            if (pick < 0 || y + Line > bottom)
            {
                return;
            }
            ScriptureBoard.SkillRow chosen = view.Skills[pick];
            GUI.color = chosen.Unlocked ? UiInk.Good : UiInk.Dim;
            GUI.Label(new Rect(x, y, w, Line),
                chosen.Name + Loc.T("  ·  cấp mạch ") + chosen.Tier
                + (chosen.Active ? "" : Loc.T("  ·  bị động"))
                + (chosen.Unlocked ? Loc.T("  ·  đã mở") : Loc.T("  ·  chưa mở")),
                _title);
            GUI.color = wasColor;

            y += Line;
            // The description fills whatever is left above bottom and is skipped when under 14
            // units.
            float height = bottom - y - 4f;
            if (height < 14f)
            {
                return;
            }
            string words = Description(chosen.Id);
            GUI.Label(new Rect(x, y, w, height),
                words.Length > 0 ? words : Loc.T("Chưa có mô tả."), _textWrap);
        }

        /// <summary>
        /// NextTier 0 is read as every node opened. Otherwise this writes the next node, its cost
        /// with the full book name, what is in the bag, and a status line: dim while waiting, gold
        /// when it can open, red with the reason when it cannot.
        /// </summary>
        private void DrawNext(float x, float y, float w, ScriptureBoard.MeridianView view)
        {
            Color wasColor = GUI.color;

            if (view.NextTier == 0)
            {
                GUI.color = UiInk.Good;
                GUI.Label(new Rect(x, y, w, Line),
                    view.Name + Loc.T(" đã mở hết ") + view.NodeCount + Loc.T(" huyệt."), _plain);
                GUI.color = wasColor;
                return;
            }

            string need = view.NeedCores + " " + _board.CoreName
                          + (view.NeedBooks > 0 ? " + " + view.NeedBooks + " " + view.NeedBookName : "");

            GUI.Label(new Rect(x, y, w, Line),
                Loc.T("Huyệt kế: Cấp ") + view.NextTier + Loc.T(" Tầng ") + view.NextNode + " — " + view.NextBonus
                + Loc.T("  ·  cần ") + need, _text);
            y += Line;
            GUI.color = UiInk.Dim;
            GUI.Label(new Rect(x, y, w, Line),
                Loc.T("Trong túi: ") + _board.Cores + " " + _board.CoreName + " · " + view.HaveBooks + " " + view.NeedBookName, _plain);
            GUI.color = wasColor;

            y += 22f;
            GUI.color = Waiting ? UiInk.Dim : view.CanOpen ? UiInk.Gold : UiInk.Bad;
            GUI.Label(new Rect(x, y + 3f, w, Line),
                Waiting ? Loc.T("Đang mở…") : view.CanOpen
                    ? Loc.T("Bấm vào huyệt đang sáng nhịp để mở")
                    : view.OpenBlocked,
                _plain);
            GUI.color = wasColor;
        }

        /// <summary>
        /// The left button asks to use this meridian's class; the right asks to go home, sending
        /// 0xFF in place of a meridian index. Both are disabled while a request waits.
        /// </summary>
        private void DrawSwitch(float x, float y, float w, ScriptureBoard.MeridianView view)
        {
            Color wasColor = GUI.color;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && view.CanSwitch && !Waiting;
            if (UiButton.Draw(new Rect(x, y, 220f, 28f),
                Loc.T("Dùng class ") + view.ClassName))
            {
                Request(ScriptureAction.Switch, (byte)view.Index);
            }

            GUI.enabled = wasEnabled && _board.CanGoHome && !Waiting;
            if (UiButton.Draw(new Rect(x + w - 220f, y, 220f, 28f),
                Loc.T("Về ") + _board.HomeClassName))
            {
                Request(ScriptureAction.Switch, 0xFF);
            }

            GUI.enabled = wasEnabled;
            // The message takes the gap between the two 220-wide buttons, less 6 on each side: w −
            // 452.
            Rect messageRect = new Rect(x + 226f, y, w - 452f, 28f);
            if (Message.Length > 0)
            {
                GUI.color = MessageGood ? UiInk.Good : UiInk.Bad;
                GUI.Label(messageRect, Message, _centreWrap);
            }
            else
            {
                // With no reply to show, the hint gives why this class cannot be taken, else why
                // going home is blocked while a scripture class is in use, else the standing rule.
                string hint = !view.CanSwitch ? view.SwitchBlocked
                    : !_board.CanGoHome && _board.UsingScriptureClass ? _board.GoHomeBlocked : "";
                GUI.color = UiInk.Dim;
                GUI.Label(messageRect,
                    hint.Length > 0 ? Loc.T("Đổi class: ") + hint + "." : Loc.T("Đổi class ngoài giao tranh; chiêu không quên."),
                    _centreWrap);
            }
            GUI.color = wasColor;
        }

        /// <summary>
        /// null when the skill catalog is absent or lacks the id.
        /// </summary>
        private static SkillDefinition Definition(int skillId)
        {
            SkillCatalog skills = SkillCatalogs.Skills;
            return skills is not null && skills.TryGet(skillId, out SkillDefinition skill) ? skill : null;
        }

        /// <summary>
        /// The first level's description, or an empty string when there is none.
        /// </summary>
        private static string Description(int skillId)
        {
            SkillDefinition skill = Definition(skillId);
            return skill != null && skill.Levels.Count > 0 ? skill.Levels[0].Description ?? "" : "";
        }

        /// <summary>The skill's own art from the item icons, or null when it has none.</summary>
        private static Sprite Icon(int skillId)
        {
            // An IconId of zero or below counts as no art.
            SkillDefinition skill = Definition(skillId);
            return skill is null || skill.IconId <= 0
                ? null : ArtLibrary.Sprite("Icon/Item", skill.IconId);
        }

        /// <summary>The skill's art cut round as a medal, or null when it has none.</summary>
        private static Texture2D RoundIcon(int skillId)
        {
            // Same rule as Icon, but the art comes from ArtLibrary cut round.
            SkillDefinition skill = Definition(skillId);
            return skill is null || skill.IconId <= 0
                ? null : ArtLibrary.RoundIcon("Icon/Item", skill.IconId);
        }

        /// <summary>The book's name cut to its last two words.</summary>
        private static string ShortName(string name)
        {
            // "a b c d" becomes "c d"; names of one or two words are returned as given.
            string[] parts = name.Split(' ');
            return parts.Length > 2 ? parts[parts.Length - 2] + " " + parts[parts.Length - 1] : name;
        }

        /// <summary>
        /// Keeps the colour's RGB and replaces only its alpha.
        /// </summary>
        private static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        /// <summary>A small coin: an edge ring, a fill and a highlight — enough to read as an ornament.</summary>
        private static void Orb(Vector2 c, float s, Color edge, Color fill)
        {
            // The fill at 80% leaves a 10% edge ring on each side; a highlight 35% wide sits
            // up-left by 14% of the size.
            Paint(c, s, UiShape.DotTexture, edge);
            Paint(c, s * 0.8f, UiShape.DotTexture, fill);
            Paint(c + new Vector2(-s * 0.14f, -s * 0.14f), s * 0.35f, _Glow,
                Alpha(Color.white, 0.85f));
        }

        /// <summary>
        /// Alpha falls as (1 − d)², so d = 0.5 gives 0.25 and the edge (d ≥ 1) is clear.
        /// </summary>
        private static Texture2D _Glow
        {
            get
            {
                if (_glow == null)
                {
                    _glow = Radial(d =>
                    {
                        float fade = Mathf.Clamp01(1f - d);
                        return fade * fade;
                    });
                }
                return _glow;
            }
        }

        /// <summary>
        /// Alpha peaks at d = 0.86 and falls to 0 at 0.74 and 0.98, giving a thin ring near the
        /// rim.
        /// </summary>
        private static Texture2D _Ring
        {
            get
            {
                if (_ring == null)
                {
                    _ring = Radial(d =>
                    {
                        return Mathf.Clamp01(1f - Mathf.Abs(d - 0.86f) / 0.12f);
                    });
                }
                return _ring;
            }
        }

        /// <summary>
        /// A 64×64 white texture whose alpha comes from the given function of distance. The
        /// distance is divided by 31.5, so d = 1 at the middle of each edge and the corners go past
        /// 1. Apply(false, true) uploads without mipmaps and drops the CPU-side copy.
        /// </summary>
        private static Texture2D Radial(Func<float, float> alpha)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            Color32[] pixels = new Color32[64 * 64];
            const float center = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float d = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center)) / center;
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(alpha(d) * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// The coloured _Glow texture, painted centred on the point.
        /// </summary>
        private static void Glow(Vector2 centre, float diameter, Color color)
            => Paint(centre, diameter, _Glow, color);

        /// <summary>
        /// Draws a square texture of the given diameter centred on the point, tinted through
        /// GUI.color, which is restored afterwards.
        /// </summary>
        private static void Paint(Vector2 centre, float diameter, Texture texture, Color color)
        {
            Color wasColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(centre.x - diameter * 0.5f, centre.y - diameter * 0.5f,
                diameter, diameter), texture);
            GUI.color = wasColor;
        }

        /// <summary>
        /// _plain is assigned first and tested first, so every style is built once, on the first
        /// Draw.
        /// </summary>
        private void EnsureStyles()
        {
            if (_plain != null)
            {
                return;
            }
            _plain = White(new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = false, clipping = TextClipping.Clip });
            _wrap = White(new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true });
            _title = White(new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip });
            _centreWrap = White(new GUIStyle(_plain) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 12 });
            _small = White(new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(0, 0, 0, 0) });
            _smallRight = White(new GUIStyle(_small) { alignment = TextAnchor.MiddleRight });
            _badge = new GUIStyle(_small) { alignment = TextAnchor.LowerRight, fontSize = 10 };
            _badge.normal.textColor = new Color(1f, 0.92f, 0.7f);
            _text = new GUIStyle(_plain);
            _text.normal.textColor = UiInk.Text;
            _textWrap = new GUIStyle(_wrap) { fontSize = 12 };
            _textWrap.normal.textColor = UiInk.Text;
            _tip = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            _tip.normal.textColor = new Color(1f, 0.9f, 0.6f);
        }

        /// <summary>
        /// Sets all four states white, so hover and focus do not change the text colour; _badge,
        /// _text and _tip set only their normal colour afterwards.
        /// </summary>
        private static GUIStyle White(GUIStyle style)
        {
            style.normal.textColor = Color.white;
            style.hover.textColor = Color.white;
            style.active.textColor = Color.white;
            style.focused.textColor = Color.white;
            return style;
        }
    }
}
