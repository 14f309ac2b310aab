// Stand-in for Unity.Burst.Intrinsics and Unity.Burst.CompilerServices: the namespaces the game imports; a 128-bit value and a compiler hint marker.
using System;

namespace Unity.Burst.Intrinsics
{
    public struct v128
    {
        public ulong ULong0;
        public ulong ULong1;
    }
}

namespace Unity.Burst.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    public class SkipLocalsInitAttribute : Attribute
    {
    }
}
