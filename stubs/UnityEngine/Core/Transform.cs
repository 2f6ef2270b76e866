// Stand-in for the Unity engine: Transform, a node's position, rotation and scale in its parent's space, and
// the parent/child hierarchy.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        internal Transform()
        {
        }

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public int childCount { get { return m_Children.Count; } }

        public Transform GetChild(int index) { return m_Children[index]; }

        // A direct child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in at.m_Children)
                {
                    if (!child.m_Destroyed && child.name == part) { next = child; break; }
                }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        public void SetAsLastSibling()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            for (Transform t = parent; t != null; t = t.m_Parent)
            {
                if (t == this) return;
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = m_GameObject.activeInHierarchy;

            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent != null) parent.m_Children.Add(this);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            if (m_GameObject.activeInHierarchy != wasActive) PlayerLoop.HierarchyActiveChanged(m_GameObject, !wasActive);
            ParentChanged();
        }

        static float Divide(float a, float b) { return b == 0f ? a : a / b; }

        internal virtual void ParentChanged()
        {
        }

        internal virtual Vector3 GetLocalPosition() { return m_LocalPosition; }
        internal virtual void SetLocalPosition(Vector3 value) { m_LocalPosition = value; }

        internal virtual Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(GetLocalPosition(), m_LocalRotation, m_LocalScale);
                return m_Parent != null ? m_Parent.localToWorldMatrix * local : local;
            }
        }

        /// <summary>
        /// Here lossyScale is internal and is only the product of the local scales up the parent
        /// chain, with rotation ignored. Unity's lossyScale is public and is taken from the world
        /// matrix, so rotated parents skew it. SetParent keeps world scale through this same
        /// product.
        /// </summary>
        internal Vector3 lossyScale
        {
            get
            {
                Vector3 parentScale = m_Parent != null ? m_Parent.lossyScale : Vector3.one;
                return Vector3.Scale(parentScale, m_LocalScale);
            }
        }

        public Vector3 localPosition
        {
            get { return GetLocalPosition(); }
            set { SetLocalPosition(value); }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = value.Normalized(); }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; }
        }

        public Vector3 position
        {
            get { return localToWorldMatrix.MultiplyPoint(Vector3.zero); }
            set
            {
                if (m_Parent == null) SetLocalPosition(value);
                else SetLocalPosition(m_Parent.localToWorldMatrix.inverse.MultiplyPoint(value));
            }
        }

        public Quaternion rotation
        {
            get { return m_Parent != null ? Quaternion.Multiply(m_Parent.rotation, m_LocalRotation) : m_LocalRotation; }
            set { m_LocalRotation = (m_Parent != null ? Quaternion.Multiply(m_Parent.rotation.Inverse(), value) : value).Normalized(); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 position) { return localToWorldMatrix.MultiplyPoint(position); }
    }
}
