// Stand-in for the Unity engine: Debug, the log. Lines go to standard error so standard output stays the
// host player's own.
using System;

namespace UnityEngine
{
    public class Debug
    {
        static readonly object Gate = new object();

        public static void Log(object message) { Write("Log", message); }
        public static void LogWarning(object message) { Write("Warning", message); }
        public static void LogError(object message) { Write("Error", message); }

        internal static void LogException(Exception exception)
        {
            Write("Exception", exception.GetType().Name + ": " + exception.Message + Environment.NewLine + exception.StackTrace);
        }

        static void Write(string level, object message)
        {
            lock (Gate)
            {
                Console.Error.WriteLine("[" + level + "] " + (message != null ? message.ToString() : "Null"));
            }
        }
    }
}
