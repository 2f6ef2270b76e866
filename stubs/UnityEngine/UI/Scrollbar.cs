// Stand-in for the Unity engine: Scrollbar (held: its direction and handle).
namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }

        public enum Direction
        {
            BottomToTop = 2
        }
    }
}
