// Stand-in for the Unity engine: RectMask2D. What lies outside its rectangle is hidden and takes no clicks.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        internal override bool NeedsRectTransform { get { return true; } }

        bool ICanvasRaycastFilter.IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            return UguiScene.ScreenRect((RectTransform)transform, Vector4.zero).Contains(sp);
        }
    }
}
