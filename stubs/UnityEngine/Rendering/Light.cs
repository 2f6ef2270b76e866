// Stand-in for the Unity engine: Light (held; nothing is lit).
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
    }

    public enum LightType
    {
        Directional = 1,
        Point = 2
    }
}
