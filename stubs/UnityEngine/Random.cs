// Stand-in for the Unity engine: UnityEngine.Random, the engine's shared random source.
namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        // Integer range: min inclusive, max exclusive; min when the two are equal.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            return minInclusive < maxExclusive
                ? random.Next(minInclusive, maxExclusive)
                : random.Next(maxExclusive, minInclusive);
        }
    }
}
