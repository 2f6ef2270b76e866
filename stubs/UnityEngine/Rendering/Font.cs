// Stand-in for the Unity engine: Font, a typeface by name (nothing is drawn with it).
namespace UnityEngine
{
    public sealed class Font : Object
    {
    }
}
