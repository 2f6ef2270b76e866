/*
 * Keeps a bounded list of notifications, draws them as a row of round buttons above the chat
 * rectangle, and opens the chosen one in a centred modal box. Add removes a duplicate invitation
 * with the same kind and sender and evicts the oldest notice past the cap. DrawButton toggles
 * which notice is open, and DrawBox shows it; for an invitation it records accept or refuse before
 * Dismiss removes it. The recorded answer is a one-shot value that the caller polls with
 * TakeAnswer. DrawButton and ButtonBounds size buttons through the same SizeFor, so painted
 * buttons and the reported bounds match.
 */
using System.Collections.Generic;
using UnityEngine;
using Melbedor.Client.View.Framework;
using Melbedor.Client.View.World;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.View.Panels
{
    /// <summary>
    /// Où tombent les notifications : chacune reste en pastille jusqu'à ce qu'on l'ouvre, et une
    /// invitation attend qu'on tranche. La boîte se referme sur la décision.
    /// </summary>
    public sealed class NoticeBoard : ISessionScoped
    {
        /// <summary>
        /// Three gradient stops for the generated button face: centre colour, rim colour toward the
        /// edge, and the thin outer border.
        /// </summary>
        static readonly Color FaceCentre = new Color32(0xA6, 0x67, 0x00, 0xFF);
        static readonly Color FaceRim = new Color32(0xF3, 0xDA, 0x97, 0xFF);
        static readonly Color FaceBorder = new Color32(0xD0, 0x9F, 0x04, 0xFF);

        /// <summary>Ce qu'une notification ouvre. Rien : un simple pli à lire.</summary>
        public enum Action : int
        {
            None = 0,
            PartyInvite = 1,
            GuildInvite = 2,
            DuelInvite = 3,
            TradeInvite = 4,
        }

        public struct Notice
        {
            public string Title;
            public string Body;
            public Action Kind;
            public string From;
        }

        /// <summary>
        /// Ordered oldest first: index 0 is evicted when Capacity is reached, and button i on
        /// screen is element i.
        /// </summary>
        readonly List<Notice> _notices = new List<Notice>(Capacity);

        /// <summary>
        /// Pending answer from the box; Action.None means nothing waits to be taken, and _accepted
        /// and _answeredFrom only matter while this is not None.
        /// </summary>
        Action _answeredKind;
        bool _accepted;
        string _answeredFrom = "";
        const int Capacity = 20;
        const float ButtonSize = 40f;
        const float ButtonGap = 8f;
        const float SkipHeight = 20f;
        /// <summary>
        /// Past this many notices, a skip button appears under the row and ButtonBounds grows by
        /// SkipHeight.
        /// </summary>
        const int SkipFrom = 10;
        /// <summary>
        /// Which notice DrawBox shows; removals can leave it out of range, so DrawBox and Dismiss
        /// bring it back to 0.
        /// </summary>
        int _openIndex;
        const float LiftDesktop = 10f;
        const float LiftTouch = 38f;

        public bool TakeAnswer(out Action kind, out bool accepted) => TakeAnswer(out kind, out accepted, out _);

        /// <summary>
        /// Consumes the pending answer: the kind is reset to None, so a second call returns false
        /// even though accepted and from still hold the old values.
        /// </summary>
        public bool TakeAnswer(out Action kind, out bool accepted, out string from)
        {
            kind = _answeredKind;
            accepted = _accepted;
            from = _answeredFrom;
            _answeredKind = Action.None;
            return kind != Action.None;
        }

        public int Count => _notices.Count;
        public bool Any => _notices.Count > 0;
        public bool Open { get; private set; }

        public void Add(string title, string body) => Add(title, body, Action.None, "");

        /// <summary>Une seconde invitation de la même affaire et du même expéditeur remplace la
        /// première ; une autre affaire attend son tour.</summary>
        public void Add(string title, string body, Action kind, string from)
        {
            // Null or empty titles are dropped silently.
            if (string.IsNullOrEmpty(title)) return;
            if (kind != Action.None)
            {
                // Only invitations are deduplicated: the first earlier notice with the same kind
                // and a sender equal ignoring case is removed, so the newer one goes to the end.
                // Plain notices may repeat.
                for (int i = 0; i < _notices.Count; i++)
                {
                    if (_notices[i].Kind != kind) continue;
                    if (!string.Equals(_notices[i].From, from, System.StringComparison.OrdinalIgnoreCase)) continue;
                    _notices.RemoveAt(i);
                    break;
                }
            }
            // Eviction runs after the dedupe, so a replaced invitation never also costs an old
            // notice; with 20 stored and a new plain notice, index 0 is dropped and the list stays
            // at 20.
            if (_notices.Count >= Capacity) _notices.RemoveAt(0);
            _notices.Add(new Notice { Title = title, Body = body ?? "", Kind = kind, From = from ?? "" });
        }

        /// <summary>Ôte les invitations d'une affaire encore en attente.</summary>
        public void DropInvites(Action kind)
        {
            // Walks backward so RemoveAt does not shift unvisited entries.
            for (int i = _notices.Count - 1; i >= 0; i--)
            {
                if (_notices[i].Kind == kind) _notices.RemoveAt(i);
            }
            // Closes the box when nothing remains; a stale _openIndex is corrected later by
            // DrawBox.
            if (!Any) Open = false;
        }

        public void ResetForNewSession() => Clear();

        public void Clear()
        {
            _notices.Clear();
            Open = false;
        }

        /// <summary>
        /// Shrinks buttons so the whole row fits the UI width minus 24 and the gaps, kept between
        /// 22 and 40. With a width of 800, 20 notices give (800-24-8*19)/20 = 31.2, and one notice
        /// gives 776, clamped to 40.
        /// </summary>
        static float SizeFor(int count) => Mathf.Clamp(
            (UiScale.Width - 24f - ButtonGap * (count - 1)) / Mathf.Max(1, count), 22f, ButtonSize);

        Rect ButtonRect(Rect row, int index, float size) =>
            new Rect(row.x + index * (size + ButtonGap), row.y, size, size);

        public void DrawButton(Rect chat, bool replyShowing)
        {
            if (!Any) return;
            Rect row = ButtonBounds(chat, replyShowing);
            int count = _notices.Count;
            float size = SizeFor(count);
            Vector2 event_ = Event.current.mousePosition;
            int hovered = -1;
            for (int i = 0; i < count; i++)
            {
                Rect r = ButtonRect(row, i, size);
                // Invisible button used only for the click; its face is painted separately on
                // Repaint. Clicking the notice already open closes the box, any other opens it.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    if (Open && _openIndex == i) Open = false;
                    else { _openIndex = i; Open = true; }
                }
                if (Event.current.type == EventType.Repaint)
                {
                    GUI.DrawTexture(r, Face());
                    var icon = ArtLibrary.Sprite("Icon/System", IconId);
                    if (icon != null) ItemView.DrawIcon(r, icon, size * 0.22f);
                }
                // No hover tips in touch mode.
                if (!TouchMenu.Wanted && r.Contains(event_)) hovered = i;
            }
            // With more than SkipFrom notices, a label button under the row clears every notice at
            // once; returning stops the tip from indexing the emptied list.
            if (count > SkipFrom && GUI.Button(new Rect(row.center.x - ButtonSize, row.y + size + 2f, 80f, 18f),
                    Loc.T("Bỏ qua"), SkipStyle()))
            {
                Clear();
                return;
            }
            // The tip shows only while the box is closed and only during Repaint, after all
            // buttons, so it draws over them.
            if (hovered >= 0 && hovered < _notices.Count && !Open && Event.current.type == EventType.Repaint)
                DrawTip(ButtonRect(row, hovered, size), _notices[hovered]);
        }

        static void DrawTip(Rect anchor, Notice notice)
        {
            const float width = 260f;
            const float pad = 8f;
            string body = notice.Body ?? "";
            // Body height is measured at the label width so the tip grows with wrapped text; an
            // empty body adds nothing.
            float bodyHeight = body.Length > 0 ? BodyStyle().CalcHeight(new GUIContent(body), width - pad * 2f) : 0f;
            float height = LiftTouch + bodyHeight;
            // Centres the tip over its button, clamped to keep a 4 pixel margin from both screen
            // edges, and places it 6 pixels above the button.
            float x = Mathf.Clamp(anchor.center.x - width * 0.5f, 4f, UiScale.Width - width - 4f);
            Rect r = new Rect(x, anchor.y - height - 6f, width, height);
            GUI.Box(r, GUIContent.none);
            GUI.Label(new Rect(r.x + pad, r.y + pad, width - pad * 2f, 22f), notice.Title, TipTitleStyle());
            if (body.Length > 0)
                GUI.Label(new Rect(r.x + pad, r.y + pad + 22f, width - pad * 2f, bodyHeight), body, BodyStyle());
        }

        static GUIStyle _skipStyle;

        /// <summary>
        /// Styles are built on first use from GUI.skin, which Unity only allows during GUI calls,
        /// then cached for every later frame.
        /// </summary>
        static GUIStyle SkipStyle()
        {
            if (_skipStyle != null) return _skipStyle;
            _skipStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 13,
                wordWrap = false,
            };
            _skipStyle.normal.textColor = new Color(1f, 0.9f, 0.6f);
            _skipStyle.hover.textColor = Color.white;
            return _skipStyle;
        }

        static GUIStyle _tipTitle;

        static GUIStyle TipTitleStyle()
        {
            if (_tipTitle != null) return _tipTitle;
            _tipTitle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
            _tipTitle.normal.textColor = new Color(1f, 0.82f, 0.38f);
            return _tipTitle;
        }

        static Texture2D _face;

        const int IconId = 19;

        /// <summary>
        /// Generates the 80x80 round face once and caches it; HideAndDontSave keeps the texture out
        /// of scene saving and unloading.
        /// </summary>
        static Texture2D Face()
        {
            if (_face != null) return _face;
            float radius = 3f;
            float center = ButtonSize;
            var tex = new Texture2D(80, 80, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            _face = tex;
            var px = new Color32[80 * 80];
            for (int y = 0; y < 80; y++)
            {
                for (int x = 0; x < 80; x++)
                {
                    // Distance from each pixel centre to the texture centre at (40,40).
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(center, center));
                    // Pixels with d above 37 get the border colour; inside, the colour eases from
                    // centre to rim with SmoothStep of d/37.
                    Color c = d > center - radius
                        ? FaceBorder
                        : Color.Lerp(FaceCentre, FaceRim, Mathf.SmoothStep(0f, 1f, d / (center - radius)));
                    // Alpha stays 1 up to d=39, fades over the last pixel and is 0 from d=40,
                    // giving a smooth circular edge; corner pixel (0,0) at d≈56 is fully
                    // transparent.
                    c.a = Mathf.Clamp01(center - d);
                    px[y * 80 + x] = c;
                }
            }
            _face.SetPixels32(px);
            // Uploads the pixels without mipmaps and makes the texture non-readable, dropping the
            // CPU copy.
            _face.Apply(false, true);
            return _face;
        }

        public void DrawBox()
        {
            if (!Open || !Any) return;
            // Repairs an index left out of range by removals before reading the list.
            if (_openIndex < 0 || _openIndex >= _notices.Count) _openIndex = 0;
            Notice notice = _notices[_openIndex];
            float width = BoxWidth, height = BoxHeight;
            Rect r = new Rect((UiScale.Width - width) * 0.5f, (UiScale.Height - height) * 0.5f, width, height);
            var prev = GUI.color;
            // Dims the whole screen at 55% black behind the box, then restores the previous tint
            // before drawing the box itself.
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(0f, 0f, UiScale.Width, UiScale.Height), Texture2D.whiteTexture);
            GUI.color = prev;
            GUI.Box(r, GUIContent.none);
            float left = r.x + 16f, w = r.width - 32f;
            GUI.Label(new Rect(left, r.y + 12f, w, 24f), notice.Title, TitleStyle());
            GUI.Label(new Rect(left, r.y + 42f, w, r.height - 96f), notice.Body, BodyStyle());
            Rect b = new Rect(left, r.yMax - 44f, w, 32f);
            if (notice.Kind != Action.None)
            {
                // Les deux issues d'une même invitation, voisines. Elles ferment le pli comme le
                // bouton de fermeture, et la décision attend qu'on la prenne.
                float half = (w - ButtonGap) * 0.5f;
                if (GUI.Button(new Rect(left, b.y, half, b.height), Loc.T("Đồng ý"))) Answer(notice.Kind, true, notice.From);
                if (GUI.Button(new Rect(left + half + ButtonGap, b.y, half, b.height), Loc.T("Từ chối")))
                    Answer(notice.Kind, false, notice.From);
                // Invitations get no plain close button: the box stays until one of the two
                // answers is clicked.
                return;
            }
            // Plain notices show how many others remain after this one.
            string label = _notices.Count > 1 ? Loc.T("Đóng  (còn ") + (_notices.Count - 1) + ")" : Loc.T("Đóng");
            if (!GUI.Button(b, label)) return;
            Dismiss();
        }

        /// <summary>
        /// Records the answer for TakeAnswer, then removes the notice; an answer not yet taken is
        /// overwritten by a later one.
        /// </summary>
        void Answer(Action kind, bool accepted, string from)
        {
            _answeredKind = kind;
            _accepted = accepted;
            _answeredFrom = from ?? "";
            Dismiss();
        }

        void Dismiss()
        {
            // Le pli lu ou répondu part ; le suivant, s'il y en a un, s'ouvre à sa place.
            if (Any) _notices.RemoveAt(Mathf.Clamp(_openIndex, 0, _notices.Count - 1));
            // The next notice slides into the same index; past the end it wraps to 0. With three
            // notices and index 2 open, two remain and index 2 becomes 0.
            if (_openIndex >= _notices.Count) _openIndex = 0;
            if (!Any) Open = false;
        }

        public Rect ButtonBounds(Rect chat, bool replyShowing)
        {
            if (!Any) return Rect.zero;
            int count = _notices.Count;
            float size = SizeFor(count);
            float width = count * size + (count - 1) * ButtonGap;
            float height = size + (count > SkipFrom ? SkipHeight : 0f);
            // Centred horizontally and raised above the chat rect by 10 on desktop, or by 38 in
            // touch mode.
            if (!TouchMenu.Wanted) return new Rect((UiScale.Width - width) * 0.5f, chat.y - height - LiftDesktop, width, height);
            return new Rect((UiScale.Width - width) * 0.5f, chat.y - LiftTouch - height, width, height);
        }

        /// <summary>Tout l'écran tant que la boîte est ouverte, sinon <c>Rect.zero</c>.</summary>
        public Rect BoxBounds => Open && Any ? new Rect(0, 0, UiScale.Width, UiScale.Height) : Rect.zero;

        static Color Blink()
        {
            float t = Mathf.PingPong(Time.realtimeSinceStartup * 2f, 1f);
            return Color.Lerp(new Color(0.7f, 0.7f, 0.7f), new Color(1f, 0.86f, 0.35f), t);
        }

        static GUIStyle _buttonStyle;
        static GUIStyle _titleStyle;
        static GUIStyle _bodyStyle;
        const float BoxWidth = 380f;
        const float BoxHeight = 168f;

        static GUIStyle ButtonStyle()
        {
            if (_buttonStyle != null) return _buttonStyle;
            _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 13 };
            return _buttonStyle;
        }

        static GUIStyle TitleStyle()
        {
            if (_titleStyle != null) return _titleStyle;
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
            return _titleStyle;
        }

        static GUIStyle BodyStyle()
        {
            if (_bodyStyle != null) return _bodyStyle;
            _bodyStyle = new GUIStyle(GUI.skin.label) { wordWrap = true };
            return _bodyStyle;
        }
    }
}
