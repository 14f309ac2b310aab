/*
 * Finishes initialized, idle customer purchase tasks once their action buffer is empty, meaning
 * the move and purchase actions queued by CustomerFindCashRegister have all been consumed. Nothing
 * runs in sleep mode, and finishing is recorded through the end-of-simulation command buffer.
 */
using System.Diagnostics;
using BovineLabs.Event.Systems;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Assertions;
using Debug = UnityEngine.Debug;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(Customer.CustomerActionPlanner))]
public class CustomerFinishPurchaseTask : SystemBase {
    EntityQuery _query;

    protected override void OnCreate() {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate() {
        var isSleepMode = HasSingleton<SleepMode>();
        if (isSleepMode)
            return;

        var ecb = World.GetOrCreateSystem<EndSimulationEntityCommandBufferSystem>().CreateCommandBuffer();
        
        Entities
            .WithName("Customer_Finish_Purchase")
            .WithAll<NPCTask.Idle, NPCTask.Initialized>()
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, ref CustomerTaskPurchase purchase, in NPCTask task) => {
                // Tasks that still have actions are left untouched and checked again on later
                // updates.
                if (actions.Length == 0) {
                    Debug.Log("*** CUSTOMER: finish purchase");
                    NPCTask.FinishTask(ecb, taskEntity, task.Owner);    
                }
            }).Run();
    }
}
