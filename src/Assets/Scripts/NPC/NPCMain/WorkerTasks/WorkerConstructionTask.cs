/*
 * Runs a worker's construction task in three passes per update, all on the main thread. A newly
 * active task is checked first: if its target no longer has UnderConstruction, the task is
 * finished at once. Otherwise a move action and a construct action are queued, and the task
 * becomes the owner's current task. Tasks that are idle, and whose construct action has finished,
 * end once no actions remain. Tasks carrying a Cancel component have their actions cleared and are
 * finished. All structural changes go through one command buffer from NPCCommandBufferSystem, so
 * they are played back later rather than inside these loops.
 */
using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities.UniversalDelegates;
using Unity.Profiling;
using BovineLabs.Event.Systems;

[UpdateAfter(typeof(NPCTaskNextAction))]
[UpdateInGroup(typeof(NPCSystemGroup))]
public class WorkerConstructionTask : SystemBase
{
    EntityQuery initQuery;
    EntityQuery finishQuery;
    EntityQuery cancelQuery;

    protected override void OnUpdate()
    {
        var ecb = World.GetOrCreateSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
        // Unity.Mathematics.Random rejects a zero seed. Range(1, int.MaxValue) always yields a
        // nonzero value, and it differs on each update.
        var random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(1, int.MaxValue));

        Entities
            .WithName("Worker_Init_Construction")
            .WithAll<NPCTask.Active>()
            .WithNone<NPCTask.Initialized>()
            .WithStoreEntityQueryInField(ref initQuery)
            .WithBurst()
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, in WorkerTaskConstruct construct, in NPCTask task) =>
            {
                if (!GetComponentDataFromEntity<UnderConstruction>(true).HasComponent(construct.Target)) //NOTE: Target might not be there anymore
                {
                    NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);
                    return;
                }

                Debug.Log(string.Format("*** INIT CONSTRUCTION {0} {1}", taskEntity, task.Owner));

                if (GetComponentDataFromEntity<Room>(true).HasComponent(construct.Target))
                {
                    var b = GetComponentDataFromEntity<Room>(true)[construct.Target].Bounds;
                    // Walk into the room
                    var pos = new Vector3Int(random.NextInt(b.xMin + 1, b.xMax - 2), b.y + 1, 0);
                    // NextInt's upper bound is exclusive, so x falls between xMin+1 and xMax-3.
                    // For example, with xMin 0 and xMax 10 the worker walks to a tile from 1 to 7,
                    // one row above b.y.
                    actions.Add(new NPC.Action { Type = NPC.ActionType.Move, TargetPosition = House.TileFloorToWorld(pos), Flags = (int)PathFinderFlags.DontSnap } );
                    // .. and construct on spot
                }
                else
                {
                    // it is a not-room (Stairs, Well etc) that needs a direct construction.
                    actions.Add(new NPC.Action { Type = NPC.ActionType.Move, Target1 = construct.Target, Flags = (int)PathFinderFlags.DontSnap });
                    // Only targets that are not rooms get these empty processing-block buffers on
                    // the task entity.
                    ecb.AddBuffer<Equipment.BaseProcessingBlock>(taskEntity);
                    ecb.AddBuffer<Equipment.ProcessingBlock>(taskEntity);

                }

                // Construct after move
                actions.Add(new NPC.Action { Type = NPC.ActionType.Construct, Target1 = construct.Target });

                ecb.AddComponent(task.Owner, new NPC.CurrentTask { Task = taskEntity });

                // Initialized keeps the init pass from matching this task again on later updates.
                ecb.AddComponent<NPCTask.Initialized>(taskEntity);

            }).Run();

        var endEntities = new NativeList<Entity>(Allocator.TempJob);
        Entities
            .WithName("Worker_Finish_Construction")
            .WithAll<NPCTask.Active, NPCTask.Idle, WorkerActionConstruct.Finished>()
            .WithNone<NPCTask.Finished>()
            .WithStoreEntityQueryInField(ref finishQuery)
            .WithBurst()
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, in WorkerTaskConstruct construct, in NPCTask task) =>
            {
                Debug.Log(string.Format("*** FINISH CONSTRUCTION {0}", taskEntity));
                // With actions still queued, the task is not finished here. It can then match this
                // pass again on a later update.
                if (actions.Length == 0)
                {
                    NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);
                }
                endEntities.Add(construct.Target);

            }).Run();

        var cancelEntities = new NativeList<Entity>(Allocator.TempJob);
        Entities
            .WithName("Worker_Cancel_Construction")
            .WithStoreEntityQueryInField(ref cancelQuery)
            .WithBurst()
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, in WorkerTaskConstruct construct, in NPCTask task, in NPCTask.Cancel cancel) =>
        {
            Debug.Log(string.Format("*** CANCEL CONSTRUCTION {0}", taskEntity));

            ecb.RemoveComponent<NPCTask.Cancel>(taskEntity); // To stop infinite recreation of cancel events

            // Any move or construct actions left over from the init pass are dropped before the
            // task is finished.
            actions.Clear();

            // Only place back to workorder on immediate user cancel action
            NPCTask.FinishTask(ecb, taskEntity, task.Owner, !cancel.RemoveWorkOrder, true);

            cancelEntities.Add(construct.Target);

        }).Run();

        endEntities.Dispose();
        cancelEntities.Dispose();
    }
}
