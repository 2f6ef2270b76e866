// Stand-in for the Unity engine: RectTransform, a UI rectangle placed by anchors, pivot, size and position in its
// parent rectangle. A root overlay canvas's rectangle is the screen (bottom-left origin, y up) divided by its
// scale factor. Size changes reach OnRectTransformDimensionsChange on the components of the node.
namespace UnityEngine
{
    /// <summary>
    /// Works out size and local position on demand from the anchors, pivot, sizeDelta and the
    /// parent's rectangle, while a root canvas node takes its size and matrix from its Canvas.
    /// Setters that can change the size call SizeMayHaveChanged, which compares against the last
    /// size seen and passes any change down to the child nodes.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition = Vector2.zero;
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        internal float m_LocalZ;
        Vector2 m_LastSize = new Vector2(100f, 100f);

        internal RectTransform()
        {
        }

        public Vector2 anchorMin { get { return m_AnchorMin; } set { m_AnchorMin = value; SizeMayHaveChanged(); } }
        public Vector2 anchorMax { get { return m_AnchorMax; } set { m_AnchorMax = value; SizeMayHaveChanged(); } }
        public Vector2 anchoredPosition { get { return m_AnchoredPosition; } set { m_AnchoredPosition = value; } }
        public Vector2 sizeDelta { get { return m_SizeDelta; } set { m_SizeDelta = value; SizeMayHaveChanged(); } }
        public Vector2 pivot { get { return m_Pivot; } set { m_Pivot = value; } }

        public Vector2 offsetMin
        {
            get { return m_AnchoredPosition - Vector2Scale(m_SizeDelta, m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2Scale(offset, Vector2.one - m_Pivot);
                SizeMayHaveChanged();
            }
        }

        public Vector2 offsetMax
        {
            get { return m_AnchoredPosition + Vector2Scale(m_SizeDelta, Vector2.one - m_Pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2Scale(offset, m_Pivot);
                SizeMayHaveChanged();
            }
        }

        // The rectangle in this node's own space, the pivot at the origin.
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                Vector2 pivot = RootCanvas() != null ? new Vector2(0.5f, 0.5f) : m_Pivot;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space (screen pixels under an overlay canvas).
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null array or one shorter than four throws here, whereas Unity logs an error and
            // leaves the array unfilled.
            Rect r = rect;
            Matrix4x4 m = localToWorldMatrix;
            fourCornersArray[0] = m.MultiplyPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = m.MultiplyPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = m.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = m.MultiplyPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        static Vector2 Vector2Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }

        // The canvas this node drives as a root overlay canvas, or null.
        internal Canvas RootCanvas()
        {
            if (m_Parent is RectTransform || m_GameObject == null) return null;
            return m_GameObject.GetComponent<Canvas>();
        }

        internal Vector2 Size()
        {
            Canvas canvas = RootCanvas();
            if (canvas != null) return canvas.SizeInCanvasUnits;
            Vector2 parentSize = m_Parent is RectTransform p ? p.Size() : Vector2.zero;
            return Vector2Scale(parentSize, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
        }

        Vector2 AnchorReference()
        {
            if (!(m_Parent is RectTransform p)) return Vector2.zero;
            Rect parentRect = p.rect;
            Vector2 anchor = new Vector2(
                m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x,
                m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y);
            return parentRect.position + Vector2Scale(parentRect.size, anchor);
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 at = AnchorReference() + m_AnchoredPosition;
            return new Vector3(at.x, at.y, m_LocalZ);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            m_AnchoredPosition = new Vector2(value.x, value.y) - AnchorReference();
            m_LocalZ = value.z;
        }

        internal override Matrix4x4 localToWorldMatrix
        {
            get
            {
                Canvas canvas = RootCanvas();
                if (canvas != null) return canvas.ScreenMatrix;
                return base.localToWorldMatrix;
            }
        }

        internal override void ParentChanged() { SizeMayHaveChanged(); }

        // Tells the components of every node whose size changed, from this one down.
        internal void SizeMayHaveChanged()
        {
            Vector2 size = Size();
            if (size.x == m_LastSize.x && size.y == m_LastSize.y) return;
            m_LastSize = size;
            if (m_GameObject != null && m_GameObject.activeInHierarchy)
            {
                foreach (Component c in m_GameObject.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) PlayerLoop.Send(mb, Messages.OnRectTransformDimensionsChange);
                }
            }
            foreach (Transform child in m_Children.ToArray())
            {
                if (child is RectTransform rt) rt.SizeMayHaveChanged();
            }
        }
    }
}
