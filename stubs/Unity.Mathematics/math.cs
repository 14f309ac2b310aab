// Stand-in for Unity.Mathematics' math: the functions the game calls, computed for real.
using System;

namespace Unity.Mathematics
{
    public static partial class math
    {
        public const float PI = 3.14159265358979323846f;
        public const float TORADIANS = PI / 180f;

        /// <summary>
        /// Only a small subset of Unity's math is here: most of its functions, and most of their
        /// vector overloads, are absent.
        /// </summary>
        public static float min(float x, float y) => x < y ? x : y;
        public static float max(float x, float y) => x > y ? x : y;
        public static int min(int x, int y) => x < y ? x : y;
        public static int max(int x, int y) => x > y ? x : y;
        public static uint max(uint x, uint y) => x > y ? x : y;

        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));

        public static float abs(float x) => Math.Abs(x);
        public static int abs(int x) => Math.Abs(x);

        public static float sign(float x) => x > 0f ? 1f : x < 0f ? -1f : 0f;
        public static float floor(float x) => MathF.Floor(x);

        public static float sin(float x) => MathF.Sin(x);
        public static float cos(float x) => MathF.Cos(x);
        public static float log(float x) => MathF.Log(x);

        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float3 lerp(float3 x, float3 y, float s) => x + s * (y - x);

        public static float length(float3 x) => MathF.Sqrt(x.x * x.x + x.y * x.y + x.z * x.z);
        public static float distance(float3 x, float3 y) => length(y - x);
    }
}
