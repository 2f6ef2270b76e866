// Stand-in for the Unity engine: Application, facts about the running player. persistentDataPath is the
// MELBEDOR_DATA environment variable, or a folder "PlayerData" beside the host player.
using System;
using System.IO;

namespace UnityEngine
{
    public class Application
    {
        static string s_PersistentDataPath;
        internal static string s_Version = "1.0";

        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string path = Environment.GetEnvironmentVariable("MELBEDOR_DATA");
                    if (string.IsNullOrEmpty(path)) path = Path.Combine(AppContext.BaseDirectory, "PlayerData");
                    s_PersistentDataPath = Path.GetFullPath(path);
                    Directory.CreateDirectory(s_PersistentDataPath);
                }
                return s_PersistentDataPath;
            }
        }

        public static string version { get { return s_Version; } }

        public static bool isMobilePlatform { get { return false; } }

        // The host player's window never loses focus.
        public static bool isFocused { get { return true; } }

        public static bool runInBackground { get; set; }

        // Held; the host player keeps its own pace of about 30 frames a second.
        public static int targetFrameRate { get; set; } = -1;

        // No browser here: the address is written to the log.
        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
        }
    }
}
