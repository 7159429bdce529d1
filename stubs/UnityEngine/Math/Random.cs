// Stand-in for Unity's Random: a seeded pseudo-random source for value and Range.
namespace UnityEngine
{
    public static class Random
    {
        static System.Random rng = new System.Random(0);

        public static void InitState(int seed) => rng = new System.Random(seed);

        /// <summary>A random number in [0, 1] (both ends included, as in Unity).</summary>
        public static float value => (float)(rng.Next(0, 16777217) / 16777216.0);

        /// <summary>A random float in [min, max].</summary>
        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>A random int in [min, max) (max excluded); min when max &lt;= min.</summary>
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;
    }
}
