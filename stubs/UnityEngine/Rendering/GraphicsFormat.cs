// Stand-in for the Unity engine: GraphicsFormat, the pixel layout EncodeArrayToPNG is told about.
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        R8G8B8A8_UNorm = 8
    }
}
