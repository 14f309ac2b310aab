/*
 * Deletes every GameEvent entity tagged UntilEndOfFrame during presentation, after the
 * end-of-frame command buffer, so these events stay readable through the whole frame.
 */
using Unity.Entities;

[UpdateAfter(typeof(EndFrameCommandBufferSystem))]
[UpdateInGroup(typeof(PresentationSystemGroup))]
public class DestroyPresentationGameEvents : SystemBase
{
   private EntityQuery _entityQuery;

   protected override void OnCreate()
   {
      _entityQuery = GetEntityQuery(new EntityQueryDesc
      {
         All = new ComponentType[]
         {
            ComponentType.ReadWrite<GameEvent>(),
            ComponentType.ReadOnly<GameEvent.UntilEndOfFrame>(),
         }
      });
      // The system is skipped on frames with no matching entities.
      RequireForUpdate(_entityQuery);
   }

   protected override void OnUpdate()
   {
      EntityManager.DestroyEntity(_entityQuery);
   }
}
