// Stand-in for Unity's Random: a seeded pseudo-random source for value.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random rng = new System.Random(0);

        /// <summary>A random number in [0, 1] (both ends included, as in Unity).</summary>
        public static float value => (float)(rng.Next(0, 16777217) / 16777216.0);
    }
}
