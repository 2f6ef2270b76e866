// Stand-in for the Unity engine: TouchScreenKeyboard, the phone's on-screen keyboard. The host player is a
// desktop, so it is not supported and text comes through the GUI's own fields.
namespace UnityEngine
{
    public class TouchScreenKeyboard
    {
        public static bool isSupported { get { return false; } }
        public static bool isInPlaceEditingAllowed { get { return false; } }

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection, bool multiline, bool secure, bool alert, string textPlaceholder, int characterLimit)
        {
            return new TouchScreenKeyboard { text = text, active = true };
        }

        public string text { get; set; }
        public bool active { get; set; }
        public Status status { get { return active ? Status.Visible : Status.Done; } }

        public enum Status
        {
            Visible = 0,
            Done = 1
        }
    }

    public enum TouchScreenKeyboardType
    {
        Default = 0,
        NumberPad = 4
    }
}
