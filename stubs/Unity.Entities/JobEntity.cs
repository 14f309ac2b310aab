// Stand-in for Unity.Entities' IJobEntity and its query attributes: the job structs the game declares, with the components they also require or exclude.
using System;

namespace Unity.Entities
{
    public interface IJobEntity
    {
    }

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class WithAllAttribute : Attribute
    {
        public WithAllAttribute(params Type[] types) => Types = types;

        public Type[] Types { get; }
    }

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class WithNoneAttribute : Attribute
    {
        public WithNoneAttribute(params Type[] types) => Types = types;

        public Type[] Types { get; }
    }
}
