// Stand-in for the Unity engine (TextMeshPro): the laid-out characters and links of a text.
namespace TMPro
{
    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public int linkCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    // A character's corners in the text's local space, and its line.
    public struct TMP_CharacterInfo
    {
        public int lineNumber;
        public UnityEngine.Vector3 bottomLeft;
        public UnityEngine.Vector3 topLeft;
        public UnityEngine.Vector3 topRight;
        public UnityEngine.Vector3 bottomRight;
    }

    public struct TMP_LinkInfo
    {
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
    }
}
