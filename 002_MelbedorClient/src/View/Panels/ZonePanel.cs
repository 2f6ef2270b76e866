using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.Panels;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// The zone board: every zone of the current map with its people and a door chip the colour of
    /// a stoplight, the current zone tinted, a rejected zone tinted red for a while, and the rest of
    /// the world's counts as one line under the rows.
    /// </summary>
    public sealed class ZonePanel : IPanel
    {
        /// <summary>A fixed window id, so the board keeps its place while the player moves.</summary>
        public const int WindowId = 9102;
        public const float Width = 320f;

        private const float RowHeight = 24f;
        private const float RowGap = 2f;
        private const float HeaderHeight = 46f;
        private const float FooterHeight = 42f;
        private const float SideMargin = 8f;
        private const float CloseButton = 20f;
        private const float ChipSize = 10f;

        private readonly UiWindow _window = new UiWindow(WindowId, Width, 88f);

        // Colour per door state. OPEN reads green: walk straight in. PARTY is amber, because you
        // can still join the party. FULL is out of your hands. Anything else is a grey dot.
        private static readonly Color OpenColor = new Color(0.35f, 0.85f, 0.45f);
        private static readonly Color PartyColor = new Color(0.95f, 0.72f, 0.25f);
        private static readonly Color FullColor = new Color(0.9f, 0.3f, 0.25f);
        private static readonly Color UnknownColor = new Color(0.55f, 0.55f, 0.58f);
        private static readonly Color CurrentRowColor = new Color(0.45f, 0.75f, 1f);
        private static readonly Color RejectedRowColor = new Color(0.95f, 0.35f, 0.3f);

        private bool _closeRequested;
        private int _pickedZone;
        private ZoneBoard _board;
        private string _currentMapKey = "";
        private float _now;
        private bool _fresh;

        private static GUIStyle _hereStyle;
        private static GUIStyle _onBarStyle;
        private static GUIStyle _wrapped;

        public UiWindow Window => _window;
        public bool Visible
        {
            get => _window.Visible;
            set => _window.Visible = value;
        }

        public void PlaceOnce() => _window.PlaceCentredOnce(0f);

        /// Returns the zone the player clicked, then forgets it, so the caller acts exactly once.
        public int Tick()
        {
            // A close clicked in DrawClose only sets a flag. The window hides here, on the next
            // Tick, so DrawClose never hides it partway through a Draw.
            if (_closeRequested) { _closeRequested = false; Visible = false; }
            // 0 means no pick. Each click is handed over once, and the next Tick returns 0 again.
            int picked = _pickedZone; _pickedZone = 0; return picked;
        }

        // The key this panel reports under.
        public string Name => "khu";
        public void Close() => Visible = false;

        private static GUIStyle HereStyle()
        {
            // GUI.skin can only be read inside OnGUI, so the styles are built lazily on the first
            // draw and shared by every instance.
            if (_hereStyle == null)
            {
                _hereStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperRight,
                    wordWrap = false,
                    clipping = TextClipping.Overflow,
                };
            }
            return _hereStyle;
        }

        // The labels laid over a row button: the skin's label with white text.
        private static GUIStyle OnBarStyle()
        {
            if (_onBarStyle == null)
            {
                _onBarStyle = new GUIStyle(GUI.skin.label);
                _onBarStyle.normal.textColor = Color.white;
            }
            return _onBarStyle;
        }

        // PanelStack's topmost-claim probe, answered from the one window this panel owns.
        public bool ContainsMouse(Vector2 mouse) => _window.ContainsMouse(mouse);
        public void BringToFront() => _window.BringToFront();

        /// Hand over the answer and the current map's key, then the rows on next Draw.
        /// Nothing is fetched here.
        public void Bind(ZoneBoard board, string currentMapKey, float now)
        {
            _board = board;
            _now = now;
            _currentMapKey = currentMapKey;
        }

        public void Draw()
        {
            if (!_window.Visible || _board == null) { return; }

            var board = _board;
            // This is decided once per Draw. DrawBody, DrawRows, DrawFooter and FooterRoom all
            // read it, so it must be set before the height is computed.
            _fresh = board.DescribesMap(_currentMapKey);
            // There is always at least one row, so an empty or stale board still has room for its
            // status line. Example: a fresh board with 3 zones and footer text is 46 + 3 × 26 + 42
            // = 166; a stale one is 46 + 26 + 8 = 80.
            int rows = _fresh ? Mathf.Max(1, board.Count) : 1;
            float height = HeaderHeight + rows * (RowHeight + RowGap) + FooterRoom;
            // The window is resized before it is clamped, so the clamp keeps the new height
            // onscreen.
            _window.Resize(Width, height);
            _window.ClampToScreen();
            _window.Draw(Loc.T("Chọn khu"), DrawBody);
        }

        private void DrawBody(int id)
        {
            GUI.Label(new Rect(ChipSize, RowHeight, Width - 2f * SideMargin - CloseButton, CloseButton),
                _fresh ? _board.Summary : Loc.T("đang hỏi lại cho map vừa tới..."));

            DrawRows();
            DrawFooter();
            DrawClose();
            UiWindow.DragBar();
        }

        private void DrawRows()
        {
            if (!_fresh)
            {
                // A board that has data but for another map says so, instead of showing the old
                // rows.
                GUI.Label(RowRect(0), _board.HasData ? Loc.T("  (bảng cũ thuộc map khác)") : Loc.T("  đang hỏi server..."));
                return;
            }

            var rows = _board.Rows;
            for (int i = 0; i < rows.Length; i++)
            {
                DrawRow(RowRect(i), rows[i]);
            }
        }

        private void DrawRow(Rect row, ZoneListEntry entry)
        {
            bool current = _board.IsCurrent(entry.Index);
            // _now comes from Bind, so the red tint lasts until a later Bind passes a time that
            // IsRejected no longer accepts.
            bool rejected = _board.IsRejected(entry.Index, _now);

            Color saved = GUI.color;
            // When a zone is both current and rejected, the current-zone tint wins.
            if (current) { GUI.color = CurrentRowColor; }
            else if (rejected) { GUI.color = RejectedRowColor; }

            // Every other zone is a button: a click picks it.
            if (current)
            {
                // The zone you are in is a plain box, so clicking it picks nothing.
                GUI.Box(row, GUIContent.none);
            }
            else if (GUI.Button(row, GUIContent.none))
            {
                _pickedZone = entry.Index;
            }
            // The tint is restored before the labels, so it colours only the box or button.
            GUI.color = saved;

            float x = row.x + 6f;
            // The current row sits on a plain box and keeps the skin's label. The others sit on a
            // button and use white text.
            var textStyle = current ? GUI.skin.label : OnBarStyle();
            GUI.Label(new Rect(x, row.y + 3f, 58f, 18f), ZoneBoard.ZoneName(entry.Index), textStyle);
            GUI.Label(new Rect(x + 60f, row.y + 3f, 64f, 18f), ZoneBoard.PlayerText(entry.PlayerCount), textStyle);

            GUI.color = DoorColor(entry.Door);
            GUI.DrawTexture(new Rect(x + 128f, row.y + 7f, ChipSize, ChipSize), Texture2D.whiteTexture);
            // On other rows the chip colour stays set, so the door label is tinted like its chip.
            // The current row uses UiInk.OnPaper's colour for it instead.
            if (current) { GUI.color = UiInk.OnPaper(DoorColor(entry.Door)); }
            GUI.Label(new Rect(x + 144f, row.y + 3f, 86f, 18f), ZoneBoard.DoorLabel(entry.Door), OnBarStyle());
            GUI.color = saved;

            if (current)
            {
                GUI.Label(new Rect(row.xMax - 104f, row.y + 3f, 98f, 18f), Loc.T("đang ở đây"), HereStyle());
            }
        }

        private static Color DoorColor(ZoneDoorState door)
        {
            switch (door)
            {
                case ZoneDoorState.Open: return OpenColor;
                case ZoneDoorState.PartyOnly: return PartyColor;
                case ZoneDoorState.Full: return FullColor;
                default: return UnknownColor;
            }
        }

        private void DrawFooter()
        {
            // Only a fresh board has a footer line; an empty string skips it.
            string other = _fresh ? _board.NothingElseText : "";
            if (other.Length == 0) { return; }

            GUI.Label(new Rect(ChipSize, _window.Height - FooterHeight + 4f, Width - 2f * ChipSize, FooterHeight - 8f),
                other, Wrapped());
        }

        /// <summary>
        /// This must test the same thing as DrawFooter. The footer is placed at the window's bottom
        /// minus FooterHeight, so it needs exactly this room; otherwise only an 8 px margin is
        /// left.
        /// </summary>
        private float FooterRoom => _fresh && _board.NothingElseText.Length > 0 ? FooterHeight : SideMargin;

        private void DrawClose()
        {
            if (_window.TakeClose())
            {
                _closeRequested = true;
            }
        }

        /// <summary>
        /// Row i starts at 46 + i × 26, so row 2 starts at 98.
        /// </summary>
        private static Rect RowRect(int index) => new Rect(
            SideMargin,
            HeaderHeight + index * (RowHeight + RowGap),
            Width - 2f * SideMargin,
            RowHeight);

        private static GUIStyle Wrapped()
        {
            if (_wrapped == null)
            {
                _wrapped = new GUIStyle(GUI.skin.label) { wordWrap = true };
            }
            return _wrapped;
        }
    }
}
