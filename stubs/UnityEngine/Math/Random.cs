// Stand-in for the Unity engine: Random, the engine's random numbers.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random Source = new System.Random();

        /// <summary>
        /// Unity's value can be 1.0, but this one is drawn from NextDouble, which stays below 1.
        /// </summary>
        public static float value { get { lock (Source) return (float)Source.NextDouble(); } }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (Source) return Source.Next(minInclusive, maxExclusive);
        }
    }
}
