// Stand-in for the Unity engine: Vector4, four floats (used for paddings and borders).
using System;

namespace UnityEngine
{
    public struct Vector4 : IEquatable<Vector4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Vector4 zero { get { return new Vector4(0f, 0f, 0f, 0f); } }

        public bool Equals(Vector4 other) { return x == other.x && y == other.y && z == other.z && w == other.w; }
        public override bool Equals(object other) { return other is Vector4 v && Equals(v); }
        /// <summary>
        /// HashCode.Combine is seeded per process, so these hashes differ from Unity's fixed
        /// formula and from one run to the next.
        /// </summary>
        public override int GetHashCode() { return HashCode.Combine(x, y, z, w); }
    }
}
