using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>
    /// Draws GUI with its pointer events withheld, so controls that sit under an overlay do not
    /// react to clicks meant for the overlay.
    /// </summary>
    public static class GuiShield
    {
        /// True for a pointer event a location-tested control can react to. Keyboard events
        /// deliberately pass through.
        public static bool IsMouse(EventType type)
        {
            return type == EventType.MouseDown
                || type == EventType.MouseUp
                || type == EventType.MouseDrag
                || type == EventType.ScrollWheel;
        }

        /// Draws <paramref name="draw"/>, and when <paramref name="shielded"/> and the current event
        /// is a pointer event, draws it with the event marked as ignored so no control reacts to it.
        /// The event's type is restored afterwards, so whatever is drawn next sees it unchanged.
        public static void Draw(bool shielded, System.Action draw)
        {
            if (draw == null) { return; }

            Event e = Event.current;
            // There is no current event outside OnGUI; then draw runs unshielded.
            if (!shielded || e == null || !IsMouse(e.type))
            {
                draw();
                return;
            }

            EventType saved = e.type;
            // Controls skip Ignore events, so nothing under the overlay hovers, clicks or scrolls.
            e.type = EventType.Ignore;
            draw();
            // The type is restored so the overlay drawn after still gets the real click.
            e.type = saved;
        }

        /// An invisible button over <paramref name="area"/> that takes any click inside it; true
        /// when it was clicked.
        public static bool EatOutside(Rect area)
        {
            // GUIStyle.none draws nothing, so the button is invisible but still consumes the
            // click.
            return GUI.Button(area, GUIContent.none, GUIStyle.none);
        }
    }
}
