// Stand-in for Unity.Mathematics' Random: a seeded, deterministic xorshift generator kept in one uint.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct Random
    {
        public uint state;

        public Random(uint seed)
        {
            state = 0;
            InitState(seed);
        }

        public void InitState(uint seed)
        {
            // Zero becomes a fixed seed here; Unity's Random throws on a zero seed when its checks
            // are enabled.
            state = seed == 0 ? 0x6E624EB7u : seed;
            NextState();
        }

        /// <summary>
        /// Hashes differently from Unity's CreateFromIndex.
        /// </summary>
        public static Random CreateFromIndex(uint index)
        {
            // spread consecutive indices over the state space (an odd multiplier and a final mix)
            uint h = (index + 1u) * 0x9E3779B9u;
            h ^= h >> 16;
            h *= 0x85EBCA6Bu;
            h ^= h >> 13;
            return new Random(h);
        }

        uint NextState()
        {
            if (state == 0)
                state = 0x6E624EB7u;
            uint t = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return t;
        }

        public bool NextBool() => (NextState() & 1u) == 1u;

        public int NextInt(int min, int max)
        {
            if (max <= min)
                return min;
            uint range = (uint)(max - min);
            return (int)(min + (long)(((ulong)NextState() * range) >> 32));
        }

        public float NextFloat() => (NextState() >> 8) * (1f / 16777216f);
        public float NextFloat(float max) => NextFloat() * max;
        public float NextFloat(float min, float max) => min + NextFloat() * (max - min);
    }
}
