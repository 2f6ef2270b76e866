// Stand-in for the Unity engine: TextEditor, the text and caret of a text field (GUIUtility.GetStateObject
// hands out the one of a field's control id).

namespace UnityEngine
{
    public class TextEditor
    {
        internal string text = "";
        internal int cursorIndex;

        public void MoveTextEnd() { cursorIndex = text.Length; }

        internal void Sync(string value)
        {
            if (text == value) return;
            text = value;
            if (cursorIndex > text.Length) cursorIndex = text.Length;
        }

        // Applies one key; false when the key is not one a one-line field takes.
        internal bool HandleKey(Event e, int maxLength)
        {
            switch (e.keyCode)
            {
                case KeyCode.Backspace:
                    if (cursorIndex > 0)
                    {
                        text = text.Remove(cursorIndex - 1, 1);
                        cursorIndex--;
                    }
                    return true;
                case KeyCode.Delete:
                    if (cursorIndex < text.Length) text = text.Remove(cursorIndex, 1);
                    return true;
                case KeyCode.LeftArrow:
                    if (cursorIndex > 0) cursorIndex--;
                    return true;
                case KeyCode.RightArrow:
                    if (cursorIndex < text.Length) cursorIndex++;
                    return true;
                case KeyCode.Home:
                    cursorIndex = 0;
                    return true;
                case KeyCode.End:
                    cursorIndex = text.Length;
                    return true;
            }
            char c = e.character;
            if (c == '\0' || char.IsControl(c)) return false;
            if (maxLength < 0 || text.Length < maxLength)
            {
                text = text.Insert(cursorIndex, c.ToString());
                cursorIndex++;
            }
            return true;
        }
    }
}
