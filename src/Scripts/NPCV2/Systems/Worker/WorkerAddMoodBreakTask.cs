/*
 * Queues a mood break task for each idle worker flagged with a mood break, then applies those task
 * creations together.
 */
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using Unity.Burst;
using Unity.Mathematics;
using Unity.Collections;

[UpdateAfter(typeof(NPCTaskNextAction))]
[UpdateInGroup(typeof(NPCSystemGroup))]
public class WorkerAddMoodBreakTask : SystemBase
{
    protected override void OnUpdate()
    {
        // Create mood break tasks
        var ecb = new EntityCommandBuffer(Allocator.TempJob);

        Entities
        .WithAll<NPC.Idle, Worker.MoodBreak>()
        .ForEach((Entity worker) =>
        {
            Debug.Log($"Create mood break task {worker}");

            NPC.CreateTask<WorkerTaskMoodBreak>(ecb, worker, Entity.Null, new WorkerTaskMoodBreak { });
        })
        .Run();

        // Playback happens after Run so that no entities are created while the query is still
        // iterating.
        ecb.Playback(EntityManager);
        ecb.Dispose();
    }
}
