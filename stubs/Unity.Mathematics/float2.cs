// Stand-in for Unity.Mathematics' float2: a two-float value, read by index, converting to and from Vector2.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static readonly float2 zero = default;

        /// <summary>
        /// Get-only here; Unity's float2 indexer can also be assigned.
        /// </summary>
        public float this[int index]
        {
            get
            {
                if ((uint)index > 1)
                    throw new IndexOutOfRangeException($"Index {index} is out of range of a float2.");
                return index == 0 ? x : y;
            }
        }

        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

        public bool Equals(float2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is float2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"float2({x}f, {y}f)";
    }
}
