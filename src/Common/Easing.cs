/*
 * Maps progress t onto a value from a to b, with t expected to run from 0 to 1 and not clamped.
 * The In variants start slowly and the Out variants end slowly; for example, OutQuad(0.5, 0, 1) =
 * 1 - 0.25 = 0.75.
 */
using Unity.Mathematics;
using UnityEngine;

public static class Easing
{
    // Cubic
    public static float InCubic(float t, float a, float b)
    {
        return a + (b - a) * t * t * t;
    }
    
    public static float OutCubic(float t, float a, float b)
    {
        return a + (b - a) * (1.0f - (1.0f - t) * (1.0f - t) * (1.0f - t));
    }
    
    // Quad
    public static float InQuad(float t, float a, float b)
    {
        return a + (b - a) * t * t;
    }
    
    public static float OutQuad(float t, float a, float b)
    {
        return a + (b - a) * (1.0f - (1.0f - t) * (1.0f - t));
    }
    
    // Sine
    public static float InSine(float t, float a, float b)
    {
        // This uses a quarter cosine: t = 1 gives cos(π/2) = 0, so the result is b.
        return a + (b - a) * (1.0f - math.cos(t*math.PI/2));
    }
}
