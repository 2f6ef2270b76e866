/*
 * Draws a settings window with three two-way choices (graphics saving or full, weather on or off,
 * auto-accepting party invites) and embeds the loot filter panel beneath them. A click that flips
 * a choice updates its value and raises a matching changed flag. Callers poll the Take...Change
 * methods, which report the current value and clear the flag, so each click-made change is seen
 * once. Open must pair with Close because they begin and end the embedded loot filter. Every frame
 * the window is refitted to the screen, and the body scrolls when it is shorter than its full
 * height.
 */
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// Cài đặt: đồ hoạ (Tiết kiệm / Đầy đủ), thời tiết, tự nhận lời mời tổ đội và bộ lọc nhặt đồ.
    /// </summary>
    public sealed class SettingsPanel : IPanel
    {
        public const int WindowId = 9141;
        private const float Pad = 14f;
        private const float Top = 34f;
        private const float ButtonHeight = 30f;
        private const float SectionHeader = 24f;
        private const float NoteHeight = 44f;
        private const float SectionGap = 12f;
        private const float Width = 600f;
        private const float Height = 808f;
        /// <summary>
        /// Supplied through the constructor and drawn inside this window's body rather than as its
        /// own window.
        /// </summary>
        private readonly LootFilterPanel _loot;
        private bool _saving;
        /// <summary>
        /// The changed flags are raised only by clicks in DrawBody; the public property setters
        /// change a value without raising its flag.
        /// </summary>
        private bool _savingChanged;
        private bool _weatherChanged;
        private bool _autoParty;
        private bool _autoPartyChanged;
        private Vector2 _scroll;
        private const float SelectedEdgeWidth = 2f;
        private static readonly Color SelectedEdge = new Color(1f, 0.86f, 0.35f);
        private static readonly Color SelectedTint = new Color(1f, 0.82f, 0.4f);
        private readonly UiWindow _window = new UiWindow(WindowId, Width, Height);
        private bool _weather = true;
        private static GUIStyle _wrap;

        public SettingsPanel(LootFilterPanel loot) => _loot = loot;

        public string Name => "settings";
        public bool Visible => _window.Visible;
        /// <summary>Tiết kiệm đang dùng.</summary>
        public bool Saving { get => _saving; set => _saving = value; }

        public void Open()
        {
            _window.Visible = true;
            // Sizing happens before placement so the window is centred at its fitted height, and
            // the scroll is reset so it always reopens at the top.
            _window.Resize(Width, BodyHeight);
            _window.PlaceCentredOnce(0f);
            _scroll = Vector2.zero;
            _loot.BeginEmbedded();
        }

        public void Toggle() { if (Visible) Close(); else Open(); }

        public void Close()
        {
            _window.Visible = false;
            // Also reached from the window's close button in DrawBody, so the embedded loot filter
            // is ended on either path.
            _loot.EndEmbedded();
        }

        public bool ContainsMouse(Vector2 mouse) => _window.ContainsMouse(mouse);
        public void BringToFront() => _window.BringToFront();

        /// <summary>Đang bật thời tiết (mưa, tuyết, hoa rơi…).</summary>
        public bool Weather { get => _weather; set => _weather = value; }

        /// <summary>Có thay đổi mới về thời tiết?</summary>
        public bool TakeWeatherChange(out bool on)
        {
            // With weather on, clicking the off option sets _weather false and the flag true; the
            // next call returns true with on false, and a second call returns false.
            on = _weather;
            bool c = _weatherChanged;
            _weatherChanged = false;
            return c;
        }

        public bool AutoParty { get => _autoParty; set => _autoParty = value; }

        public bool TakeAutoPartyChange(out bool on)
        {
            on = _autoParty;
            bool c = _autoPartyChanged;
            _autoPartyChanged = false;
            return c;
        }

        /// <summary>Có thay đổi mới về tiết kiệm?</summary>
        public bool TakeGraphicsChange(out bool saving)
        {
            saving = _saving;
            bool c = _savingChanged;
            _savingChanged = false;
            return c;
        }

        public void Draw()
        {
            if (!_window.Visible)
                return;
            // Refitting every frame lets the window follow changes in screen height while it is
            // open.
            _window.Resize(Width, BodyHeight);
            _window.ClampToScreen();
            _window.Draw(Loc.T("Cài đặt"), DrawBody);
        }

        /// <summary>
        /// With UiScale.Height 700 this gives 700 - 24 - 23 - 18 = 635. At 1000 the 935 is capped
        /// at Height, 808, and at 240 the 175 is raised to the 200 minimum.
        /// </summary>
        private static float BodyHeight =>
            Mathf.Min(Height, Mathf.Max(200f, UiScale.Height - SectionHeader - 23f - 18f));

        private void DrawBody(int id)
        {
            float x = Pad, w = _window.Width - Pad * 2f;
            float y = Top;
            // The half-unit margin stops float rounding from turning scrolling on when the window
            // is at full height; the content rect keeps the full Height, so everything stays
            // reachable.
            bool scrolling = _window.Height < Height - 0.5f;
            if (scrolling)
                _scroll = TouchScroll.Begin(new Rect(0f, Top, _window.Width, _window.Height - Top), _scroll, new Rect(0f, Top, _window.Width, Height - Top));

            UiRule.HeaderCell(x, y, w, Loc.T("Đồ hoạ"));
            y += SectionHeader;
            GUI.Label(new Rect(x, y, w, NoteHeight),
                _saving
                    ? Loc.T("Tiết kiệm: thế giới vẽ nửa độ phân giải, ảnh nhân vật / quái nhẹ hơn, 30 khung khi chơi, 10 khung khi ở nền — "
                        + "hợp máy yếu, VPS, treo nhiều tài khoản.")
                    : Loc.T("Đầy đủ: ảnh nét, đủ độ phân giải, theo tần số màn hình — cho máy mạnh, chơi mượt."),
                Wrap());
            y += NoteHeight + 2f;

            // Two buttons share a row with an 8-unit gap; at full width w is 600 - 28 = 572, so
            // each button is 282 wide.
            float half = (w - 8f) / 2f;
            if (Choice(new Rect(x, y, half, ButtonHeight), Loc.T("Tiết kiệm"), _saving))
                if (!_saving)
                {
                    _saving = true;
                    _savingChanged = true;
                }
            if (Choice(new Rect(x + half + 8f, y, half, ButtonHeight), Loc.T("Đầy đủ (Full HD)"), !_saving))
                if (_saving)
                {
                    _saving = false;
                    _savingChanged = true;
                }
            y += ButtonHeight + SectionGap;
            UiRule.Horizontal(x, y, w);
            y += 8f;

            UiRule.HeaderCell(x, y, w, Loc.T("Thời tiết (mưa, tuyết, hoa rơi…)"));
            y += SectionHeader;
            if (Choice(new Rect(x, y, half, ButtonHeight), Loc.T("Bật"), _weather))
                if (!_weather)
                {
                    _weather = true;
                    _weatherChanged = true;
                }
            if (Choice(new Rect(x + half + 8f, y, half, ButtonHeight), Loc.T("Tắt"), !_weather))
                if (_weather)
                {
                    _weather = false;
                    _weatherChanged = true;
                }
            y += ButtonHeight + SectionGap;
            UiRule.Horizontal(x, y, w);
            y += 8f;

            UiRule.HeaderCell(x, y, w, Loc.T("Tự nhận lời mời tổ đội (khi chưa có đội)"));
            y += SectionHeader;
            if (Choice(new Rect(x, y, half, ButtonHeight), Loc.T("Bật"), _autoParty))
                if (!_autoParty)
                {
                    _autoParty = true;
                    _autoPartyChanged = true;
                }
            if (Choice(new Rect(x + half + 8f, y, half, ButtonHeight), Loc.T("Tắt"), !_autoParty))
                if (_autoParty)
                {
                    _autoParty = false;
                    _autoPartyChanged = true;
                }
            y += ButtonHeight + SectionGap;
            UiRule.Horizontal(x, y, w);
            y += 8f;

            UiRule.HeaderCell(x, y, w, Loc.T("Nhặt đồ"));
            y += SectionHeader;
            _loot.DrawEmbedded(x, y, w);

            // End is called only when Begin was, keeping the scroll calls paired.
            if (scrolling)
                TouchScroll.End(true);
            // Closing after the whole body has been drawn leaves this frame's layout complete.
            if (_window.TakeClose())
                Close();
            UiWindow.DragBar();
        }

        /// <summary>
        /// An unselected option is drawn as a plain button at 70% alpha. A selected one gets a gold
        /// frame 3 units outside its rect, a warm tint and a suffix marking it as in use. Either
        /// way the return value is whether the button was clicked.
        /// </summary>
        private static bool Choice(Rect rect, string label, bool selected)
        {
            if (!selected)
            {
                Color prev = GUI.color;
                GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * 0.7f);
                bool clicked = UiButton.Plain(rect, label);
                GUI.color = prev;
                return clicked;
            }
            // The frame is painted only on Repaint events, since the other IMGUI passes handle
            // layout and input and render nothing.
            if (Event.current.type == EventType.Repaint)
            {
                Rect edge = new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f);
                Color prev = GUI.color;
                GUI.color = SelectedEdge;
                GUI.DrawTexture(new Rect(edge.x, edge.y, edge.width, SelectedEdgeWidth), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(edge.x, edge.yMax - SelectedEdgeWidth, edge.width, SelectedEdgeWidth), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(edge.x, edge.y, SelectedEdgeWidth, edge.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(edge.xMax - SelectedEdgeWidth, edge.y, SelectedEdgeWidth, edge.height), Texture2D.whiteTexture);
                GUI.color = prev;
            }
            Color p2 = GUI.color;
            // The tint multiplies the current colour channel by channel and keeps its alpha, so an
            // outer fade still applies.
            GUI.color = new Color(p2.r * SelectedTint.r, p2.g * SelectedTint.g, p2.b * SelectedTint.b, p2.a);
            bool hit = UiButton.Draw(rect, label + Loc.T("  · đang dùng"));
            GUI.color = p2;
            return hit;
        }

        /// <summary>
        /// Built on first use inside OnGUI, where GUI.skin is available, and then cached in a
        /// static field shared by every instance.
        /// </summary>
        private static GUIStyle Wrap()
        {
            if (_wrap != null)
                return _wrap;
            _wrap = new GUIStyle(GUI.skin.label)
            {
                wordWrap = true,
                fontSize = 13,
                fontStyle = FontStyle.Normal,
            };
            return _wrap;
        }
    }
}
