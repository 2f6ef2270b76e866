// Stand-in for the Unity engine: Object, the base of everything the engine owns. A destroyed Object compares
// equal to null and reads false as a bool, as Unity's does.
using System;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_Destroyed;
        string m_Name = "";

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() { return m_Name; }
        internal virtual void SetName(string value) { m_Name = value ?? ""; }

        // Destruction waits for the end of the current step of the frame, as Unity's does.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            PlayerLoop.QueueDestroy(obj);
        }

        // Nothing here unloads scenes, so every object already outlives a load.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        // The first live component of the type on an active GameObject, or null.
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (GameObject go in PlayerLoop.GameObjects.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components)
                {
                    if (!c.m_Destroyed && c is T found) return found;
                }
            }
            return null;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var copy = (T)original.CloneObject();
            copy.m_Destroyed = false;
            copy.m_Name = original.name + "(Clone)";
            return copy;
        }

        internal virtual Object CloneObject() { return (Object)MemberwiseClone(); }

        internal static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists) { return !IsNull(exists); }

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }

        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        public override string ToString() { return IsNull(this) ? "null" : name + " (" + GetType().FullName + ")"; }
    }
}
