// Stand-in for the Unity engine: the static random number source, seedable with InitState.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_Random = new System.Random();

        /// <summary>Reseeds the generator so that the following numbers repeat from run to run.</summary>
        public static void InitState(int seed)
        {
            s_Random = new System.Random(seed);
        }

        /// <summary>A float in 0..1.</summary>
        public static float value => (float)s_Random.NextDouble();

        /// <summary>A float between min and max (both included).</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        /// <summary>An int from min up to max, max excluded; min when they are equal.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive > minInclusive)
            {
                return s_Random.Next(minInclusive, maxExclusive);
            }
            if (maxExclusive < minInclusive)
            {
                return s_Random.Next(maxExclusive + 1, minInclusive + 1);
            }
            return minInclusive;
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    Vector2 p = new Vector2(value * 2f - 1f, value * 2f - 1f);
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f);
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }
    }
}
