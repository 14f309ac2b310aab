// Stand-in for Unity.Properties' DontCreateProperty: a marker that keeps a member out of a property bag; nothing reads it here.
using System;

namespace Unity.Properties
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class DontCreatePropertyAttribute : Attribute
    {
    }
}
