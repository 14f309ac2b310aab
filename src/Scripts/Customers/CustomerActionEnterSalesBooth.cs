/*
 * Starts a customer's visit to a sales booth. For each visit task not yet marked Started, it
 * reserves a slot at the booth for the task's owner and queues a move to that slot's anchor
 * offset. It then tags the task Started so that CustomerVisitSalesBooth takes over. If the booth
 * has lost its SalesBooth component or has no free slot, the task goes back to Idle instead.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Random = Unity.Mathematics.Random;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(Customer.CustomerActionPlanner))]
public class CustomerEnterSalesBooth : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        // The query is the one WithStoreEntityQueryInField captures in OnUpdate, so the system
        // skips updating while no unstarted visit tasks exist.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        NPCCommandBufferSystem commandBufferSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
        var ecb = commandBufferSystem.CreateCommandBuffer();

        // The range starts at 1 because Unity.Mathematics.Random rejects a zero seed; a fresh seed
        // each frame is handed to ReserveFreeSlot.
        var random = new Random((uint)UnityEngine.Random.Range(1, int.MaxValue));

        Entities
            .WithNone<CustomerActionVisitSalesBooth.Started>()
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((Entity taskEntity,
                      ref DynamicBuffer<NPC.Action> actions,
                      ref CustomerActionVisitSalesBooth visit,
                      in NPCTask task) =>
            {
                if (!GetComponentDataFromEntity<SalesBooth>(true).HasComponent(visit.Booth))
                {
                    ecb.RemoveComponent<CustomerActionVisitSalesBooth>(taskEntity);
                    ecb.AddComponent<NPCTask.Idle>(taskEntity);
                    // The visit is the action at the front of the owner's action buffer, so index
                    // 0 is removed to move on to the next action.
                    actions.RemoveAt(0);
                    return;
                }

                var reservedBuffer = GetBufferFromEntity<SalesBooth.Reserved>()[visit.Booth];
                var salesBooth = GetComponentDataFromEntity<SalesBooth>(true)[visit.Booth];
                var position = SalesBooth.ReserveFreeSlot(ref reservedBuffer, task.Owner, random);
                if (position == -1)
                {
                    // All slots taken, sorry!
                    ecb.RemoveComponent<CustomerActionVisitSalesBooth>(taskEntity);
                    ecb.AddComponent<NPCTask.Idle>(taskEntity);
                    actions.RemoveAt(0);
                    return;
                }
                
                // Compute final target
                float3 dest = GetComponentDataFromEntity<Translation>(true)[visit.Booth].Value;
                if (GetComponentDataFromEntity<AnimationAnchor>(true).HasComponent(visit.Booth))
                {
                    var anchor = GetComponentDataFromEntity<AnimationAnchor>(true)[visit.Booth];
                    // Slot 0 uses Anchor1Offset and any other slot uses Anchor2Offset; the slot
                    // index is kept in visit.Position for the facing and animation choices made
                    // later.
                    dest += position == 0 
                        ? anchor.Anchor1Offset 
                        : anchor.Anchor2Offset;
                    visit.Position = position;
                    
                    ecb.AddComponent(task.Owner, new NPCMoveOffset()
                    {
                        TargetPosition = dest,
                        Speed = 3f,
                    });
                }
                // This is added even when the booth has no AnimationAnchor; then no move is
                // queued, and the next system skips its arrival step.
                ecb.AddComponent<CustomerActionVisitSalesBooth.Started>(taskEntity);
            }).Schedule();
            
        // This lets the command buffer system wait for this job before it plays back the queued
        // commands.
        commandBufferSystem.AddJobHandleForProducer(Dependency);
    }
}
