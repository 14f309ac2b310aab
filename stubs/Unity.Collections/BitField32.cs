// Stand-in for Unity.Collections' BitField32: 32 flags kept in one uint.
using System;

namespace Unity.Collections
{
    [Serializable]
    public struct BitField32
    {
        public uint Value;

        public BitField32(uint initialValue) => Value = initialValue;

        public void Clear() => Value = 0u;

        public void SetBits(int pos, bool value)
        {
            // pos is not checked here; the shift keeps only its low five bits, so 33 acts as 1.
            uint mask = 1u << pos;
            Value = value ? Value | mask : Value & ~mask;
        }

        public bool IsSet(int pos) => (Value & (1u << pos)) != 0;

        public int CountBits() => System.Numerics.BitOperations.PopCount(Value);
    }
}
