using UnityEngine;

namespace Melbedor.Client.View.Framework
{
    /// <summary>
    /// Where the typing caret goes, as a decision kept across passes instead of a timing assumption.
    ///
    /// The wanted field is armed with <c>GUI.FocusControl</c> on every Layout pass until the named
    /// control reports that it has focus; then the caret is moved to the end of its text and the
    /// request is dropped. Tab and Shift+Tab cycle through the fields in the order given.
    /// </summary>
    public sealed class FieldFocus
    {
        private readonly string[] _order;
        private string _wanted = "";   // What should own the caret on the next pass; "" when nothing should.
        private string _settling = "";

        public FieldFocus(params string[] order)
        {
            _order = order ?? new string[0];
            // The first field is wanted from the start; an empty order wants nothing.
            if (_order.Length > 0) { _wanted = _order[0]; }
        }

        /// Restart at the first field: what opening the form means.
        public void Reset()
        {
            if (_order.Length > 0) { _wanted = _order[0]; }
            _settling = "";
        }

        /// Move the caret to the named field from now on until something else asks.
        public void Want(string field)
        {
            _wanted = field ?? "";
            _settling = "";
        }

        /// Start of the form: handle Tab, then arm the wanted field on a Layout pass.
        public void Begin()
        {
            // Tab is handled first because it arrives on KeyDown, not Layout. The field it picks
            // is armed on the next Layout pass.
            HandleTab();
            if (_wanted.Length == 0) { return; }
            // FocusControl is only issued on Layout passes.
            if (Event.current.type != EventType.Layout) { return; }

            GUI.FocusControl(_wanted);
            _settling = _wanted;
        }

        /// End of the form: on a Layout pass where the armed control has focus, release the request.
        public void End()
        {
            if (_settling.Length == 0) { return; }
            if (Event.current.type != EventType.Layout) { return; }
            // The focused control is compared by name with what Begin armed.
            if (GUI.GetNameOfFocusedControl() != _settling)
            {
                // Not in yet: Begin arms it again on the next Layout pass.
                return;
            }

            // Rest the caret at the end of what is already typed.
            TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
            if (editor != null) { editor.MoveTextEnd(); }

            _settling = "";
            _wanted = "";   // The move is done; the next one is a fresh request.
        }

        /// Tab cycles the fields, Shift+Tab backwards. The cycle starts at the first field from
        /// any current focus, including none.
        ///
        /// Read off <c>KeyDown</c> and consumed with <c>Use()</c> so Unity's own insertion of a
        /// Tab character into a text field never happens.
        private void HandleTab()
        {
            Event e = Event.current;
            if (e.type != EventType.KeyDown || e.keyCode != KeyCode.Tab) { return; }
            if (_order.Length == 0) { return; }

            string focused = GUI.GetNameOfFocusedControl();
            int at = 0;
            for (int i = 0; i < _order.Length; i++)
            {
                if (_order[i] == focused) { at = i; break; }   // Unfocused reads as 0.
            }

            // Adding Length − 1 steps back one field. With 3 fields and the third focused, Tab
            // gives the first ((2 + 1) % 3) and Shift+Tab the second ((2 + 2) % 3).
            int direction = e.shift ? _order.Length - 1 : 1;
            _wanted = _order[(at + direction) % _order.Length];
            e.Use();
        }
    }
}
