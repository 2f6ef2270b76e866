// Stand-in for the Unity engine: SystemInfo, facts about the machine. There is no graphics device here.
using System;

namespace UnityEngine
{
    public enum DeviceType
    {
        Unknown = 0,
        Handheld = 1,
        Desktop = 3
    }

    public sealed class SystemInfo
    {
        public static DeviceType deviceType { get { return DeviceType.Desktop; } }
        public static string graphicsDeviceName { get { return "Null Device"; } }
        public static int graphicsDeviceVendorID { get { return 0; } }
        public static int processorCount { get { return Environment.ProcessorCount; } }
    }
}
