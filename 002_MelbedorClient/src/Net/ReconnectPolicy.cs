using System;
using Melbedor.Shared.Localization;

namespace Melbedor.Client.Net
{
    /// <summary>
    /// How long the client waits, and how many times it tries, before it gives up on a silent
    /// server.
    /// </summary>
    public static class ReconnectPolicy
    {
        /// <summary>
        /// Default grace, in seconds.
        /// </summary>
        public const float DefaultGraceSeconds=45f;

        /// <summary>
        /// First retry waits this long.
        /// </summary>
        public const float FirstDelay=0.5f;

        /// <summary>
        /// Waits grow linearly and stop here.
        /// </summary>
        public const float MaxDelay=10f;

        /// <summary>
        /// Never fewer attempts than this, whatever the grace is.
        /// </summary>
        public const int MinAttempts=3;

        /// <summary>
        /// Never more than this either.
        /// </summary>
        public const int MaxAttempts=12;

        /// <summary>
        /// Seconds to wait before attempt `attempt` (0-based). Linear growth, capped.
        /// </summary>
        public static float DelayBefore(int attempt)
        {
            // Attempt 0 waits 0.5 s, then 2, 4, 6, 8 s; from attempt 5 on every wait is the 10 s
            // cap.
            if(attempt<=0)
                return FirstDelay;
            return Math.Min(2f*attempt,MaxDelay);
        }

        /// <summary>
        /// The fewest attempts whose waits reach `graceSeconds`, clamped to
        /// [`MinAttempts`, `MaxAttempts`].
        /// </summary>
        public static int AttemptsToCover(float graceSeconds)
        {
            // For the default 45 s, the waits run 0.5+2+4+6+8+10+10+10 = 50.5 s, giving 8
            // attempts. A zero grace still yields `MinAttempts`, and 12 attempts cover at most
            // 90.5 s.
            float spent=0f;
            int attempts=0;
            while(attempts<MaxAttempts)
            {
                spent+=DelayBefore(attempts);
                attempts++;
                if(spent>=graceSeconds)
                    break;
            }
            return Math.Max(MinAttempts,attempts);
        }

        /// <summary>
        /// The wall time the backoff itself spends across `attempts` attempts.
        /// </summary>
        public static float WindowFor(int attempts)
        {
            // Zero or negative attempts spend 0 s.
            float spent=0f;
            for(int i=0;i<attempts;i++)
                spent+=DelayBefore(i);
            return spent;
        }

        /// <summary>
        /// The HUD line shown while retrying.
        /// </summary>
        public static string Describe(int attempt,int attempts,float secondsUntilNext)
        {
            // Half a second or less would print as a countdown near 0, so the line switches to
            // "reconnecting".
            if(secondsUntilNext>0.5f)
                return string.Format(
                    Loc.T("Mất kết nối — thử lại sau {0:F0} giây (lần {1}/{2})"),
                    secondsUntilNext,
                    attempt,
                    attempts);
            return string.Format(
                Loc.T("Mất kết nối — đang nối lại (lần {0}/{1})"),
                attempt,
                attempts);
        }
    }
}
