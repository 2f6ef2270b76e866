// Stand-in for the Unity engine: Time, the frame clock. The host player runs the frames in real time.
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>
    /// Each BeginFrame call reads a Stopwatch and advances all clocks. The first frame takes a
    /// fixed 0.02 s step. deltaTime is the capped step times timeScale, while the unscaled values
    /// take the raw step.
    /// </summary>
    public class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        static double s_LastFrameAt = -1;
        internal static int s_FrameCount;
        static float s_Time;
        static float s_UnscaledTime;
        static float s_DeltaTime;
        static float s_UnscaledDeltaTime;
        static float s_TimeScale = 1f;

        public static float time { get { return s_Time; } }
        public static float unscaledTime { get { return s_UnscaledTime; } }
        public static float deltaTime { get { return s_DeltaTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        public static int frameCount { get { return s_FrameCount; } }
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = value < 0f ? 0f : value; }
        }

        internal static void BeginFrame()
        {
            double now = Clock.Elapsed.TotalSeconds;
            float step = s_LastFrameAt < 0 ? 0.02f : (float)(now - s_LastFrameAt);
            s_LastFrameAt = now;
            s_FrameCount++;
            s_UnscaledDeltaTime = step;
            // deltaTime is capped as Unity's maximumDeltaTime (1/3 s) caps it.
            s_DeltaTime = (step > 0.33333334f ? 0.33333334f : step) * s_TimeScale;
            s_UnscaledTime += step;
            s_Time += s_DeltaTime;
        }
    }
}
