/*
 * A panel for socketing book goods from the bag into five sockets. Each Draw rescans the bound bag
 * for goods whose definition carries a Book, sizes the window to fit them and draws the body.
 * Clicking a bag book sends at once when the target socket is empty, and asks for confirmation
 * first when the socket is filled. A send only records one pending request, which the caller
 * collects with TakeSocket. The server's BookSlotsPacket then arrives through Apply, which
 * refreshes the sockets and bonus and, unless it is only a list snapshot, ends the wait and sets
 * the result message.
 */
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Combat;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;

namespace Melbedor.Client.View.Panels
{
    public sealed class BookPanel : IPanel
    {
        public const int WindowId = 9111;
        private const float Width = 440f;
        private const float Pad = 10f;
        private const float Cell = 76f;
        private const float Row = 30f;
        private const float CloseButton = 20f;

        private static readonly Color Gold = UiInk.Gold;
        private static readonly Color Bad = UiInk.Bad;
        private static readonly Color Good = UiInk.Good;

        private readonly UiWindow _window = new UiWindow(WindowId, Width, 300f);
        /// <summary>
        /// Goods id held in each socket, where 0 means empty. The array length of 5 drives the
        /// socket layout, the gap maths and TargetSlot.
        /// </summary>
        private readonly ushort[] _slots = new ushort[5];
        /// <summary>
        /// Starts as an empty array, so CollectBooks is harmless before Bind has ever been called.
        /// </summary>
        private SlotView[] _bag = new SlotView[0];
        /// <summary>
        /// Indexes into _bag of the slots that hold books. It is rebuilt on every Draw, so it
        /// follows bag changes without any extra notification.
        /// </summary>
        private readonly List<int> _bookBagSlots = new List<int>();
        /// <summary>
        /// Socket the user picked, or -1 to let TargetSlot fall back to the first empty socket.
        /// </summary>
        private int _target = -1;
        /// <summary>
        /// Bag index waiting for the replace confirmation, or -1. While it is set, book cells are
        /// disabled and the window grows by 58.
        /// </summary>
        private int _confirmBag = -1;
        private int _bonus;
        private GUIStyle _caption;
        private GUIStyle _tinted;
        /// <summary>
        /// Set by Send and cleared only by a non-snapshot Apply; book cells stay disabled until
        /// then.
        /// </summary>
        private bool _waiting;
        private string _message = "";
        private bool _messageGood;
        /// <summary>
        /// Pending socket request (flag, socket, bag index), handed out once by TakeSocket.
        /// </summary>
        private bool _hasSend;
        private byte _sendSlot;
        private byte _sendBag;

        public string Name { get { return Loc.T("thiên thư"); } }

        public bool Visible
        {
            get { return _window.Visible; }
            set { _window.Visible = value; }
        }

        public void Toggle()
        {
            Visible = !Visible;
            if (!Visible) return;
            _window.PlaceCentredOnce(0f);
            _confirmBag = -1;
            _message = "";
        }

        public void Close() { Visible = false; }

        public bool ContainsMouse(Vector2 mouse) { return _window.ContainsMouse(mouse); }

        public void BringToFront() { _window.BringToFront(); }

        /// <summary>
        /// A null bag is stored as an empty array, so later loops never see null.
        /// </summary>
        public void Bind(SlotView[] bag)
        {
            _bag = bag ?? new SlotView[0];
        }

        /// <summary>
        /// Copies up to five ids from the packet and fills any missing positions with 0, ignoring
        /// extras. A Sockets result only refreshes the data. Any other result is treated as the
        /// answer to a send: the wait ends and the message is chosen. On success the explicit
        /// target is dropped, so the next book goes to the first free socket.
        /// </summary>
        public void Apply(BookSlotsPacket packet)
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i] = packet.GoodsIds != null && i < packet.GoodsIds.Length ? packet.GoodsIds[i] : (ushort)0;
            }
            _bonus = packet.BonusPoints;
            if (packet.Result == BookResult.Sockets) return;   // a list snapshot, not an answer
            _waiting = false;
            _messageGood = packet.Result == BookResult.Socketed;
            _message = _messageGood ? Loc.T("Đã khảm. Điểm kỹ năng từ Thiên Thư: +") + _bonus + "."
                : packet.Result == BookResult.BadSlot ? Loc.T("Ô Thiên Thư không hợp lệ.")
                : Loc.T("Không khảm được — Thiên Thư không còn trong túi (hoặc đang giao dịch).");
            if (_messageGood) _target = -1;
        }

        /// <summary>
        /// One-shot poll. It returns true once per Send and then resets. The out values always
        /// carry the last request, even when it returns false.
        /// </summary>
        public bool TakeSocket(out byte slot, out byte bagSlot)
        {
            slot = _sendSlot;
            bagSlot = _sendBag;
            bool had = _hasSend;
            _hasSend = false;
            return had;
        }

        public void Draw()
        {
            if (!_window.Visible) return;
            CollectBooks();
            // (440 - 20) / 60 = 7 books per row, matching the perRow DrawBody computes from
            // content + 8.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((Width - Pad * 2f) / (52f + 8f)));
            // Rows are rounded up, so 9 books at 7 per row gives 2 rows, 2 * 61.6 + 4 = 127.2.
            // With no books the space is one Row for the empty-bag label.
            float books = _bookBagSlots.Count == 0 ? Row : (_bookBagSlots.Count + perRow - 1) / perRow * 61.6f + 4f;
            // The fixed 164 covers the bonus line, sockets and heading, and 70 covers the footer
            // and message. The confirmation block adds 58. The total is capped at 40 below the
            // screen height.
            float height = 164f + books + 70f
                + (_confirmBag >= 0 ? 58f : 0f);
            _window.Resize(Width, Mathf.Min(UiScale.Height - 40f, height));
            _window.ClampToScreen();
            _window.Draw(Loc.T("Thiên Thư"), DrawBody);
        }

        /// <summary>
        /// Skips empty slots, non-goods, and ids whose definition is unknown or has no Book.
        /// </summary>
        private void CollectBooks()
        {
            _bookBagSlots.Clear();
            for (int i = 0; i < _bag.Length; i++)
            {
                if (_bag[i].IsEmpty || _bag[i].Kind != ItemKind.Goods) continue;
                GoodsDefinition definition = ItemStatsText.Goods(_bag[i].Id);
                if (definition != null && definition.Book != null) _bookBagSlots.Add(i);
            }
        }

        /// <summary>
        /// An explicit pick wins even if that socket is filled; otherwise the first empty socket is
        /// used. For example, with sockets [5, 0, 7, 0, 0] and no pick, the result is 1.
        /// </summary>
        private int TargetSlot()
        {
            if (_target >= 0) return _target;
            for (int i = 0; i < _slots.Length; i++)
            {
                if (_slots[i] == 0) return i;
            }
            return -1;   // nothing free: a filled socket must be chosen and confirmed
        }

        private void DrawBody(int id)
        {
            float content = _window.Width - CloseButton;
            float y = 26f;
            // Styles are built lazily inside the GUI pass because GUI.skin is read there.
            if (_tinted == null)
            {
                _tinted = new GUIStyle(GUI.skin.label);
                _tinted.normal.textColor = Color.white;
            }
            Color saved = GUI.color;
            GUI.color = Gold;
            GUI.Label(new Rect(Pad, y, content, 22f), Loc.T("Điểm kỹ năng từ Thiên Thư: +") + _bonus, _tinted);
            GUI.color = saved;
            y += 26f;

            int target = TargetSlot();
            // Spreads the five cells across the content width: (420 - 5 * 76) / 4 = 10 between
            // cells.
            float gap = (content - Cell * _slots.Length) / (_slots.Length - 1);
            for (int i = 0; i < _slots.Length; i++)
            {
                Rect cell = new Rect(Pad + i * (Cell + gap), y, Cell, Cell);
                SlotView slot = new SlotView { Kind = ItemKind.Goods, Id = _slots[i], Quantity = 1 };
                // Clicking a socket toggles the pick and cancels any open confirmation, so a
                // confirmation always refers to the current target.
                if (ItemView.DrawCell(cell, slot, true, i == target, Loc.T("Ô ") + (i + 1), 1f))
                {
                    _target = _target == i ? -1 : i;   // picking a socket: pick or unpick
                    _confirmBag = -1;
                }
            }
            y += 92f;
            GUI.Label(new Rect(Pad, y, content, 22f), target >= 0
                ? Loc.T("Thiên Thư trong túi — khảm vào ô ") + (target + 1) + ":"
                : Loc.T("Thiên Thư trong túi — bấm một ô để chọn chỗ khảm:"));
            y += 22f;

            if (_bookBagSlots.Count == 0)
            {
                GUI.Label(new Rect(18f, y, content - 8f, Row), Loc.T("Không có Thiên Thư nào trong túi. Thiên Thư là phần thưởng sự kiện."));
                y += Row;
            }
            if (_caption == null)
            {
                _caption = new GUIStyle(GUI.skin.label);
                _caption.fontSize = 12;
                _caption.alignment = TextAnchor.UpperCenter;
                _caption.clipping = TextClipping.Clip;
                _caption.normal.textColor = Gold;
            }
            // content is 420 here, so (420 + 8) / 60 gives 7 per row, the same as in Draw.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((content + 8f) / 60f));
            for (int i = 0; i < _bookBagSlots.Count; i++)
            {
                int index = _bookBagSlots[i];
                SlotView slot = _bag[index];
                GoodsDefinition definition = ItemStatsText.Goods(slot.Id);
                // Row-major grid, for example i = 8 with 7 per row lands in column 1 and row 1, at
                // x = 10 + 60 and y + 61.6.
                Rect cell = new Rect(Pad + (i % perRow) * 60f, y + (i / perRow) * 61.6f, 52f, 41.6f);
                // Books can be clicked only when no answer is pending, a target exists and no
                // confirmation is open.
                GUI.enabled = !_waiting && target >= 0 && _confirmBag < 0;
                if (ItemView.DrawCell(cell, slot, true, _confirmBag == index))
                {
                    // An empty target socket is filled straight away. A filled one only records
                    // the bag index and waits for the confirm button.
                    if (_slots[target] == 0) Send(target, index);
                    else _confirmBag = index;   // replacing needs its own loud confirmation
                }
                GUI.enabled = true;
                GUI.Label(new Rect(cell.x - 4f, cell.yMax + 1f, cell.width + 8f, 16f),
                    definition != null && definition.Book != null ? "+" + definition.Book.Points + Loc.T(" điểm") : "", _caption);
            }
            if (_bookBagSlots.Count > 0) y += (_bookBagSlots.Count + perRow - 1) / perRow * 61.6f + 4f;

            // Shows the name of the book already in the target socket, falling back to a generic
            // label when the definition is unknown.
            if (_confirmBag >= 0 && target >= 0)
            {
                GoodsDefinition existing = ItemStatsText.Goods(_slots[target]);
                GUI.color = Bad;
                GUI.Label(new Rect(Pad, y + 4f, content, 22f),
                    Loc.T("Ô ") + (target + 1) + Loc.T(" đang có ") + (existing != null ? existing.DisplayName : Loc.T("Thiên Thư"))
                    + Loc.T(" — khảm đè thì cuốn cũ MẤT."), _tinted);
                GUI.color = saved;
                y += 28f;
                // Sends the replace and closes the confirmation in the same click.
                if (UiButton.Draw(new Rect(Pad, y, 140f, 26f), Loc.T("Khảm đè"))) { Send(target, _confirmBag); _confirmBag = -1; }
                if (UiButton.Draw(new Rect(Pad + content - 140f, y, 140f, 26f), Loc.T("Thôi"))) _confirmBag = -1;
                y += Row;
            }

            y += 6f;
            GUI.Label(new Rect(Pad, y, content, 40f),
                Loc.T("Mỗi cuốn cộng điểm kỹ năng; khảm đủ 5 ô được thưởng thêm theo cuốn thấp nhất. "
                + "Thiên Thư đã khảm không tháo ra được."),
                new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 13 });
            y += 40f;
            if (_message.Length > 0)
            {
                GUI.color = _messageGood ? Good : Bad;
                GUI.Label(new Rect(Pad, y, content, 22f), _message, _tinted);
                GUI.color = saved;
            }

            if (_window.TakeClose()) Close();
            UiWindow.DragBar();
        }

        /// <summary>
        /// Records a single pending request; a second Send before TakeSocket overwrites the first.
        /// It marks the panel as waiting and clears the old message.
        /// </summary>
        private void Send(int slot, int bagSlot)
        {
            _hasSend = true;
            _sendSlot = (byte)slot;
            _sendBag = (byte)bagSlot;
            _waiting = true;
            _message = "";
        }
    }
}
