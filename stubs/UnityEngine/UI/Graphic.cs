// Stand-in for the Unity engine: Graphic, a uGUI element that would be drawn. It holds its colour and whether
// it takes raycasts (the EventSystem's hit test); nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white;
        bool m_RaycastTarget = true;

        public virtual Color color { get { return m_Color; } set { m_Color = value; } }
        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }

        public RectTransform rectTransform { get { return (RectTransform)transform; } }

        internal override bool NeedsRectTransform { get { return true; } }

        // Left, bottom, right, top insets of the hit rectangle (negative grows it).
        internal virtual Vector4 RaycastInsets { get { return Vector4.zero; } }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }
}
