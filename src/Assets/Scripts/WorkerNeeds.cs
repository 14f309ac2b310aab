/*
 * Puts a worker into a mood break once its mood falls to the floor. Workers are considered only if
 * they are not resting or already on a break, are available, idle or checking for rest, and stand
 * in an entity that has a Room component. Such a worker loses CheckRest, gains MoodBreak and, if
 * its work was unfinished, has its current task cancelled. Commands are played back before the
 * update returns, so SendWorkersToRest already sees the new state.
 */
using Unity.Collections;
using Unity.Entities;

[UpdateBefore(typeof(SendWorkersToRest))]
[UpdateInGroup(typeof(PlanningSystemGroup))]
public partial class CheckWorkerMood : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        // _query holds the ForEach query stored by WithStoreEntityQueryInField, so the system
        // skips updates when no worker matches its filters.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var ecb = new EntityCommandBuffer(EntityManager.World.UpdateAllocator.ToAllocator, PlaybackPolicy.SinglePlayback);
        Entities
            .WithStoreEntityQueryInField(ref _query)
            .WithNone<Worker.Resting, Worker.MoodBreak>()
            .WithAny<NPC.AvailableForTasking, Worker.CheckRest, NPC.Idle>()
            .ForEach((Entity worker, ref Worker.State workerState, in NPC.State npcState, in DynamicBuffer<Worker.Skill> skills) =>
            {
                if (npcState.CurrentRoom == Entity.Null || !HasComponent<Room>(npcState.CurrentRoom))
                    return;

                // Any mood below -99.999, such as -100, triggers the break.
                if (workerState.Mood < -99.999f)
                {
                    ecb.RemoveComponent<Worker.CheckRest>(worker);
                    ecb.AddComponent<Worker.MoodBreak>(worker);

                    // HasComponent still sees CheckRest here because the removal above is only
                    // recorded and not yet played back.
                    if (HasComponent<Worker.CheckRest>(worker) && !GetComponent<Worker.CheckRest>(worker).WasWorkFinished
                        && HasComponent<NPC.CurrentTask>(worker))
                    {
                        var taskEntity = GetComponent<NPC.CurrentTask>(worker).Task;
                        var task = GetComponent<NPCTask>(taskEntity);

                        NPCTask.CancelTask(ecb, taskEntity, task, worker, true, true);
                    }
                }
            }).Run();

        ecb.Playback(EntityManager);
    }
}
