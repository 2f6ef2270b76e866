// Stand-in for the Unity engine: PointerEventData, the pointer an event is about (the mouse, id -1; position
// in screen pixels with the origin at the bottom left).
namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        internal PointerEventData(EventSystem eventSystem)
        {
        }

        public InputButton button { get; internal set; }
        public int pointerId { get; internal set; } = -1;
        public Vector2 position { get; internal set; }

        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }
    }

    public struct RaycastResult
    {
        internal GameObject gameObject;
        internal int sortingOrder;
        internal int depth;
    }
}
