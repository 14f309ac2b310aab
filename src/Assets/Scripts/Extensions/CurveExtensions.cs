using UnityEngine;

public static class AnimationCurveExtensions
{
    /// <summary>
    /// Returns the mean of divisions+1 evenly spaced samples over x in [0, 1], e.g. divisions 100
    /// samples x = 0, 0.01, … 1 and divides by 101.
    /// </summary>
    public static float GetArea(this AnimationCurve curve, float divisions = 100f)
    {
        float area = 0.0f;
        for (int i = 0; i <= divisions; ++i)
        {
            float x = i * (1.0f / divisions);
            
            // Calculate the area under the curve up till this point
            area += curve.Evaluate(x);
        }

        return area / (divisions + 1);
    }
}
