// Stand-in for the Unity engine: GameObject, a named node with a transform and components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Builds a named node whose component list starts with its Transform. It registers itself in
    /// PlayerLoop.GameObjects and reports activity changes and added MonoBehaviours to PlayerLoop.
    /// A component that needs a RectTransform gets the old Transform replaced in place, keeping its
    /// parent slot, children, rotation, scale and z, with the old one marked destroyed.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        bool m_ActiveSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            PlayerLoop.GameObjects.Add(this);
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            PlayerLoop.GameObjects.Add(this);
            foreach (Type type in components)
            {
                if (type == typeof(Transform) || type == typeof(RectTransform)) continue;
                AddComponent(type);
            }
        }

        public Transform transform { get { return m_Transform; } }

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf || m_Destroyed) return false;
                Transform parent = m_Transform.m_Parent;
                return parent == null || parent.m_GameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (activeInHierarchy != was) PlayerLoop.HierarchyActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            if (component.NeedsRectTransform && !(m_Transform is RectTransform)) SwapToRectTransform();
            component.m_GameObject = this;
            m_Components.Add(component);
            if (component is MonoBehaviour mb) PlayerLoop.BehaviourAdded(mb);
            return component;
        }

        void Attach(Transform transform)
        {
            transform.m_GameObject = this;
            m_Transform = transform;
            m_Components.Add(transform);
        }

        void SwapToRectTransform()
        {
            Transform old = m_Transform;
            var rect = new RectTransform();
            rect.m_GameObject = this;
            rect.m_LocalRotation = old.m_LocalRotation;
            rect.m_LocalScale = old.m_LocalScale;
            rect.m_LocalZ = old.m_LocalPosition.z;
            rect.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rect;
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = rect;
                rect.m_Children.Add(child);
            }
            old.m_Children.Clear();
            m_Components[m_Components.IndexOf(old)] = rect;
            m_Transform = rect;
            old.m_Destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T found) return found;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components)
            {
                if (!c.m_Destroyed && c is T t) found.Add(t);
            }
            foreach (Transform child in go.m_Transform.m_Children)
            {
                Collect(child.m_GameObject, includeInactive, found);
            }
        }

        // A GameObject named after the shape with a mesh, a renderer and a collider, as Unity's primitives come.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh.Primitive(type);
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Standard"));
            // Every shape gets a plain Collider here, whereas Unity adds a collider fitted to the
            // shape, such as a BoxCollider for a cube.
            go.AddComponent<Collider>();
            return go;
        }
    }
}
