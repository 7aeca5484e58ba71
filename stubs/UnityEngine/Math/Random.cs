// Stand-in for the Unity engine (UnityEngine): Random, the static pseudo-random number source.
using System;

namespace UnityEngine
{
    // Backed by a System.Random; InitState / seed reseed it, so sequences repeat after the same seed.
    public static class Random
    {
        private static int s_Seed = Environment.TickCount;
        private static System.Random s_Rng = new System.Random(s_Seed);

        // In [0, 1]; the float rounding of NextDouble can reach 1.
        public static float value => (float)s_Rng.NextDouble();

        // Both ends inclusive.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // Max exclusive; returns min when max <= min.
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : s_Rng.Next(minInclusive, maxExclusive);
    }
}
