// Stand-in for the Unity engine: Canvas, the root of a uGUI tree. A screen-space overlay canvas covers the
// screen; its units are screen pixels divided by scaleFactor.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        float m_ScaleFactor = 1f;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }

        public float scaleFactor
        {
            get { return m_ScaleFactor; }
            set
            {
                m_ScaleFactor = value <= 0f ? 1f : value;
                if (transform is RectTransform rt) rt.SizeMayHaveChanged();
            }
        }

        internal override bool NeedsRectTransform { get { return true; } }

        internal Vector2 SizeInCanvasUnits { get { return new Vector2(Screen.width / m_ScaleFactor, Screen.height / m_ScaleFactor); } }

        internal Matrix4x4 ScreenMatrix
        {
            get
            {
                return Matrix4x4.Translate(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f))
                    * Matrix4x4.Scale(new Vector3(m_ScaleFactor, m_ScaleFactor, 1f));
            }
        }
    }

    public enum RenderMode
    {
        /// <summary>
        /// Only the overlay mode exists here; Unity also has ScreenSpaceCamera and WorldSpace.
        /// </summary>
        ScreenSpaceOverlay = 0
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public sealed class RectTransformUtility
    {
        // The screen point (bottom-left origin) in the rectangle's own space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // This stub ignores cam and always returns true. Unity casts a ray through cam (or
            // uses the screen point directly when cam is null) and can return false when that ray
            // misses the rectangle's plane.
            Vector3 local = rect.localToWorldMatrix.inverse.MultiplyPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public sealed class SortingGroup : Behaviour
    {
    }
}
