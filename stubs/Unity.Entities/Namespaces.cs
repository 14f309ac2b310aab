// Stand-in for Unity.Entities' SystemAPI and Unity.Entities.Serialization: the game's files name them in using directives and call nothing in them.
namespace Unity.Entities
{
    public static class SystemAPI
    {
    }
}

namespace Unity.Entities.Serialization
{
    public static class SerializeUtility
    {
    }
}
