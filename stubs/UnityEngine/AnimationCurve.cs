// Stand-in for Unity's UnityEngine.AnimationCurve and Keyframe: keys serialized as Unity writes them (m_Curve: time, value, inSlope, outSlope), evaluated by Hermite interpolation.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct Keyframe
    {
        [SerializeField] internal float time;
        [SerializeField] internal float value;
        [SerializeField] internal float inSlope;
        [SerializeField] internal float outSlope;
    }

    [Serializable]
    public partial class AnimationCurve
    {
        // Kept in time order, as Unity keeps them.
        [SerializeField] Keyframe[] m_Curve = new Keyframe[0];

        // Clamped at both ends; between two keys, the cubic Hermite spline of their values and slopes.
        public float Evaluate(float time)
        {
            var keys = m_Curve ?? new Keyframe[0];
            if (keys.Length == 0)
                return 0f;
            if (time <= keys[0].time)
                return keys[0].value;
            var last = keys[keys.Length - 1];
            if (time >= last.time)
                return last.value;
            int i = 1;
            while (keys[i].time < time)
                i++;
            var a = keys[i - 1];
            var b = keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f)
                return b.value;
            if (float.IsInfinity(a.outSlope) || float.IsInfinity(b.inSlope))
                return a.value;
            float t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outSlope
                 + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inSlope;
        }
    }
}
