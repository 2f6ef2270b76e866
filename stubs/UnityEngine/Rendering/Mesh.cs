// Stand-in for the Unity engine: Mesh, vertices and triangles (held, with their bounds; nothing is drawn).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        internal Bounds m_Bounds;

        public Mesh()
        {
        }

        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        /// <summary>
        /// Assigning triangles leaves the bounds unchanged in this stub, while Unity recalculates
        /// them on that assignment. Call RecalculateBounds here instead.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];

        public void RecalculateBounds()
        {
            Vector3[] v = vertices;
            if (v.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 lo = v[0], hi = v[0];
            foreach (Vector3 p in v)
            {
                lo = new Vector3(Math.Min(lo.x, p.x), Math.Min(lo.y, p.y), Math.Min(lo.z, p.z));
                hi = new Vector3(Math.Max(hi.x, p.x), Math.Max(hi.y, p.y), Math.Max(hi.z, p.z));
            }
            m_Bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        /// <summary>
        /// This is empty in the stub. Unity's version computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { }

        // The built-in shapes' sizes: a 10x10 plane, a 1x1 quad, unit cube, 1x2x1 capsule and cylinder.
        internal static Mesh Primitive(PrimitiveType type)
        {
            Vector3 size;
            switch (type)
            {
                case PrimitiveType.Plane: size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: size = new Vector3(1f, 1f, 0f); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: size = new Vector3(1f, 2f, 1f); break;
                default: size = Vector3.one; break;
            }
            return new Mesh { name = type.ToString(), m_Bounds = new Bounds(Vector3.zero, size) };
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }
}
