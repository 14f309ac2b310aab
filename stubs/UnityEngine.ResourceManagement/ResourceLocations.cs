// Stand-in for Unity's ResourceManagement IResourceLocation and ResourceLocationBase: where an asset of the data folder is found.
using System;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }

    public class ResourceLocationBase : IResourceLocation
    {
        public ResourceLocationBase(string name, string id, Type t)
        {
            PrimaryKey = name;
            InternalId = id;
            ResourceType = t;
        }

        public string InternalId { get; }
        public string PrimaryKey { get; }
        public Type ResourceType { get; }

        public override string ToString() => InternalId;
    }
}
