// Stand-in for the Unity engine: Component, something attached to a GameObject.
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject != null ? m_GameObject.transform : null; } }

        internal override string GetName() { return m_GameObject != null ? m_GameObject.name : base.GetName(); }

        internal override void SetName(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
            else base.SetName(value);
        }

        // UI components live on a RectTransform; adding one to a plain Transform swaps it, as Unity's
        // required-component rule does.
        internal virtual bool NeedsRectTransform { get { return false; } }
    }
}
