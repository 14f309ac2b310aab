/*
 * Quadratic Bézier curve from start to end that bends toward ctrl; InterpolateOutQuad eases t
 * before evaluating, and Lerp ignores ctrl.
 */
using Unity.Mathematics;

public struct BezierCurve
{
    public float3 start;
    public float3 end;
    public float3 ctrl;

    public float3 Interpolate(float t)
    {
        float oneMinusT = 1f - t;
        return oneMinusT * oneMinusT * start + 2f * oneMinusT * t * ctrl + t * t * end;
    }

    public float3 InterpolateOutQuad(float t)
    {
        // OutQuad slows the motion near the end: t = 0.5 becomes 0.75.
        var newT = Easing.OutQuad(t, 0.0f, 1.0f);
        
        float oneMinusT = 1f - newT;
        return oneMinusT * oneMinusT * start + 2f * oneMinusT * newT * ctrl + newT * newT * end;
    }
    
    public float3 Lerp(float t)
    {
        return math.lerp(start, end, t);
    }
}
