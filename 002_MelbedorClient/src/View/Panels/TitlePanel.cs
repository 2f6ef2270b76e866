/*
 * Shows the player's owned titles with their countdowns and lets them choose which stat options a
 * title applies and whether to wear it. Actions are not sent from here; each click is stored as
 * one pending request for a caller to collect with TakeRequest. Bind fills parallel lists from
 * synced data. Draw sizes the window and draws the title list. DrawStats then edits a draft of the
 * selected title's picks. The draft is rebuilt from the bound picks whenever the selection or the
 * bound lineup changes, so saved state always comes back from the next Bind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.Core;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using Melbedor.Shared.Titles;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// "Danh hiệu" — owned titles, their countdowns, and the wear / unwear
    /// actions.
    ///
    /// Wearing a title is a commitment: the player chooses which THREE of its
    /// stat options apply. Saving sends the lineup; the server keeps it, so
    /// wearing the title again restores the saved lineup instead of asking again.
    /// </summary>
    public sealed class TitlePanel : IPanel
    {
        public const int WindowId = 9137;
        private const float ListWidth = 210f;
        private const float SideWidth = 270f;
        private const float Pad = 10f, Top = 26f;
        private const float ListRow = 44f, StatRow = 24f, Row = 30f;
        private const float ArtHeight = 96f;
        /// <summary>
        /// Sums the left pad, list column, gap, side column and right margin: 10 + 210 + 10 + 270 +
        /// 10 = 510.
        /// </summary>
        private const float WindowWidth = Pad + ListWidth + 10f + SideWidth + 10f;

        private readonly UiWindow _window = new(WindowId, WindowWidth, 360f);
        /// <summary>
        /// Index-aligned with _endsAt, and with _picks at PickCount entries per title; Bind
        /// rebuilds all three together.
        /// </summary>
        private readonly List<ushort> _titles = new();
        /// <summary>
        /// End times on the Time.realtimeSinceStartup clock; 0 means the title never expires.
        /// </summary>
        private readonly List<float> _endsAt = new();
        /// The lineup each owned title was worn with, three per title.
        private readonly List<byte> _picks = new();
        /// The in-progress picks for the selected title, in the order they
        /// were picked.
        private readonly List<byte> _draft = new();
        /// The saved lineup the draft was loaded for — switching titles
        /// discards half-made changes instead of dragging them along.
        private string _draftSaved = "";
        /// <summary>
        /// 0 means none in each field. Draw falls back to the worn title or the first one when
        /// _selected is 0 or no longer owned.
        /// </summary>
        private ushort _active, _selected, _draftOf;
        private Vector2 _listScroll, _statScroll;
        // Requests are handed out through TakeRequest rather than sent from here.
        private bool _hasRequest;
        private TitleAction _requestAction;
        private ushort _requestTitle;
        private byte[] _requestPicks;

        public string Name => Loc.T("danh hiệu");
        public bool Visible { get => _window.Visible; set => _window.Visible = value; }
        /// <summary>
        /// Resetting _selected and _draftOf makes the next Draw pick a default title and reload the
        /// draft instead of keeping an old edit.
        /// </summary>
        public void Toggle() { Visible = !Visible; _selected = 0; _draftOf = 0; }
        public void Close() => Visible = false;
        public bool ContainsMouse(Vector2 mouse) => _window.ContainsMouse(mouse);
        public void BringToFront() => _window.BringToFront();

        /// The pending request, if any. Taken once per request, so one click
        /// never reads as two.
        public bool TakeRequest(out TitleAction action, out ushort title, out byte[] picks)
        {
            // The out values are filled even when nothing is pending, so callers must trust only
            // the return value. Request overwrites, so only the latest click survives until taken.
            action = _requestAction;
            title = _requestTitle;
            picks = _requestPicks;
            bool pending = _hasRequest;
            _hasRequest = false;
            return pending;
        }

        /// Binds the synced titles.
        /// Only still-live titles are kept.
        public void Bind(List<ushort> titles, List<float> endsAt, List<byte> picks, ushort active)
        {
            // One timestamp for the whole pass, so every entry is judged against the same moment.
            float now = Time.realtimeSinceStartup;
            _titles.Clear();
            _endsAt.Clear();
            _picks.Clear();
            for (int i = 0; i < titles.Count; i++)
                if (endsAt[i] == 0 || endsAt[i] > now)
                {
                    _titles.Add(titles[i]);
                    _endsAt.Add(endsAt[i]);
                    for (int j = 0; j < TitleRules.PickCount; j++)
                    {
                        // Uses the source index i, not the kept count, so picks stay aligned after
                        // earlier expired titles are dropped. If the synced picks run short, the
                        // title falls back to options 0, 1, 2 for a PickCount of three.
                        int at = i * TitleRules.PickCount + j;
                        _picks.Add(at < picks.Count ? picks[at] : (byte)j);
                    }
                }
            // Stored even when that title was filtered out; Draw then selects another title.
            _active = active;
        }

        public void Draw()
        {
            if (!_window.Visible) return;
            if (_selected == 0 || !_titles.Contains(_selected))
                _selected = _titles.Contains(_active) ? _active
                    : _titles.Count > 0 ? _titles[0] : (ushort)0;
            GoodsTitleUse chosen = Definition(_selected);
            // The stat list can outgrow the old fixed height. Keep the window
            // from extending past the playable area on short screens; the side
            // panel then scrolls instead.
            int statRows = chosen != null ? chosen.Stats.Count : 0;
            // Example: 3 titles give listH 132. A 5-stat title gives sideH 44 + 120 + 8 + 30 + 8 +
            // 30 = 240. The window height is 26 + 240 + 16 = 282, clamped to at least 200 and at
            // most UiScale.Height - 65, unless that is below 200.
            float listH = Mathf.Max(1, _titles.Count) * ListRow;
            float sideH = ListRow + statRows * StatRow + 8 + Row + 8 + Row;
            float contentH = Mathf.Max(listH, sideH);
            float maxHeight = UiScale.Height - StatRow - 23 - 18;
            _window.Resize(WindowWidth, Mathf.Clamp(Top + contentH + 16, 200f, Mathf.Max(200f, maxHeight)));
            // Centring happens only once, but clamping runs every frame after the resize, so a
            // taller window is pulled back on screen.
            _window.PlaceCentredOnce();
            _window.ClampToScreen();
            _window.Draw(Loc.T("Danh Hiệu"), DrawBody);
        }

        private void DrawBody(int id)
        {
            EnsureStyles();
            float bodyH = _window.Height - Top - 12;
            var list = new Rect(Pad, Top, ListWidth, bodyH);
            GUI.Box(list, GUIContent.none);

            if (_titles.Count == 0)
            {
                GUI.Label(list, Loc.T("Bạn chưa có danh hiệu nào.\nDanh hiệu nhận từ thưởng hạng sự kiện."), _dim);
            }
            else
            {
                float listHeight = _titles.Count * ListRow;
                // The 0.5 tolerance keeps float rounding from adding a scroll area when the rows
                // exactly fit.
                bool listScrolls = listHeight > bodyH + 0.5f;
                if (listScrolls)
                    _listScroll = TouchScroll.Begin(list, _listScroll,
                        new Rect(list.x, list.y, list.width - Pad, listHeight));
                for (int i = 0; i < _titles.Count; i++)
                {
                    var row = new Rect(list.x + 4, list.y + i * ListRow + 2, list.width - (listScrolls ? 18 : 8), ListRow - 4);
                    bool hit = _titles[i] == _selected;
                    // Only a click on an unselected row changes the selection; clicking the
                    // selected row returns false and is ignored, so the selection can't be cleared
                    // here.
                    if (GUI.Toggle(row, hit, GUIContent.none, GUI.skin.button) && !hit)
                    {
                        _selected = _titles[i];
                    }
                    GoodsTitleUse def = Definition(_titles[i]);
                    _name.normal.textColor = UiInk.OnPaper(def != null ? MelbedorClient.TitleColor(def.QualityIndex) : UiInk.Text);
                    // Unknown or unloaded definitions fall back to showing the raw id after "#".
                    GUI.Label(new Rect(row.x + 6, row.y + 2, row.width - 12, 20), def != null ? Loc.T(def.Name) : "#" + _titles[i], _name);
                    GUI.Label(new Rect(row.x + 6, row.y + 20, row.width - 12, 18),
                        TimeLeft(i) + (_titles[i] == _active ? Loc.T("  ·  đang đeo") : ""), _note);
                }
                if (listScrolls)
                    TouchScroll.End(true);
            }

            var side = new Rect(Pad + ListWidth + 10, Top, SideWidth, bodyH);
            if (_selected != 0)
                DrawStats(side);
            if (_window.TakeClose())
                Close();
        }

        private void DrawStats(Rect area)
        {
            GoodsTitleUse def = Definition(_selected);
            int index = _titles.IndexOf(_selected);
            // Definition returns null when the catalogue isn't loaded or has no entry for this id.
            if (def == null || index < 0)
            {
                GUI.Label(area, Loc.T("Không đọc được danh hiệu này — tải lại dữ liệu game."), _dim);
                return;
            }

            string savedNow = SavedKey(index);
            // Rebuilds the draft from the bound picks when the player switches titles or a new
            // Bind changes the saved set. Otherwise the draft survives across frames. Keys are
            // sorted, so the same set in a new order doesn't wipe an edit.
            if (_draftOf != _selected || savedNow != _draftSaved)
            {
                _draft.Clear();
                for (int i = 0; i < TitleRules.PickCount; i++)
                    _draft.Add(_picks[index * TitleRules.PickCount + i]);
                _draftOf = _selected;
                _draftSaved = savedNow;
            }

            float y = area.y;
            float aspect = TitleArt.Aspect(def);
            if (aspect > 0)
            {
                // Treats the aspect as width over height. With width 270 and aspect 4, the height
                // is min(96, 67.5) = 67.5 and the art spans the full 270. With aspect 2, the
                // height is 96 and the width is 192, centred.
                float artWidth = Mathf.Min(ArtHeight, area.width / aspect);
                float artX = area.center.x - artWidth * aspect * 0.5f;
                TitleArt.Draw(new Rect(artX, y, artWidth * aspect, artWidth), def, _selected);
                y += artWidth + 2;
            }
            else
            {
                GUI.Label(new Rect(area.x, y, area.width, 22), Loc.T(def.Name), _caption);
                y += StatRow;
            }

            GUI.Label(new Rect(area.x, y, area.width, 20),
                Loc.T("Chọn ") + TitleRules.PickCount + Loc.T(" chỉ số (đã chọn ") + _draft.Count + "/" + TitleRules.PickCount + ")", _note);
            y += 20;

            float listHeight = def.Stats.Count * StatRow;
            // Reserves 76 below the list for the two buttons and their gaps: 8 + 30 + 8 + 30.
            float listAvailable = area.yMax - y - 76;
            bool scrolls = listHeight > listAvailable + 0.5f;
            if (scrolls)
                _statScroll = TouchScroll.Begin(new Rect(area.x, y, area.width, listAvailable), _statScroll,
                    new Rect(area.x, y, area.width - 12, listHeight));
            for (int option = 0; option < def.Stats.Count; option++)
            {
                bool picked = _draft.Contains((byte)option);
                // Keeps the caller's enabled state so it can be restored after each toggle, and so
                // a disabled window stays disabled.
                bool welcomeClick = GUI.enabled;
                // Once PickCount options are picked, the unpicked toggles are disabled, so the
                // draft never holds more than PickCount. Picked ones stay clickable so they can be
                // dropped.
                GUI.enabled = welcomeClick && (picked || _draft.Count < TitleRules.PickCount);
                bool toggled = GUI.Toggle(new Rect(area.x, y + option * StatRow, area.width - (scrolls ? 14 : 0), StatRow - 2),
                    picked, " " + TitleRules.Describe(def.Stats[option]));
                GUI.enabled = welcomeClick;
                // _draft keeps click order; a newly picked option goes to the end.
                if (toggled && !picked)
                    _draft.Add((byte)option);
                else if (!toggled && picked)
                    _draft.Remove((byte)option);
            }
            if (scrolls)
                TouchScroll.End(true);
            y += (scrolls ? listAvailable : listHeight) + 8;

            // Save is enabled only with exactly PickCount picks that differ as a set from the
            // saved ones. The array is sent in pick order. _picks isn't changed here, so the label
            // stays "Lưu chỉ số" until a Bind brings the new lineup.
            bool complete = _draft.Count == TitleRules.PickCount;
            bool dirty = DraftKey() != savedNow;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && complete && dirty;
            if (UiButton.Draw(new Rect(area.x, y, area.width, Row),
                    dirty ? Loc.T("Lưu chỉ số") : Loc.T("Đã lưu")))
                Request(TitleAction.SetPicks, _draft.ToArray());
            GUI.enabled = wasEnabled;
            y += Row + 8;

            // Wearing and removing both send null picks, because the server restores the saved
            // lineup itself.
            bool worn = _selected == _active;
            if (UiButton.Draw(new Rect(area.x, y, area.width, Row),
                    worn ? Loc.T("Tháo danh hiệu") : Loc.T("Đeo danh hiệu")))
                Request(worn ? TitleAction.Unselect : TitleAction.Select, null);
        }

        /// Which options are worn, as a key — a permutation of the same set must
        /// not read as a change.
        private string SavedKey(int index)
        {
            // Example: saved picks 4, 0, 2 become "0,2,4", the same key DraftKey gives for a draft
            // picked as 2, 4, 0.
            var sorted = new List<byte>();
            for (int i = 0; i < TitleRules.PickCount; i++)
                sorted.Add(_picks[index * TitleRules.PickCount + i]);
            sorted.Sort();
            return string.Join(",", sorted);
        }

        private string DraftKey()
        {
            var sorted = new List<byte>(_draft);
            sorted.Sort();
            return string.Join(",", sorted);
        }

        private void Request(TitleAction action, byte[] picks)
        {
            _hasRequest = true;
            _requestAction = action;
            // Records the title selected at click time, not at take time.
            _requestTitle = _selected;
            _requestPicks = picks;
        }

        /// The title's definition from the loaded goods catalogue, or null.
        private static GoodsTitleUse Definition(ushort title)
        {
            // Title id 0 never resolves, matching its use as "no title".
            if (title == 0 || !GoodsCatalog.IsLoaded ||
                !GoodsCatalog.Current.TryGetTitle(title, out GoodsTitleUse def))
                return null;
            return def;
        }

        private string TimeLeft(int i)
        {
            if (_endsAt[i] == 0) return Loc.T("Vĩnh viễn");
            // Rounds up with a minimum of 1, so an expired but still-bound title shows one minute
            // until the next Bind. Example: 3000 minutes gives 2 days. 1500 gives 1 day and 1
            // hour. 61 gives 1 hour and 1 minute. 30 seconds gives 1 minute.
            int minutes = Mathf.Max(1, Mathf.CeilToInt((_endsAt[i] - Time.realtimeSinceStartup) / 60f));
            if (minutes >= 60 * 48) return Loc.T("Còn ") + (minutes / (60 * 24)) + Loc.T(" ngày");
            // Values from 1440 to 2879 minutes always fall within one whole day, so the day count
            // can be fixed at 1.
            if (minutes >= 60 * 24) return Loc.T("Còn 1 ngày ") + (minutes % (60 * 24) / 60) + Loc.T(" giờ");
            if (minutes >= 60) return Loc.T("Còn ") + (minutes / 60) + Loc.T(" giờ ") + (minutes % 60) + Loc.T(" phút");
            return Loc.T("Còn ") + minutes + Loc.T(" phút");
        }

        private GUIStyle _caption, _dim, _line, _name, _note;
        /// <summary>
        /// Built lazily because GUI.skin can only be read during GUI drawing. After the first call
        /// the styles are never rebuilt. _line serves as the base for _name and _note.
        /// </summary>
        private void EnsureStyles()
        {
            if (_caption != null) return;
            _caption = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 16 };
            _caption.normal.textColor = UiInk.Gold;
            _dim = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontSize = 13 };
            _dim.normal.textColor = UiInk.Dim;
            _line = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            _line.normal.textColor = UiInk.Text;
            _name = new GUIStyle(_line) { fontStyle = FontStyle.Bold, fontSize = 14 };
            _note = new GUIStyle(_line) { fontSize = 12 };
            _note.normal.textColor = UiInk.Dim;
        }
    }
}
