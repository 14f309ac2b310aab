// Stand-in for Unity.Mathematics' noise: classic gradient (Perlin) noise over a float2, in about [-1, 1].
namespace Unity.Mathematics
{
    public static class noise
    {
        public static float cnoise(float2 p)
        {
            int ix = (int)math.floor(p.x);
            int iy = (int)math.floor(p.y);
            float fx = p.x - ix;
            float fy = p.y - iy;

            float n00 = Corner(ix, iy, fx, fy);
            float n10 = Corner(ix + 1, iy, fx - 1f, fy);
            float n01 = Corner(ix, iy + 1, fx, fy - 1f);
            float n11 = Corner(ix + 1, iy + 1, fx - 1f, fy - 1f);

            float u = Fade(fx);
            float v = Fade(fy);
            return 1.41421356f * math.lerp(math.lerp(n00, n10, u), math.lerp(n01, n11, u), v);
        }

        static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

        // dot of the corner's pseudo-random unit gradient with the offset from that corner
        static float Corner(int x, int y, float dx, float dy)
        {
            uint h = (uint)x * 0x8DA6B343u ^ (uint)y * 0xD8163841u;
            h ^= h >> 15;
            h *= 0x2C1B3C6Du;
            h ^= h >> 12;
            float angle = (h & 0xFFFFu) * (2f * math.PI / 65536f);
            return math.cos(angle) * dx + math.sin(angle) * dy;
        }
    }
}
