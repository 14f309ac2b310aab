/*
 * Two systems run after NPC movement. The first charges each carrying worker stamina for every
 * tile it moves, scaled by traits and mood, and grants experience. The second counts each worker's
 * boost time down toward zero.
 */
using Unity.Entities;
using Unity.Mathematics;

[UpdateAfter(typeof(NPCMoveSystem))]
[UpdateInGroup(typeof(NPCSystemGroup))]
public partial class WorkerDrainCarryingStamina : SystemBase
{
    protected override void OnCreate()
    {
        RequireSingletonForUpdate<GameInitialized>();
    }

    protected override void OnUpdate()
    {
        var traitData = World.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;
        var traitDataBuffer = GetBufferFromEntity<WorkerTraitData>(true);
        var moodModifiers = World.GetExistingSystem<WorkerUpdateMood>().moodModifiers;

        // Commands go to NPCCommandBufferSystem, which plays them back later in the frame rather
        // than in this job.
        var ecbSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
        var ecb = ecbSystem.CreateCommandBuffer();

        var xpGain = GameManager.Config.workers.xpGainPerStaminaUsed;

        Entities
            .WithAll<NPCActionMove, NPCTask>()
            .ForEach((Entity taskEntity, in NPCActionMove moving, in NPCTask task) =>
            {
                if (!HasComponent<Worker.State>(task.Owner))
                    return;
                var npcState = GetComponent<NPC.State>(task.Owner);
                var stamina = GetComponent<NPC.Stamina>(task.Owner);

                // Stamina is charged only when the tile position changed, so each tile step costs
                // at most once.
                if (!npcState.IsCarrying || moving.PreviousTilePosition == moving.CurrentTilePosition)
                    return;

                var workerState = GetComponent<Worker.State>(task.Owner);
                var traits = GetBuffer<WorkerTraitEntry>(task.Owner);

                // Traits reduce the cost and mood adjusts it: Strong_Back 20 and Workhorse 10 give
                // 0.7; a StaminaMultiplier of 1.2 adds 0.2, giving 0.9, so a CarryStaminaPerTile
                // of 2 costs 1.8.
                float modifier = 1;

                WorkerTraits.GetValues(in traitData, in traits, WorkerTrait.Strong_Back, out var val, out _);
                modifier -= val / 100;

                WorkerTraits.GetValues(in traitData, in traits, WorkerTrait.Workhorse, out val, out _);
                modifier -= val / 100;

                var usage = workerState.CarryStaminaPerTile;
                var moodModifier = WorkerUpdateMood.GetMoodModifiers(moodModifiers, workerState.MoodStatus);

                modifier += (moodModifier.StaminaMultiplier - 1);
                usage *= modifier;

                stamina.CurrentStamina -= usage;

                // Each charged step grants the same xpGain, whatever the amount of stamina used.
                GameEvent.Create<ExperienceGained>(ecb, new ExperienceGained { Worker = task.Owner, Experience = xpGain }, true);

                // The reduced stamina is written through the buffer, so other systems see it only
                // after playback.
                ecb.SetComponent(task.Owner, stamina);
            }).Schedule();

        // Registers this job's handle so that playback waits for the scheduled ForEach to finish.
        ecbSystem.AddJobHandleForProducer(Dependency);
    }
}

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCMoveSystem))]
public partial class WorkerDrainBoost : SystemBase
{
    protected override void OnUpdate()
    {
        float dt = GetSingleton<GameTime>().DeltaTime;
        Entities
            .WithNone<Worker.Dismissed>()
            .ForEach((ref Worker.State state) =>
            {
                // Drops by the frame's game delta time and is clamped so it never goes below zero.
                state.BoostTimeRemaining = math.max(state.BoostTimeRemaining - dt, 0);
            }).Schedule();
    }
}
