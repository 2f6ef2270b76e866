using System.Collections.Generic;
using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>
    /// Vertical scroll areas, two ways down: a finger (or mouse) dragged over the content, and a bar
    /// at the right edge — drag its thumb, or press the track to move the thumb to the press.
    /// </summary>
    public static class TouchScroll
    {
        /// <summary>
        /// Begin pushes and End pops, so nested areas close in reverse order. An End with nothing
        /// open only ends the GUI view.
        /// </summary>
        static readonly Stack<Frame> Open = new Stack<Frame>();

        static readonly Color TrackColor = new Color(0.08f, 0.05f, 0.03f, 0.85f);
        static readonly Color ThumbEdge = new Color(0.10f, 0.05f, 0.02f, 1f);
        static readonly Color ThumbFill = new Color(0.86f, 0.61f, 0.22f, 1f);

        /// <summary>Moving less than this while the button is down is a click, not a scroll; past it
        /// the gesture is ours and the click is swallowed.</summary>
        const float DragThreshold = 6f;

        /// <summary>
        /// One gesture at a time across every area: these fields are shared, and _dragView and
        /// _barView say which area owns it.
        /// </summary>
        static bool _dragging;
        static bool _passedThreshold;
        static Vector2 _startedAt;
        static Rect _dragView;
        static bool _suppressed;

        struct Frame
        {
            public Rect View;
            public Rect Content;
            public Vector2 Scroll;
        }

        /// <summary>Opens a scroll area with a bar and drag-scroll, returning the scroll offset to
        /// keep. Drop it in where GUI.BeginScrollView would go and close it with
        /// TouchScroll.End, not GUI.EndScrollView.</summary>
        public static Vector2 Begin(Rect view, Vector2 scroll, Rect content)
        {
            // Bar first, so its hotControl is already held when Swipe and the inner view look.
            scroll = DragBar(view, scroll, content);
            scroll = Swipe(view, scroll, content);
            // GUIStyle.none hides the built-in bars; DrawBar paints this class's own. Swipe runs
            // before this call, while mouse positions are still in the space the view was given
            // in.
            scroll = GUI.BeginScrollView(view, scroll, content, GUIStyle.none, GUIStyle.none);
            Open.Push(new Frame { View = view, Content = content, Scroll = scroll });
            return scroll;
        }

        /// <summary>Closes the view opened by Begin and draws its bar.</summary>
        public static void End(bool claim = true)
        {
            GUI.EndScrollView();
            if (Open.Count == 0) return;
            var frame = Open.Pop();

            // Claim a press inside the view that nothing in the content took, so the drag that
            // follows stays with the view.
            int claimId = GUIUtility.GetControlID(FocusType.Passive);
            // claimId above is taken on every event, not only presses, so control ids match
            // between passes. After EndScrollView the mouse is back in the view's own space. A
            // press a content control took reads as Used, so only unclaimed presses match.
            var release = Event.current;
            // A view whose content handles its own presses passes claim = false.
            if (claim && release.type == EventType.MouseDown && release.button == 0
                && !_suppressed && frame.View.Contains(release.mousePosition))
            {
                GUIUtility.hotControl = claimId;
                _swipeHot = claimId;
                release.Use();
            }

            DrawBar(frame);
        }

        static void DrawBar(Frame frame)
        {
            var draw = Event.current;
            if (draw.type != EventType.Repaint) return;
            // No bar when there is nothing to scroll.
            if (frame.Content.height <= frame.View.height + 0.5f) return;

            Thumb(frame.View, frame.Scroll, frame.Content, out float top, out float length);
            float x = frame.View.xMax - BarWidth;
            var previous = GUI.color;

            GUI.color = TrackColor;
            GUI.DrawTexture(new Rect(x, frame.View.y, BarWidth, frame.View.height), Texture2D.whiteTexture);
            GUI.color = ThumbEdge;
            GUI.DrawTexture(new Rect(x, top, BarWidth, length), Texture2D.whiteTexture);
            GUI.color = ThumbFill;
            // Inset one point each side, so ThumbEdge shows as a one-point outline.
            GUI.DrawTexture(new Rect(x + 1f, top + 1f, BarWidth - 2f, length - 2f), Texture2D.whiteTexture);

            GUI.color = previous;
        }

        // ===== The bar =====

        const float BarWidth = 8f;
        const float BarHitWidth = 18f;

        /// <summary>The smallest thumb a finger can still grab.</summary>
        public const float MinThumb = 24f;

        // While the button is down, the bar owns the gesture: the press landed on it, so it has to
        // be the one that sees the release.
        static float _barGrab;
        static int _barHot;
        static Rect _barView;

        // The id End claimed for a press inside the view; freed on the release.
        static int _swipeHot;

        /// <summary>Frees both grips on a new press, in case a view went away while holding one.</summary>
        public static void ReleaseStuckBar()
        {
            var press = Event.current;
            // rawType — at layout, type never says a press happened.
            if (press == null || press.rawType != EventType.MouseDown) return;

            _dragging = false;
            _passedThreshold = false;
            // Only a hotControl this class set is cleared, so another control's grip stays.
            if (_swipeHot != 0)
            {
                if (GUIUtility.hotControl == _swipeHot) GUIUtility.hotControl = 0;
                _swipeHot = 0;
            }

            if (_barHot == 0) return;
            if (GUIUtility.hotControl == _barHot) GUIUtility.hotControl = 0;
            _barHot = 0;
        }

        static Vector2 DragBar(Rect view, Vector2 scroll, Rect content)
        {
            // Taken before any early return, so the id sequence is the same on every event.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var drag = Event.current;
            if (drag == null) return scroll;
            float range = Mathf.Max(0f, content.height - view.height);

            switch (drag.rawType)
            {
                case EventType.MouseDown:
                    // With nothing to scroll no bar is drawn, so a press there falls through to
                    // the content.
                    if (_suppressed || drag.button != 0 || range <= 0f) break;
                    // The hit strip is wider than the drawn bar and covers the content's right
                    // edge, so presses there go to the bar.
                    var hit = new Rect(view.xMax - BarHitWidth, view.y, BarHitWidth, view.height);
                    if (!hit.Contains(drag.mousePosition)) break;

                    // Over the thumb, grab it where it was held; over the track, centre the thumb on
                    // the press.
                    Thumb(view, scroll, content, out float top, out float length);
                    float y = drag.mousePosition.y;
                    _barGrab = y >= top && y <= top + length ? y - top : length * 0.5f;
                    // Applied on the press itself, so a press on the track jumps the thumb there
                    // at once.
                    scroll.y = BarScroll(view, content, y);

                    // Holding hotControl keeps the drag and release with the bar while the pointer
                    // wanders off it.
                    GUIUtility.hotControl = id;
                    _barHot = id;
                    _barView = view;

                    // A thumb pulled down the middle would otherwise start a finger scroll behind it.
                    _dragging = false;
                    _passedThreshold = false;
                    drag.Use();
                    break;

                case EventType.MouseDrag:
                    // Only the area the press landed in follows the pointer.
                    if (_barHot == 0 || GUIUtility.hotControl != _barHot || view != _barView) break;
                    scroll.y = BarScroll(view, content, drag.mousePosition.y);
                    drag.Use();
                    break;

                case EventType.MouseUp:
                    // No area check: the first area to see the release frees the grip.
                    if (_barHot == 0) break;
                    if (GUIUtility.hotControl == _barHot) GUIUtility.hotControl = 0;
                    _barHot = 0;
                    drag.Use();
                    break;
            }
            return scroll;
        }

        /// <summary>
        /// Length is view.height² / content.height, kept between min(MinThumb, view.height) and
        /// view.height; the Min keeps the floor under the ceiling in views shorter than MinThumb.
        /// Example: view 200, content 800 gives 50, and scroll 300 of range 600 puts the top 0.5 ×
        /// 150 = 75 below view.y. Content 4000 gives 10, raised to 24.
        /// </summary>
        static void Thumb(Rect view, Vector2 scroll, Rect content, out float top, out float length)
        {
            float range = Mathf.Max(0f, content.height - view.height);
            float track = view.height;
            length = Mathf.Clamp(track * view.height / Mathf.Max(1f, content.height),
                                 Mathf.Min(MinThumb, track), track);
            top = view.y + (range > 0f ? Mathf.Clamp01(scroll.y / range) : 0f) * (track - length);
        }

        /// <summary>Where the pointer puts the thumb, as the scroll that puts it there.</summary>
        static float BarScroll(Rect view, Rect content, float pointerY)
        {
            float range = Mathf.Max(0f, content.height - view.height);
            // Length does not depend on the scroll, so zero is passed.
            Thumb(view, Vector2.zero, content, out _, out float length);
            float travel = view.height - length;
            // The thumb fills the track, so there is nowhere to move it.
            if (travel <= 0f) return 0f;

            // Inverse of Thumb. With view.y 0, height 200, length 50 and grab 25, a pointer at 100
            // gives (100 − 25) / 150 = 0.5, scroll 300 of range 600.
            float n = Mathf.Clamp01((pointerY - _barGrab - view.y) / travel);
            return n * range;
        }

        // ===== The drag =====

        /// <summary>True while the current press has moved far enough to be a swipe rather than a
        /// click.</summary>
        public static bool Swiping => _dragging && _passedThreshold;

        /// <summary>Drops the current gesture and ignores presses until the next release.</summary>
        public static void Cancel()
        {
            _dragging = false;
            _passedThreshold = false;
            // Checked by DragBar, Swipe and End; cleared by the next release Swipe sees, or by
            // Resume.
            _suppressed = true;
        }

        /// <summary>Lifts the suppression Cancel set.</summary>
        public static void Resume() => _suppressed = false;

        static Vector2 Swipe(Rect view, Vector2 scroll, Rect content)
        {
            var current = Event.current;
            if (current == null) return scroll;
            float range = Mathf.Max(0f, content.height - view.height);
            float rangeX = Mathf.Max(0f, content.width - view.width);

            // type, not rawType: a press the bar already used reads as Used here, so it starts no
            // swipe.
            switch (current.type)
            {
                case EventType.MouseDown:
                    if (_suppressed) break;
                    // A press outside the view ends any drag this view had.
                    if (!view.Contains(current.mousePosition))
                    {
                        // Only the owning area drops the drag; presses outside other areas leave
                        // it alone.
                        if (view == _dragView) _dragging = false;
                        break;
                    }
                    _dragging = true;
                    _passedThreshold = false;
                    _startedAt = current.mousePosition;
                    _dragView = view;
                    break;

                case EventType.MouseDrag:
                    if (_suppressed || !_dragging || view != _dragView) break;

                    if (!_passedThreshold)
                    {
                        // Squared distance against 6 × 6 = 36, with no square root.
                        if ((current.mousePosition - _startedAt).sqrMagnitude < DragThreshold * DragThreshold)
                            break;
                        _passedThreshold = true;
                    }

                    // Movement made below the threshold is never applied; scrolling starts from
                    // this event's delta. Subtracting makes the content follow the finger.
                    scroll.y = Mathf.Clamp(scroll.y - current.delta.y, 0f, range);
                    scroll.x = Mathf.Clamp(scroll.x - current.delta.x, 0f, rangeX);
                    current.Use();
                    break;

                case EventType.MouseUp:
                    // Every area's Swipe sees the release, so the first one lifts Cancel and frees
                    // End's claim, whichever area owns the drag.
                    _suppressed = false;
                    if (_swipeHot != 0)
                    {
                        if (GUIUtility.hotControl == _swipeHot) GUIUtility.hotControl = 0;
                        _swipeHot = 0;
                    }
                    if (!_dragging || view != _dragView) break;
                    _dragging = false;

                    // Only a gesture is consumed: a press that never moved past the threshold is a
                    // click, and has to reach whatever it landed on.
                    if (_passedThreshold) current.Use();
                    _passedThreshold = false;
                    break;
            }
            return scroll;
        }
    }
}
