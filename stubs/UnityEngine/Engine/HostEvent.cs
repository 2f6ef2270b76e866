// Stand-in for the Unity engine: one input event handed over by the host player for the coming frame
// (GUI coordinates: origin top-left).
namespace UnityEngine
{
    internal sealed class HostEvent
    {
        internal EventType type;
        internal Vector2 position;
        internal Vector2 delta;
        internal int button;
        internal KeyCode keyCode;
        internal char character;
    }
}
