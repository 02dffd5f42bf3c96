// Stand-in for UnityEngine's Random: a seeded xorshift128 generator (InitState reseeds it).
namespace UnityEngine;

public static class Random
{
    private static uint s_x, s_y, s_z, s_w;

    static Random() { InitState(Environment.TickCount); }

    public static void InitState(int seed)
    {
        s_x = (uint)seed;
        s_y = s_x * 1812433253u + 1u;
        s_z = s_y * 1812433253u + 1u;
        s_w = s_z * 1812433253u + 1u;
    }

    private static uint Next()
    {
        uint t = s_x ^ (s_x << 11);
        s_x = s_y; s_y = s_z; s_z = s_w;
        s_w = s_w ^ (s_w >> 19) ^ t ^ (t >> 8);
        return s_w;
    }

    // In [0, 1], both ends included.
    public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;

    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

    public static int Range(int minInclusive, int maxExclusive)
    {
        // When maxExclusive is below minInclusive, this stub returns minInclusive, whereas Unity
        // swaps the two bounds.
        if (maxExclusive <= minInclusive) return minInclusive;
        return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
    }

    public static Vector3 insideUnitSphere
    {
        get
        {
            while (true)
            {
                var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                if (v.sqrMagnitude <= 1f) return v;
            }
        }
    }

    public static Vector3 onUnitSphere
    {
        get
        {
            while (true)
            {
                var v = insideUnitSphere;
                if (v.sqrMagnitude > 1e-6f) return v.normalized;
            }
        }
    }

    public static Vector2 insideUnitCircle
    {
        get
        {
            while (true)
            {
                var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                if (v.x * v.x + v.y * v.y <= 1f) return v;
            }
        }
    }

    public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
}
