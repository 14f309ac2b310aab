/*
 * Each frame, every non-dismissed worker is checked against all monsters, and one standing at
 * exactly the same height within a monster's spook radius becomes shocked. A shock lowers mood at
 * once, adds a random temporary mood modifier, and queues a slower-movement component and a
 * spooked task on the NPC command buffer. The system runs only while at least one monster exists.
 */
using BovineLabs.Event.Systems;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class WorkerMonsterTrigger : SystemBase
{
    EntityQuery _monsterQuery;

    protected override void OnCreate()
    {
        _monsterQuery = GetEntityQuery(ComponentType.ReadOnly<Monster>());
        RequireForUpdate(_monsterQuery);
    }

    protected override void OnUpdate()
    {
        var translations = GetComponentDataFromEntity<Translation>();
        var monsters = _monsterQuery.ToEntityArray(Allocator.TempJob);
        NPCCommandBufferSystem ecbs = World.GetExistingSystem<NPCCommandBufferSystem>();
        var ecb = ecbs.CreateCommandBuffer();
        float shockMoveMultiplier = GameManager.Config.customers.shockMoveSpeedMultiplier;
        float moodPenalty = GameManager.Config.workers.workerShockInstantMoodChange;
        // Unity.Mathematics.Random rejects a zero seed, so the seed range starts at 1.
        var random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(1, int.MaxValue));
        int moodModifierMin = GameManager.Config.workers.workerShockMinTemporaryMoodModifier;
        int moodModifierMax = GameManager.Config.workers.workerShockMaxTemporaryMoodModifier;
        float moodModifierDecay = GameManager.Config.workers.workerShockModifierDecayPerHour;

        Entities.WithAll< Worker.State, Stats.NPCStatModifier>().WithNone< Worker.Dismissed>().
        WithDeallocateOnJobCompletion(monsters).
        ForEach((Entity entity, ref  Worker.State state, ref DynamicBuffer<Stats.NPCStatModifier> modifiers) =>
        {
            // While Shocked is set, no further penalty stacks on the worker.
            if (state.Shocked || (HasComponent<NPC.CurrentTask>(entity) && HasComponent<WorkerTaskBanishMonster>(GetComponent<NPC.CurrentTask>(entity).Task)))
                return; // a worker sent to banish a monster walks up to it

            var position = translations[entity].Value;
            foreach (var monsterEntity in monsters)
            {
                var monster = GetComponent<Monster>(monsterEntity);
                var monsterPosition = translations[monsterEntity].Value;
                // Example: radius 3, worker x 5, monster x 7.5 gives a gap of 2.5, which is under
                // 3, so the worker is shocked; a gap of exactly 3 is not.
                if (monsterPosition.y == position.y && math.abs(monsterPosition.x - position.x) < monster.SpookRadius)
                {
                    state.Shocked = true;
                    state.Mood += moodPenalty;
                    // NextInt excludes its upper bound, so the +1 makes the max reachable. min/max
                    // tolerate reversed config values, so 5 and -2 yield -2 through 5.
                    modifiers.Add(new Stats.NPCStatModifier { Type = StatType.MoodChange, Value = random.NextInt(math.min(moodModifierMin, moodModifierMax), math.max(moodModifierMin, moodModifierMax) + 1), DecayPerHour = moodModifierDecay, SourceName = "NPC/Mood/Shocked" });
                    ecb.AddComponent(entity, new NPCMoveModifier { MoveSpeedMultiplier = shockMoveMultiplier });
                    NPC.CreateTask(ecb, entity, Entity.Null, new WorkerTaskSpooked());
                    // A worker is shocked only once per frame, even with several monsters in
                    // range.
                    break;
                }
            }
        }).Schedule();
        // Command buffer playback must wait for this job to finish.
        ecbs.AddJobHandleForProducer(Dependency);

    }
}
