/*
 * Sums each ExperienceGained entry per worker into a temporary map, then adds each worker's total
 * to the Experience field of its Worker.State. _query is filled by WithStoreEntityQueryInField,
 * and OnCreate uses it to skip the system when no gains exist.
 */
using Unity.Collections;
using Unity.Entities;

[UpdateInGroup(typeof(LateSimulationSystemGroup))]
[UpdateBefore(typeof(PostSimulationCommandBufferSystem))]
public class AddWorkerExperience : SystemBase {
    private EntityQuery _query;

    protected override void OnCreate() {
        RequireSingletonForUpdate<GameInitialized>();
        RequireForUpdate(_query);
    }

    protected override void OnUpdate() {
        var xpGains = new NativeHashMap<Entity, int>(_query.CalculateEntityCountWithoutFiltering(), Allocator.TempJob);
        Entities
            .WithName("Merge_XP_Gains")
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((in ExperienceGained gain) => {
                // TryGetValue leaves gainsForWorker at 0 for a worker not yet in the map, so gains
                // of 5 and then 3 for one worker store 5 and then 8.
                xpGains.TryGetValue(gain.Worker, out var gainsForWorker);
                gainsForWorker += gain.Experience;
                xpGains[gain.Worker] = gainsForWorker;
            }).Run();
        var time = GetSingleton<GameTime>();
        foreach (var gain in xpGains)
        {
            var state = GetComponent<Worker.State>(gain.Key);
            state.Experience += gain.Value;
            SetComponent(gain.Key, state);
        }
        xpGains.Dispose();
    }
}
