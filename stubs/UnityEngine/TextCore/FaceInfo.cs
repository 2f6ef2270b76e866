// Stand-in for the Unity engine: a font face's facts (its family name) and the glyph rendering modes.
namespace UnityEngine.TextCore
{
    public class FaceInfo
    {
        public string familyName { get; set; } = "";
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode
    {
        SDFAA = 4165
    }
}
