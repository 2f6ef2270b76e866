using System;
using Melbedor.Client.View.Framework;
using Melbedor.Shared.Localization;
using Melbedor.Shared.Protocol;
using UnityEngine;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// The quiz NPC's parchment. It shows each question with its answer choices and a countdown bar, and the
    /// running score. At the end it shows either the gem reward, sent to the mail, or a note that the score fell
    /// short. While an answer is on its way the buttons stay disabled, so one answer cannot be sent twice.
    /// Closing an unfinished round asks first and forfeits it.
    /// </summary>
    public sealed class QuizPanel : IFramedPanel, IPanel, ISessionScoped
    {
        static readonly Color Gold = UiInk.Gold;
        static readonly Color Good = UiInk.Good;
        static readonly Color Bad = UiInk.Bad;
        static readonly Color Dim = UiInk.Dim;
        static readonly Color BarBack = new Color(0f, 0f, 0f, 0.6f);
        static readonly Color BarGold = new Color(1f, 0.8f, 0.35f);
        static readonly Color BarBad = new Color(1f, 0.5f, 0.45f);
        const float Width = 460f;
        const float Pad = 14f;
        const float Line = 24f;
        const float AnswerHeight = 34f;
        const float BarHeight = 8f;
        const float HurrySeconds = 5f;   // under this the clock and the bar turn red

        bool _visible;
        bool _waiting;                // an answer is on the wire; buttons disabled until it lands
        QuizStatePacket _state;
        float _deadline;              // Time.unscaledTime the question stops taking answers
        float _questionSeconds;        // how long this question gets, for the bar's width
        bool _confirmQuit;             // the player is deciding whether to close out today's round
        bool _hasSend;
        QuizAction _sendAction;
        byte _sendIndex, _sendChoice;

        public string Name => "quiz";
        public bool Visible => _visible;
        /// <summary>
        /// An answer or a forfeit counts only while a question is on screen. A finished or hidden
        /// parchment has nothing to forfeit.
        /// </summary>
        bool InRound => _visible && _state.Phase == QuizPhase.Question;

        public void Close()
        {
            // Closing the parchment is closing out today's round: a player who walks away with questions still
            // owed would otherwise come back and retry the day.
            if (InRound) Send(QuizAction.Quit, 0, 0);
            // Hiding happens even when the forfeit was sent, so the forfeit's verdict arrives with
            // the parchment already closed.
            _visible = false;
            _confirmQuit = false;
        }

        /// <summary>
        /// The last state is kept. Only the pending send, the wait and the confirmation are
        /// dropped, so the next verdict redraws from scratch.
        /// </summary>
        public void ResetForNewSession() { _visible = false; _waiting = false; _hasSend = false; _confirmQuit = false; }

        /// <summary>
        /// Holds one outgoing action. A second Send before it is taken overwrites the first one.
        /// Setting _waiting disables the answer buttons until Apply runs.
        /// </summary>
        void Send(QuizAction action, byte index, byte choice)
        {
            _hasSend = true;
            _sendAction = action;
            _sendIndex = index;
            _sendChoice = choice;
            _waiting = true;
        }

        /// <summary>
        /// One-shot outbox: true once per Send, then cleared, so an action is never sent twice.
        /// </summary>
        public bool TakeSend(out QuizAction action, out byte index, out byte choice)
        {
            action = _sendAction;
            index = _sendIndex;
            choice = _sendChoice;
            bool had = _hasSend;
            _hasSend = false;
            return had;
        }

        /// Server verdicts arrive here.
        public void Apply(QuizStatePacket state)
        {
            // Every verdict ends the wait, a Rejected one too. Otherwise the buttons would stay
            // disabled after the server refuses.
            _waiting = false;
            if (state.Phase == QuizPhase.Rejected) return;   // a rejected verdict leaves the parchment as it is
            if (state.Phase == QuizPhase.Question)
            {
                // A question counts as new on first show, after a non-question phase, or when the
                // index changes. A repeat verdict for the same index keeps its bar scale.
                bool newQuestion = !_visible || _state.Phase != QuizPhase.Question || _state.Index != state.Index;
                // The local clock resyncs to the server's seconds on every verdict, so drift does
                // not build up within a question.
                _deadline = Time.unscaledTime + state.SecondsLeft;
                // The bar's full width is fixed when the question first arrives. It grows only if
                // the server reports more time than that. For example, a 20 s question later
                // reported at 12 s keeps its base of 20, so the bar sits at 60%. The floor of 1
                // keeps the bar's division off zero.
                if (newQuestion || state.SecondsLeft > _questionSeconds) _questionSeconds = Mathf.Max(1f, state.SecondsLeft);
            }
            else _confirmQuit = false;
            _state = state;
            _visible = true;
        }

        public static string Describe(QuizStatePacket state)
        {
            string window = QuizRules.Clock(state.OpenMinute) + "–" + QuizRules.Clock(state.CloseMinute);
            switch (state.Reason)
            {
                case QuizRejection.Closed: return Loc.T("Vấn đáp mở lúc ") + window + Loc.T(" mỗi ngày.");
                case QuizRejection.AlreadyPlayed: return Loc.T("Hôm nay bạn đã tham gia vấn đáp, mai quay lại nhé.");
                case QuizRejection.NotNearNpc: return Loc.T("Hãy đứng gần NPC vấn đáp.");
                case QuizRejection.Dead: return Loc.T("Không thể trả lời khi đã gục.");
                case QuizRejection.Busy: return Loc.T("Máy chủ đang bận, thử lại sau giây lát.");
                default: return Loc.T("Không tham gia vấn đáp được.");
            }
        }

        // ---- geometry --------------------------------------------------

        float Height
        {
            get
            {
                // The result view has only the score line, the reward text and a button, so it
                // uses a fixed height.
                if (_state.Phase == QuizPhase.Finished) return 170f;
                int answers = _state.Answers != null ? _state.Answers.Count : 0;
                // 204 covers the title, score, clock, bar, the gaps and the bottom button row.
                // Each answer takes 34 + 6. For example, a one-line question with 4 answers gives
                // 204 + 24 + 160 = 388.
                return 204f + QuestionHeight + answers * (AnswerHeight + 6f);
            }
        }
        float QuestionHeight
        {
            get
            {
                // This must equal the label width Draw uses, box.width − 2·Pad with the same
                // clamp. Otherwise the height measured here would not match the wrapped text.
                float inner = Mathf.Min(Width, HudLayout.Safe.width - 16f) - 2f * Pad;
                // The question gets at least one line, even when its text is empty or null.
                return Mathf.Max(Line, Wrap.CalcHeight(new GUIContent(_state.Question ?? ""), inner));
            }
        }

        /// <summary>
        /// The styles are built lazily because GUI.skin can only be read during OnGUI. They are
        /// static, so every instance shares them.
        /// </summary>
        static GUIStyle Wrap
        {
            get
            {
                if (_wrap == null)
                {
                    _wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
                    _wrap.normal.textColor = UiInk.Text;
                }
                return _wrap;
            }
        }
        static GUIStyle Tint
        {
            get
            {
                if (_tint == null)
                {
                    _tint = new GUIStyle(GUI.skin.label);
                    _tint.normal.textColor = Color.white;
                }
                return _tint;
            }
        }
        static GUIStyle TintWrap
        {
            get
            {
                if (_tintWrap == null)
                {
                    _tintWrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
                    _tintWrap.normal.textColor = Color.white;
                }
                return _tintWrap;
            }
        }
        static GUIStyle AnswerStyle
        {
            get
            {
                if (_answer == null) _answer = new GUIStyle(GUI.skin.button) { wordWrap = true, alignment = TextAnchor.MiddleLeft };
                return _answer;
            }
        }
        static GUIStyle RightStyle
        {
            get
            {
                if (_right == null)
                {
                    _right = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight };
                    _right.normal.textColor = Color.white;
                }
                return _right;
            }
        }
        static GUIStyle _wrap, _tint, _tintWrap, _answer, _right;

        public Rect Bounds
        {
            get
            {
                Rect safe = HudLayout.Safe;
                float w = Mathf.Min(Width, safe.width - 16f);
                float h = Mathf.Min(Height, safe.height - 8f);
                // The panel is centred horizontally and placed 35% down the leftover height, which
                // sits it above the middle of the safe area.
                return new Rect(safe.x + (safe.width - w) * 0.5f, safe.y + (safe.height - h) * 0.35f, w, h);
            }
        }
        public bool ContainsMouse(Vector2 mouse) => _visible && Bounds.Contains(mouse);
        /// <summary>
        /// There is no z-order of its own to change.
        /// </summary>
        public void BringToFront() { }

        // ---- drawing ---------------------------------------------------

        public void Draw()
        {
            if (!_visible) return;
            Rect box = Bounds;
            UiFrame.Paint(box, null, 18f);

            float x = box.x + Pad, w = box.width - 2f * Pad, y = box.y + Pad;
            bool finished = _state.Phase == QuizPhase.Finished;

            string title = finished ? Loc.T("Vấn đáp — kết thúc") : Loc.T("Vấn đáp — câu ") + (_state.Index + 1) + "/" + _state.Total;
            UiFrame.Title(box, title);
            if (UiFrame.Close(box))
            {
                // Closing an unfinished round asks first: it ends today's round, the points so far stay banked,
                // and it cannot be played again today.
                if (finished) Close(); else _confirmQuit = true;
            }
            y += 28f;

            Color prior = GUI.color;
            GUI.color = Good;
            GUI.Label(new Rect(x, y, w, Line), Loc.T("Trả lời đúng: ") + _state.Score + Loc.T(" câu"), Tint);
            GUI.color = prior;
            y += Line + 6f;

            // The finished view skips the clock and the answers. The score line above is shared by
            // both phases.
            if (finished) { DrawFinished(x, y, w, box); return; }
            DrawQuestion(x, y, w, box);
        }

        void DrawQuestion(float x, float y, float w, Rect box)
        {
            Color prior = GUI.color;
            // Clamped at zero, so an overdue question shows an empty bar and the expired text
            // rather than negative seconds.
            float left = Mathf.Max(0f, _deadline - Time.unscaledTime);
            bool expired = left <= 0f;

            GUI.color = left <= HurrySeconds ? Bad : Gold;
            // Rounding up makes 0.2 s read "1 giây". The text switches to the waiting line only
            // once no time is left.
            GUI.Label(new Rect(x, y, w, Line), expired ? Loc.T("Hết giờ — đang chuyển câu…") : Loc.T("Còn ") + Mathf.CeilToInt(left) + Loc.T(" giây"), RightStyle);
            y += Line;

            Rect bar = new Rect(x, y, w, BarHeight);
            GUI.color = BarBack;
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            GUI.color = left <= HurrySeconds ? BarBad : BarGold;
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(left / Mathf.Max(1f, _questionSeconds)), bar.height), Texture2D.whiteTexture);
            GUI.color = prior;
            y += BarHeight + 8f;

            float qh = QuestionHeight;
            GUI.Label(new Rect(x, y, w, qh), _state.Question ?? "", Wrap);
            y += qh + 10f;

            // Answers are locked while a send is pending, after time runs out, and while the quit
            // prompt is up.
            bool canAnswer = !_waiting && !expired && !_confirmQuit;
            GUI.enabled = canAnswer;
            int count = _state.Answers != null ? _state.Answers.Count : 0;
            for (int i = 0; i < count; i++)
            {
                // Choice i is labelled by letter from 'A', so 0 → A and 2 → C.
                string label = char.ConvertFromUtf32('A' + i) + ". " + _state.Answers[i];
                // The current question index travels with the choice, so a verdict for a stale
                // question can be told apart.
                if (GUI.Button(new Rect(x, y, w, AnswerHeight), label, AnswerStyle)) Send(QuizAction.Answer, _state.Index, (byte)i);
                y += AnswerHeight + 6f;
            }
            // GUI.enabled is global IMGUI state and must be restored, or every control drawn later
            // would stay disabled.
            GUI.enabled = true;

            // Closing early is a choice, not a default: it ends today's round, so it asks first.
            float barY = box.yMax - Pad - 30f;
            if (_confirmQuit)
            {
                GUI.color = Bad;
                GUI.Label(new Rect(x, barY - Line - 2f, w, Line), Loc.T("Kết thúc lượt hôm nay? Điểm đang có được chốt, không chơi lại được."), Tint);
                GUI.color = prior;
                // This goes through Close, which sends the forfeit while the round is still on.
                if (UiButton.Draw(new Rect(x, barY, 130f, 30f), Loc.T("Kết thúc lượt"))) Close();
                if (UiButton.Draw(new Rect(x + w - 120f, barY, 120f, 30f), Loc.T("Chơi tiếp"))) _confirmQuit = false;
                return;
            }
            GUI.color = Dim;
            GUI.Label(new Rect(x, barY - Line - 2f, w, Line), Loc.T("Đóng bảng là kết thúc lượt hôm nay. Hết giờ thì câu tính sai."), Tint);
            GUI.color = prior;
            // Quitting cannot be started while an answer is in flight.
            GUI.enabled = !_waiting;
            if (UiButton.Draw(new Rect(x + w - 120f, barY, 120f, 30f), Loc.T("Thôi"))) _confirmQuit = true;
            GUI.enabled = true;
        }

        void DrawFinished(float x, float y, float w, Rect box)
        {
            Color prior = GUI.color;
            // A reward of zero or less reads as a missed threshold.
            if (_state.RewardGems > 0)
            {
                GUI.color = Gold;
                GUI.Label(new Rect(x, y, w, 44f), Loc.T("Phần thưởng: ") + _state.RewardGems + Loc.T(" ngọc — đã gửi vào Thư."), TintWrap);
            }
            else GUI.Label(new Rect(x, y, w, 44f), Loc.T("Lần này chưa đủ điểm nhận thưởng, mai cố gắng nhé!"), Wrap);
            GUI.color = prior;

            if (UiButton.Draw(new Rect(x + w - 100f, box.yMax - Pad - 30f, 100f, 30f), Loc.T("Đóng"))) Close();
        }
    }
}
