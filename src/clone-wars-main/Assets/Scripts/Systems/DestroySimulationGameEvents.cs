/*
 * Deletes every GameEvent entity without the UntilEndOfFrame tag as the last step of the game
 * simulation group. These events therefore last a single simulation pass, while tagged ones are
 * left for the presentation cleanup.
 */
using Unity.Entities;

[UpdateAfter(typeof(EndGameSimulationCommandBufferSystem))]
[UpdateInGroup(typeof(GameSimulationGroup), OrderLast = true)]
public class DestroySimulationGameEvents : SystemBase
{
   private EntityQuery _entityQuery;

   protected override void OnCreate()
   {
      _entityQuery = GetEntityQuery(new EntityQueryDesc
      {
         All = new ComponentType[]
         {
            ComponentType.ReadWrite<GameEvent>(),
         },
         None = new ComponentType[]
         {
            ComponentType.ReadOnly<GameEvent.UntilEndOfFrame>(),
         }
      });
      // The system is skipped on frames with no matching entities.
      RequireForUpdate(_entityQuery);
   }

   protected override void OnUpdate()
   {
      // Destroys all matches in one batch call.
      EntityManager.DestroyEntity(_entityQuery);
   }
}
