// Stand-in for the Unity engine: GUIContent, what a control shows (its text here).
namespace UnityEngine
{
    public class GUIContent
    {
        static readonly GUIContent s_None = new GUIContent("");

        public GUIContent()
        {
            text = "";
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public static GUIContent none { get { return s_None; } }

        public string text { get; set; }
    }
}
