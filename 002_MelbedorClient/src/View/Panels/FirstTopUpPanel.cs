/*
 * Shows the first top-up reward window as an immediate-mode GUI panel. Callers feed it state
 * through SetLoading, SetData or SetError. Each Draw call lays out either a status line or the
 * threshold, a reward card and a top-up button. Button presses are only recorded as flags, which
 * the owner polls and clears with TakeRetry and TakeTopUp. Clicking an item row pins its chest
 * card, and Draw repaints that card after the window body until the row is clicked again or the
 * panel closes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.Net;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.View.Panels
{
    /// <summary>Detail window for the first top-up rewards: the threshold, the reward rows and a
    ///   top-up button. The rewards are sent by mail once the top-up order is delivered.</summary>
    public sealed class FirstTopUpPanel : IPanel, ISessionScoped
    {
        public const int WindowId = 9124;
        private const float Width = 440f;
        private const float Height = 500f;
        private const float Pad = 16f;
        private const float Top = 32f;
        private const float CardPad = 10f;
        private const float ButtonHeight = 34f;
        private const float CloseButton = 20f;
        private const float Line = 24f;
        private const float RewardRow = 44f;
        private const float ChoiceLine = 34f;
        private const float IconSize = 40f;
        /// <summary>
        /// Owns visibility, position and size; Visible, ContainsMouse and BringToFront all delegate
        /// to it.
        /// </summary>
        private readonly UiWindow _window = new UiWindow(WindowId, Width, Height);
        /// <summary>
        /// Replaced as a whole in SetData and ResetForNewSession, so a draw always iterates one
        /// consistent list.
        /// </summary>
        private List<FirstTopUpRow> _rows = new List<FirstTopUpRow>();
        private string _error = "";
        /// <summary>
        /// Goods key of the clicked chest row; an empty string means nothing is pinned.
        /// </summary>
        private string _pinnedKey = "";
        /// <summary>
        /// Screen rect captured at click time, so the pinned card stays where it opened while the
        /// list scrolls.
        /// </summary>
        private Rect _pinnedAnchor;

        public string Name { get { return "first-topup"; } }
        public bool Visible { get { return _window.Visible; } }

        public void Open()
        {
            _window.Visible = true;
            _window.PlaceCentredOnce();
            // Scroll resets on every open, so the reward list starts at the top.
            _scroll = Vector2.zero;
        }

        public void Close()
        {
            _window.Visible = false;
            // Unread button presses are dropped on close, so they cannot fire after the window is
            // gone.
            _wantRetry = false;
            _wantTopUp = false;
            _pinnedKey = "";
        }

        public void Toggle() { if (_window.Visible) Close(); else Open(); }

        public void ResetForNewSession()
        {
            // Close already clears the pending flags and the pin; the lines after it drop the
            // loaded data and status.
            Close();
            _data = null;
            _rows = new List<FirstTopUpRow>();
            _loading = false;
            _error = "";
        }

        public void SetLoading()
        {
            _loading = true;
            // Clears the error because DrawContent checks the error before the loading state
            // whenever there is no data.
            _error = "";
        }

        public void SetData(FirstTopUpDto data)
        {
            _data = data;
            // Rows are derived once here rather than on every frame.
            _rows = FirstTopUpState.Rows(data);
            _loading = false;
            _error = "";
        }

        public void SetError(string error)
        {
            _loading = false;
            // Null is stored as empty because DrawContent tests _error.Length.
            _error = error ?? "";
        }

        private FirstTopUpDto _data;
        private bool _loading;
        private Vector2 _scroll;
        private bool _wantRetry;
        private bool _wantTopUp;

        /// <summary>
        /// Reads and clears the flag, so each press is reported by one poll only; TakeTopUp works
        /// the same way.
        /// </summary>
        public bool TakeRetry()
        {
            bool a = _wantRetry;
            _wantRetry = false;
            return a;
        }

        public bool TakeTopUp()
        {
            bool a = _wantTopUp;
            _wantTopUp = false;
            return a;
        }

        public bool ContainsMouse(Vector2 mouse) { return _window.ContainsMouse(mouse); }

        public void BringToFront()
        {
            _window.BringToFront();
        }

        public void Draw()
        {
            if (!_window.Visible) return;
            // The height is capped at the screen height minus 40. On a 420-high screen the window
            // is 380 tall, and DrawContent shrinks the reward card rather than the footer.
            _window.Resize(Width, Mathf.Min(Height, UiScale.Height - 40f));
            _window.ClampToScreen();
            _window.Draw(Loc.T("Quà nạp lần đầu"), DrawBody);
            SlotView t;
            // Drawn after the window so the card paints outside and above it. Visible is checked
            // again because DrawBody may have closed the window during this frame.
            if (_window.Visible && _pinnedKey.Length > 0 && ChoiceChestText.TryView(_pinnedKey, out t))
                ItemInfoPopup.Show(_pinnedAnchor, t, true, ItemInfoPopup.Pristine(t), false, true, null, false);
        }

        private void DrawBody(int id)
        {
            DrawContent();
            if (_window.TakeClose()) Close();
            UiWindow.DragBar();
        }

        private void DrawContent()
        {
            float left = Pad;
            float innerWidth = _window.Width - Pad * 2f;
            float y = Top;
            Color prev = GUI.color;
            // Without data, only an error with a retry button, or a loading or empty line, is
            // shown, because the reward layout reads _data.
            if (_data == null)
            {
                if (_error.Length > 0)
                {
                    GUI.color = Bad;
                    GUI.Label(new Rect(left, y, innerWidth, 44f), _error, Wrap());
                    GUI.color = prev;
                    if (UiButton.Draw(new Rect(left, y + 48f, 90f, 26f), Loc.T("Thử lại"))) _wantRetry = true;
                }
                else
                {
                    GUI.color = Dim;
                    GUI.Label(new Rect(left, y, innerWidth, 24f),
                        _loading ? Loc.T("Đang tải…") : Loc.T("Chưa có thông tin quà."), Plain());
                    GUI.color = prev;
                }
                return;
            }
            GUI.color = GoldColor;
            GUI.Label(new Rect(left, y, innerWidth, 24f), FirstTopUpState.Threshold(_data), Center());
            GUI.color = prev;
            // Top is reused as the gap below the threshold line, so the card starts at y = 64.
            y += Top;

            // Footer stack, built bottom-up so the card always absorbs any window height.
            float bottom = _window.Height - Pad + 6f;
            // With a 500-high window, bottom = 490, the button top is 456, hint = 424 and footer =
            // 416 (392 with an error). The card therefore spans 64 to 416. The button is centred:
            // 16 + (408 − 160) / 2 = 140.
            Rect button = new Rect(left + (innerWidth - 160f) * 0.5f, bottom - ButtonHeight, 160f, ButtonHeight);
            float hint = button.y - 8f - 24f;
            float footer = hint - 8f;
            if (_error.Length > 0) footer -= 24f;
            // Max(0) keeps the card from getting a negative height when the window is very short.
            Rect tile = new Rect(left, y, innerWidth, Mathf.Max(0f, footer - y));
            UiFrame.Inset(tile);
            DrawRewards(new Rect(tile.x + CardPad, tile.y + CardPad,
                tile.width - CardPad * 2f, Mathf.Max(0f, tile.height - CardPad * 2f)));
            if (_error.Length > 0)
            {
                GUI.color = Bad;
                // The error sits in the 24 px taken from footer, between the card and the hint
                // line.
                GUI.Label(new Rect(left, footer + 4f, innerWidth, 24f), _error, Center());
                GUI.color = prev;
            }
            GUI.color = Dim;
            GUI.Label(new Rect(left, hint, innerWidth, 24f),
                Loc.T("Quà gửi qua Hộp thư ngay khi đơn nạp được giao."), Small(TextAnchor.MiddleCenter));
            GUI.color = prev;
            if (UiButton.Draw(button, Loc.T("Nạp ngay"))) _wantTopUp = true;
        }

        private void DrawRewards(Rect area)
        {
            // The total height of all rows is summed first to decide whether to scroll; the 0.5
            // margin stops float rounding from adding a scrollbar.
            float total = 0f;
            for (int i = 0; i < _rows.Count; i++) total += RowHeight(_rows[i]);
            bool scrolling = total > area.height + 0.5f;
            // 14 px is reserved for the scrollbar only when scrolling.
            float width = scrolling ? area.width - 14f : area.width;
            Color prev = GUI.color;
            Vector2 origin = _window.Origin;
            // The pointer and scroll offset are read before TouchScroll.Begin. The pointer is then
            // in card space, and hover below subtracts scrollY to move each row into that same
            // space.
            Vector2 pointer = Event.current.mousePosition;
            bool cursorInside = area.Contains(pointer);
            float scrollY = scrolling ? _scroll.y : 0f;
            if (scrolling) _scroll = TouchScroll.Begin(area, _scroll, new Rect(area.x, area.y, width, total));
            float y = area.y;
            for (int i = 0; i < _rows.Count; i++)
            {
                FirstTopUpRow row = _rows[i];
                // Text starts after the icon plus an 8 px gap.
                Rect text = new Rect(area.x + IconSize + 8f, y, width - IconSize - 8f, RewardRow);
                // Gold and gem rows are drawn by UiMoney, with true for gold and false for gems;
                // every other kind takes the item branch.
                if (row.Kind == FirstTopUpRowKind.Gold)
                    UiMoney.Left(new Rect(area.x, y, width, RewardRow), true, "×" + Money.Format(row.Count), IconSize);
                else if (row.Kind == FirstTopUpRowKind.Gems)
                    UiMoney.Left(new Rect(area.x, y, width, RewardRow), false, "×" + Money.Format(row.Count), IconSize);
                else
                {
                    string name; Sprite icon; VipPanel.Resolve(row.Key, out name, out icon);
                    Rect iconRect = new Rect(area.x, y + 2f, IconSize, IconSize);
                    UiSkin.DrawSlot(iconRect);
                    ItemView.DrawIcon(iconRect, icon, 4f);
                    GUI.color = UiInk.Text;
                    GUI.Label(text, name + " ×" + row.Count, MiddleLeft());
                    GUI.color = prev;

                    // Choice chests only: the same chest-information card the inventory uses.
                    Rect shown = new Rect(area.x, y, width, RowHeight(row));
                    Rect hover = new Rect(shown.x, shown.y - scrollY, shown.width, shown.height);
                    // The window origin is applied so the same rect can anchor the pinned card
                    // that Draw paints outside the window.
                    Rect chestRect = ItemInfoPopup.Shift(hover, origin);
                    // An invisible button covers the whole row, choice lines included. Clicking
                    // the pinned row unpins it, and clicking another row moves the pin there.
                    if (GUI.Button(shown, "", GUIStyle.none))
                    {
                        if (row.Key == _pinnedKey) _pinnedKey = "";
                        else
                        {
                            _pinnedKey = row.Key;
                            _pinnedAnchor = chestRect;
                        }
                    }
                    SlotView chest;
                    // The hover card appears only when the cursor is inside the card and over this
                    // row, no other window covers it, and TryView finds the chest.
                    if (cursorInside && hover.Contains(pointer) && !UiWindow.MouseCoveredHere
                        && ChoiceChestText.TryView(row.Key, out chest))
                        ItemInfoPopup.Show(chestRect, chest, true, ItemInfoPopup.Pristine(chest), false, true, null, false);
                    string choices = ChoiceSummary(row.Key);
                    if (choices.Length > 0)
                    {
                        GUI.color = Dim;
                        // The choice text starts 40 px down, beneath the name line of the 44 px
                        // row.
                        GUI.Label(new Rect(text.x, y + 40f, text.width, ChoiceHeight(choices)),
                            Loc.T("Chọn 1: ") + choices, Small(TextAnchor.UpperLeft));
                        GUI.color = prev;
                    }
                }
                // Uses the same RowHeight as the total above, so the layout and the scroll extent
                // agree.
                y += RowHeight(row);
            }
            // End is paired with Begin, which was only called when scrolling.
            if (scrolling) TouchScroll.End(true);
        }

        /// <summary>
        /// Gold, gems and items without choices take 44 px; items with choices add ChoiceHeight.
        /// </summary>
        private static float RowHeight(FirstTopUpRow row)
        {
            if (row.Kind != FirstTopUpRowKind.Item) return RewardRow;
            string choices = ChoiceSummary(row.Key);
            return choices.Length > 0 ? RewardRow + ChoiceHeight(choices) : RewardRow;
        }

        /// <summary>
        /// Choice text is measured at this fixed width, independent of the window's live width.
        /// </summary>
        private const float ChoiceWidth = 326f;

        private static float ChoiceHeight(string choices)
        {
            GUIContent content = new GUIContent(Loc.T("Chọn 1: ") + choices);
            // Returns at least ChoiceLine. Text measured at 18 px yields 34, and text measured at
            // 50 px yields 54.
            return Mathf.Max(ChoiceLine, Small(TextAnchor.UpperLeft).CalcHeight(content, ChoiceWidth) + 4f);
        }

        /// <summary>The choice list of a goods row. Goods absent from the catalog show nothing
        ///   rather than a raw id.</summary>
        private static string ChoiceSummary(string key)
        {
            // Empty when the catalog is not loaded or the key is missing, which also makes
            // RowHeight fall back to 44.
            GoodsDefinition definition;
            return GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGet(key, out definition)
                ? ChoiceChestText.Summary(definition, ChoiceChestText.CatalogName)
                : "";
        }

        /// <summary>
        /// These styles are built from GUI.skin on first use during a draw and then cached in
        /// static fields.
        /// </summary>
        private static GUIStyle MiddleLeft()
        {
            if (_middleLeft != null) return _middleLeft;
            _middleLeft = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft };
            _middleLeft.normal.textColor = Color.white;
            return _middleLeft;
        }

        private static GUIStyle Wrap()
        {
            if (_wrap != null) return _wrap;
            _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
            _wrap.normal.textColor = Color.white;
            return _wrap;
        }

        private static GUIStyle Center()
        {
            if (_center != null) return _center;
            _center = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
            _center.normal.textColor = Color.white;
            return _center;
        }

        private static GUIStyle Plain()
        {
            if (_plain != null) return _plain;
            _plain = new GUIStyle(GUI.skin.label);
            _plain.normal.textColor = Color.white;
            return _plain;
        }

        private static GUIStyle Small(TextAnchor anchor)
        {
            if (_small == null)
            {
                _small = new GUIStyle(GUI.skin.label) { clipping = TextClipping.Overflow, wordWrap = true };
                _small.normal.textColor = Color.white;
                // 85% of the label font size, using 13 when the skin reports 0, with a floor of 9;
                // for example, 13 × 0.85 rounds to 11.
                _small.fontSize = Mathf.Max(9, Mathf.RoundToInt((GUI.skin.label.fontSize > 0 ? GUI.skin.label.fontSize : 13) * 0.85f));
            }
            // The cached instance is shared, so the alignment is set on every call, just before
            // the caller uses it.
            _small.alignment = anchor;
            return _small;
        }

        private static readonly Color GoldColor = UiInk.Gold;
        private static readonly Color Bad = UiInk.Bad, Dim = UiInk.Dim;
        private static GUIStyle _middleLeft, _wrap, _center, _small, _plain;
    }
}
