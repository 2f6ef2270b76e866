// Stand-in for the Unity engine: MeshFilter, the mesh a renderer shows.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
