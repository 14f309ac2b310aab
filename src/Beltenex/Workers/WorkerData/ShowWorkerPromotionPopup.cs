/*
 * Raises a promotion mood bubble over each worker who is not resting and has earned enough
 * experience for a higher level than the one stored. A worker can only get a new bubble once the
 * configured interval has passed since its last one. Workers come from the query owned by
 * WorkManager.AssignOrders. Edits are recorded in a command buffer, which is played back and
 * disposed at the end of the same update.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

[UpdateInGroup(typeof(LateSimulationSystemGroup))]
[UpdateBefore(typeof(EntityPrefabCommandBufferSystem))]
[UpdateAfter(typeof(AddWorkerExperience))]
public class ShowWorkerPromotionPopup : SystemBase {
    protected override void OnCreate() {
        RequireSingletonForUpdate<GameInitialized>();
    }
    protected override void OnUpdate() {
        var entityCommandBuffer = new EntityCommandBuffer(Allocator.Temp);
        var time = GetSingleton<GameTime>().Time;
        var workerQuery = World.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        var entities = workerQuery.ToEntityArray(Allocator.Temp);
        var states = workerQuery.ToComponentDataArray<Worker.State>(Allocator.Temp);
        // entities and states are read from the same query, so index id refers to the same worker
        // in both arrays.
        for (int id = 0; id < entities.Length; ++id) {
            if (HasComponent<Worker.Resting>(entities[id]))
                continue;
            int possibleLevel = Worker.GetXPLevel(states[id].Experience);
            // The worker only qualifies if the level it could reach is above 0, below the
            // configured maxLevel and above its stored Level. With maxLevel 5, a stored level of 2
            // and a computed level of 3, the worker qualifies; a computed level of 5 does not.
            if (possibleLevel <= 0 || possibleLevel >= GameManager.Config.workers.maxLevel || possibleLevel <= states[id].Level)
                continue;
            var info = GetComponent<NPCStatusIcon>(entities[id]);
            // The interval must be strictly exceeded, so a popup at time 10 with an interval of 5
            // allows the next one only after time 15.
            if (time <= info.LastPromotionPopupTime + GameManager.Config.ui.promotionPopupInterval)
                continue;
            info.MoodBubbleName = new FixedString128("signal-worker-promotion");
            info.LastPromotionPopupTime = time;
            entityCommandBuffer.SetComponent(entities[id], info);
        }
        entityCommandBuffer.Playback(EntityManager);
        entityCommandBuffer.Dispose();
        entities.Dispose();
        states.Dispose();
    }
}
