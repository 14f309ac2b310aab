// Stand-in for Unity.Entities' EntityManager: the world's entity storage.
namespace Unity.Entities
{
    public partial class EntityManager
    {
        internal EntityManager(World world) => World = world;

        public World World { get; }
    }
}
