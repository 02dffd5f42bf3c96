// Stand-in for the game's time and random helpers: MyTime (the game's pause and time scale over
// Unity's Time.timeScale), MyRandom (the shared random stream the spawning steps draw from) and
// ConsistentRandom (a seeded generator that gives the same sequence on every platform).
using UnityEngine;

namespace Assets.Scripts.Utility
{
    public static class MyTime
    {
        private static float s_timeScale = 1f;

        public static bool paused { get; private set; }

        // The game's own speed; Unity's scale follows it while the game is not paused.
        public static float timeScale
        {
            get => s_timeScale;
            set
            {
                s_timeScale = value;
                if (!paused) Time.timeScale = value;
            }
        }

        public static void Pause()
        {
            paused = true;
            Time.timeScale = 0f;
        }

        public static void Unpause()
        {
            paused = false;
            Time.timeScale = s_timeScale;
        }
    }
}

namespace Utility
{
    // A small deterministic generator (xorshift over a splitmix seed), so one seed gives one
    // sequence regardless of the runtime's own Random.
    public class ConsistentRandom
    {
        private ulong _state;

        public ConsistentRandom() : this(Environment.TickCount) { }

        public ConsistentRandom(int seed)
        {
            ulong z = (ulong)(uint)seed + 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            _state = (z ^ (z >> 31)) | 1UL;
        }

        private ulong NextBits()
        {
            _state ^= _state << 13;
            _state ^= _state >> 7;
            _state ^= _state << 17;
            return _state;
        }

        public int Next() => (int)(NextBits() >> 33);

        public int Next(int maxValue) => maxValue <= 0 ? 0 : (int)(NextDouble() * maxValue);

        public int Next(int minValue, int maxValue) => maxValue <= minValue ? minValue : minValue + Next(maxValue - minValue);

        public double NextDouble() => (NextBits() >> 11) * (1.0 / (1UL << 53));

        public float NextFloat() => (float)NextDouble();

        public float Range(float min, float max) => min + (max - min) * NextFloat();
    }

    public static class MyRandom
    {
        public static ConsistentRandom random = new ConsistentRandom();

        public static int Range(int min, int max) => random.Next(min, max);

        public static float Range(float min, float max) => random.Range(min, max);

        public static float Value() => random.NextFloat();
    }
}
