/*
 * A panel for the daily chaos search and for sharing its latest reward with friends. Bind feeds in
 * the server state and the friend list, pruning invite picks that no longer apply. DrawBody shows
 * turns, purchases, the last rewards and, when inviting is allowed, a checklist of friends capped
 * at InviteMax. Each button press goes through Send into a single pending Request, which the
 * caller collects with TakeRequest. ChaosText turns a server rejection code into the message shown
 * to the player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Pets;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    public sealed class ChaosPanel : IPanel
    {
        /// <summary>
        /// One queued action. Names is filled only for Invite and is null for the other actions.
        /// </summary>
        public struct Request
        {
            public ChaosAction Action;
            public string[] Names;
        }

        public const int WindowId = 9151;
        private const float Width = 460f;
        private const float Height = 430f;
        private const float Pad = 12f;
        private const float Top = 30f;
        private const float Cell = 56f;
        private const float ButtonHeight = 30f;

        private readonly UiWindow _window = new UiWindow(WindowId, Width, Height);
        /// <summary>
        /// Friend names, replaced wholesale on every Bind.
        /// </summary>
        private readonly List<string> _friends = new List<string>();
        /// <summary>
        /// Names ticked for invitation, kept to a subset of _friends by Bind.
        /// </summary>
        private readonly HashSet<string> _picked = new HashSet<string>();

        private ChaosStatePacket _state;
        /// <summary>
        /// Until this is true the body shows only a waiting line and the close handling.
        /// </summary>
        private bool _hasState;
        private Vector2 _scroll;
        private bool _hasRequest;
        private Request _request;

        private GUIStyle _caption, _text, _small, _good;

        public string Name { get { return Loc.T("hỗn độn"); } }

        public bool Visible
        {
            get { return _window.Visible; }
            set { _window.Visible = value; }
        }

        /// <summary>
        /// Picks are cleared on both opening and closing, so a reopened panel starts with nothing
        /// ticked.
        /// </summary>
        public void Toggle()
        {
            Visible = !Visible;
            _picked.Clear();
        }

        public void Close() { Visible = false; }

        public bool ContainsMouse(Vector2 mouse) { return _window.ContainsMouse(mouse); }

        public void BringToFront() { _window.BringToFront(); }

        /// <summary>
        /// Replaces the friend list, drops picks for names that are no longer friends, and clears
        /// all picks when the state forbids inviting. friends must not be null, because AddRange
        /// throws on null.
        /// </summary>
        public void Bind(ChaosStatePacket state, bool hasState, IEnumerable<string> friends)
        {
            _state = state;
            _hasState = hasState;
            _friends.Clear();
            _friends.AddRange(friends);
            _picked.RemoveWhere(n => !_friends.Contains(n));
            if (!_state.CanInvite) _picked.Clear();
        }

        /// <summary>
        /// One-shot poll. It returns true once per Send, and the out value is the last request even
        /// when it returns false.
        /// </summary>
        public bool TakeRequest(out Request request)
        {
            request = _request;
            bool had = _hasRequest;
            _hasRequest = false;
            return had;
        }

        /// <summary>
        /// Overwrites any request not yet collected by TakeRequest.
        /// </summary>
        private void Send(ChaosAction action, string[] names = null)
        {
            _hasRequest = true;
            _request = new Request { Action = action, Names = names };
        }

        public void Draw()
        {
            if (!_window.Visible) return;
            _window.PlaceCentredOnce(0f);
            _window.ClampToScreen();
            _window.Draw(Loc.T("Hỗn Độn Hư Không"), DrawBody);
        }

        private void DrawBody(int id)
        {
            EnsureStyles();
            float left = Pad;
            float y = Top;
            // 460 - 24 = 436 usable width.
            float width = Width - 24f;

            // Returns early, after still honouring the close button, so no state fields are read
            // before the first state arrives.
            if (!_hasState)
            {
                GUI.Label(new Rect(left, y, width, 40f), Loc.T("Đang hỏi máy chủ..."), _small);
                if (_window.TakeClose()) Close();
                return;
            }

            GUI.Label(new Rect(left, y, width, 22f), Loc.T("Lượt tìm hôm nay: ") + _state.TurnsLeft + " / " + _state.TurnsTotal, _caption);
            y += 24f;
            GUI.Label(new Rect(left, y, width, 18f), Loc.T("Đã mua ") + _state.Bought + " / " + _state.MaxBought + Loc.T(" lượt · lượt đầy lại mỗi ngày"), _small);
            y += 24f;

            // (436 - 16) / 3 = 140, so the three buttons start at x = 12, 160 and 308.
            float third = (width - 16f) / 3f;
            // Both search buttons are disabled once no turns remain.
            GUI.enabled = _state.TurnsLeft > 0;
            if (UiButton.Draw(new Rect(left, y, third, ButtonHeight), Loc.T("Tìm"))) Send(ChaosAction.Use);
            if (UiButton.Draw(new Rect(left + third + 8f, y, third, ButtonHeight), Loc.T("Tìm · ") + _state.GemCost + Loc.T(" ngọc"))) Send(ChaosAction.UseWithGem);
            // A buy price of 0 or less disables the buy button and switches its label to the
            // bought-out text.
            GUI.enabled = _state.NextBuyPrice > 0;
            string buyLabel = _state.NextBuyPrice > 0
                ? Loc.T("Mua lượt · ") + _state.NextBuyPrice + Loc.T(" ngọc")
                : Loc.T("Đã mua đủ lượt");
            if (UiButton.Draw(new Rect(left + (third + 8f) * 2f, y, third, ButtonHeight), buyLabel)) Send(ChaosAction.BuyTurn);
            GUI.enabled = true;
            y += ButtonHeight + 4f;
            GUI.Label(new Rect(left, y, width, 30f), Loc.T("Tìm bằng ngọc vẫn tốn một lượt, nhưng dễ ra mảnh và dị thú phẩm Hoàng Kim hơn. Phần thưởng: mảnh dị thú, dị thú nguyên con hoặc đồ dị thú."), _small);
            y += 36f;

            GUI.Label(new Rect(left, y, width, 20f), Loc.T("Vừa tìm được"), _text);
            y += 22f;
            // A null reward array counts as none. RewardCounts is read at the same indexes, so it
            // must be at least as long.
            int rewards = _state.RewardGoods == null ? 0 : _state.RewardGoods.Length;
            if (rewards == 0)
            {
                GUI.Label(new Rect(left, y, width, Cell), Loc.T("Chưa tìm lần nào hôm nay."), _small);
            }
            for (int i = 0; i < rewards; i++)
            {
                // Rewards sit in one row, stepping 64 per item: x = 12, 76, 140 and so on.
                Rect cell = new Rect(left + i * (Cell + 8f), y, Cell, Cell);
                SlotView view = new SlotView { Kind = ItemKind.Goods, Id = _state.RewardGoods[i], Quantity = _state.RewardCounts[i] };
                ItemView.DrawCell(cell, view, false, false);
                GoodsDefinition def = null;
                // The name is shown only when the catalog is loaded and knows the id; otherwise
                // only the count is drawn.
                bool known = GoodsCatalog.IsLoaded && GoodsCatalog.Current.TryGetById(_state.RewardGoods[i], out def);
                string name = known ? def.DisplayName : "";
                // Rewards whose pet use is an egg get an extra line under the name.
                bool hatch = known && def.Use != null && def.Use.Pet != null && def.Use.Pet.Kind == PetGoodsKind.Egg;
                Color color = GUI.color;
                GUI.color = ItemView.QualityColor(view);
                GUI.Label(new Rect(cell.xMax + 8f, y + 6f, width - Cell - 8f, 20f), name + " ×" + _state.RewardCounts[i], _good);
                GUI.color = color;
                if (hatch)
                {
                    GUI.Label(new Rect(cell.xMax + 8f, y + 28f, width - Cell - 8f, 18f), Loc.T("Đã vào sổ Dị Thú"), _small);
                }
            }
            y += Cell + 10f;

            if (_state.CanInvite)
            {
                GUI.Label(new Rect(left, y, width, 36f), Loc.T("Mời tối đa ") + _state.InviteMax + Loc.T(" bạn cùng thu thập — mỗi bạn nhận đúng phần thưởng trên qua thư, không tốn lượt của họ."), _small);
                y += 38f;

                // The friend list fills the space down to just above the invite button: Height - y
                // - 30 - 12 - 6.
                Rect listFrame = new Rect(left, y, width, Height - y - ButtonHeight - Pad - 6f);
                GUI.Box(listFrame, GUIContent.none);
                if (_friends.Count == 0)
                {
                    GUI.Label(listFrame, Loc.T("Chưa có bạn nào — kết bạn ở bảng Bạn."), _small);
                }
                float rowH = 24f;
                float content = _friends.Count * rowH;
                // A scroll view is opened only when the rows (24 each) are taller than the frame.
                // The content is 10 narrower to leave room for the scrollbar.
                bool scrolls = content > listFrame.height;
                if (scrolls) _scroll = TouchScroll.Begin(listFrame, _scroll, new Rect(listFrame.x, listFrame.y, listFrame.width - 10f, content));
                for (int i = 0; i < _friends.Count; i++)
                {
                    string name = _friends[i];
                    bool picked = _picked.Contains(name);
                    // Once InviteMax names are ticked, unticked rows are disabled, while ticked
                    // rows stay enabled so they can be unticked. With a max of 3 and 3 ticked,
                    // only those 3 remain clickable.
                    GUI.enabled = picked || _picked.Count < _state.InviteMax;
                    bool now = GUI.Toggle(new Rect(listFrame.x + 6f, listFrame.y + 2f + i * rowH, listFrame.width - 20f, 22f), picked, " " + name);
                    GUI.enabled = true;
                    if (now && !picked) _picked.Add(name);
                    else if (!now && picked) _picked.Remove(name);
                }
                if (scrolls) TouchScroll.End(true);

                GUI.enabled = _picked.Count > 0;
                // The button is anchored to the window bottom, not to the running y.
                if (UiButton.Draw(new Rect(left + width - 140f, Height - Pad - ButtonHeight, 140f, ButtonHeight), Loc.T("Mời (") + _picked.Count + ")"))
                {
                    // The HashSet sets the name order, which carries no meaning. Picks are cleared
                    // once the invite is queued.
                    string[] names = new string[_picked.Count];
                    _picked.CopyTo(names);
                    Send(ChaosAction.Invite, names);
                    _picked.Clear();
                }
                GUI.enabled = true;
            }
            else if (rewards > 0)
            {
                GUI.Label(new Rect(left, y, width, 20f), Loc.T("Đã mời bạn cho phần thưởng này."), _small);
            }

            // Closing is handled after all the controls, so clicks made in this same pass are
            // still queued.
            if (_window.TakeClose()) Close();
        }

        /// <summary>
        /// Builds every style once, using _caption as the built flag. _good copies _text, so _text
        /// must be created first.
        /// </summary>
        private void EnsureStyles()
        {
            if (_caption != null) return;
            _caption = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 16 };
            _caption.normal.textColor = UiInk.Gold;
            _text = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            _text.normal.textColor = UiInk.Text;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.UpperLeft, wordWrap = true };
            _small.normal.textColor = UiInk.Dim;
            _good = new GUIStyle(_text) { fontStyle = FontStyle.Bold };
            _good.normal.textColor = Color.white;
        }
    }

    /// <summary>
    /// Maps each rejection code to player text. Accepted yields an empty string, and any code not
    /// listed falls through to the generic retry message.
    /// </summary>
    public static class ChaosText
    {
        public static string Rejection(ChaosRejection rejection)
        {
            switch (rejection)
            {
                case ChaosRejection.Accepted: return "";
                case ChaosRejection.NoTurns: return Loc.T("Hết lượt tìm hôm nay — mua thêm lượt hoặc chờ sang ngày.");
                case ChaosRejection.NoResources: return Loc.T("Không đủ ngọc.");
                case ChaosRejection.BoughtOut: return Loc.T("Hôm nay đã mua đủ số lượt tối đa.");
                case ChaosRejection.NoReward: return Loc.T("Không còn phần thưởng nào để mời bạn.");
                case ChaosRejection.NotAFriend: return Loc.T("Chỉ mời được người trong danh sách bạn.");
                case ChaosRejection.TooMany: return Loc.T("Mời quá số bạn cho phép.");
                case ChaosRejection.AlreadyClaimed: return Loc.T("Có bạn đã nhận đủ lượt mời hôm nay — chọn bạn khác.");
                case ChaosRejection.Locked: return Loc.T("Có bạn chưa đủ cấp mở Dị Thú — chọn bạn khác.");
                case ChaosRejection.TooLow: return Loc.T("Chưa đủ cấp mở Dị Thú.");
                case ChaosRejection.Dead: return Loc.T("Đang nằm xuống thì không tìm được.");
                default: return Loc.T("Chưa gửi được — thử lại sau ít phút.");
            }
        }
    }
}
