// Stand-in for Unity.Burst's attributes: markers that Burst would read; here the code runs as plain C#.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public class BurstCompileAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Method | AttributeTargets.ReturnValue | AttributeTargets.Struct)]
    public class NoAliasAttribute : Attribute
    {
    }
}
