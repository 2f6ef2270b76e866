// Stand-in for the Unity engine: QualitySettings, held values only.
namespace UnityEngine
{
    public sealed class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
