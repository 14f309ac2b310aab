// Stand-in for BovineLabs.Event's EventSystemBase: the system that owns the game's event streams.
using Unity.Entities;

namespace BovineLabs.Event.Systems
{
    public abstract partial class EventSystemBase : SystemBase
    {
        protected override void OnUpdate()
        {
        }
    }
}
