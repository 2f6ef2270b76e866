// Stand-in for the Unity engine: Image, a sprite shown in a rectangle (held; nothing is drawn).
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public Vector4 raycastPadding { get; set; }

        internal override Vector4 RaycastInsets { get { return raycastPadding; } }

        public enum Type
        {
            Simple = 0,
            Sliced = 1
        }
    }
}
