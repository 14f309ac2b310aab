using System;
using Unity.Burst;
using Unity.Mathematics;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using Unity.Collections;
using UnityEngine;

[UpdateAfter(typeof(NPCTaskNextAction))]
[UpdateInGroup(typeof(NPCSystemGroup))]
public partial class NPCHandleItemsSystem : SystemBase {
    private const float animationDuration = 0.25f;

    private EntityCommandBufferSystem _ecbSystem;
    protected override void OnCreate()
    {
        // Structural changes are recorded here and only applied when NPCCommandBufferSystem plays
        // them back, so changes made in this update are not visible until then.
        _ecbSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
        RequireSingletonForUpdate<GameInitialized>();
    }


    protected override void OnUpdate() {

        var ecb = _ecbSystem.CreateCommandBuffer();
        var inventoryManager = GetSingletonEntity<Inventory.InventoryManager>();

        var deltaTime = GetSingleton<GameTime>().DeltaTime;

        var skillsFromEntity = GetBufferFromEntity<Worker.Skill>();

        // This pass runs before the state machine and changes the state directly, so a request
        // completed this frame is handled as Working in the same update.
        Entities.ForEach((Entity taskEntity, ref NPCActionGetItem getItem, in Inventory.InventoryRequestCompleted completed) => {
            Debug.Log("*** GOT ITEM");
            // The removal is deferred until the command buffer plays back, but the state has
            // already left Waiting, so the timeout there cannot also fire.
            ecb.RemoveComponent<Inventory.InventoryRequestCompleted>(taskEntity);
            getItem.ActionState = NPCActionGetItem.State.Working;
        }).Run();

        Entities.ForEach((Entity taskEntity, ref NPCActionGetItem getItem, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) => {

            // This is a copy of the owner's state, so any change to it must be written back
            // through the command buffer, as in the Working case.
            var state = GetComponentDataFromEntity<NPC.State>(true)[task.Owner];

            switch (getItem.ActionState) {
                case NPCActionGetItem.State.Starting: {
                    // Post a request to the inventory manager
                    Inventory.AddRequest(inventoryManager, ecb, new Inventory.InventoryRequest {
                            FromInventory = getItem.FromInventory,
                            ToInventory = state.Inventory,
                            Unit = getItem.Item,
                            StackCount = 1,
                            Owner = taskEntity,
                            CopyItem = getItem.CopyItem
                    });
                    // Switching state straight away means the request is posted exactly once and
                    // not again on the next update.
                    getItem.ActionState = NPCActionGetItem.State.Waiting;
                } break;

                case NPCActionGetItem.State.Waiting: {
                    // Animate
                    getItem.AnimationTime += deltaTime;
                    // After more than one second of game time without a completed request, the
                    // request is cancelled by the task entity that posted it.
                    if (getItem.AnimationTime > 1.0f) {

                        // Cancel request
                        var cancelRequest = ecb.CreateEntity();
                        ecb.AddComponent(cancelRequest, new Inventory.CancelInventoryRequest {
                                Owner = taskEntity
                        });

                        // A task tied to a work order gives up by cancelling the order. Otherwise
                        // only the task is rebuilt from scratch.
                        if (task.WorkOrder != Entity.Null) {
                            
                            // Cancel work order
                            ecb.AddComponent<WorkOrder.Cancel>(task.WorkOrder);

                            // remove the task components so that a task will be created again
                            ecb.RemoveComponent<NPCActionGetItem>(taskEntity);

                            // Clear all the actions
                            actions.Clear();

                        } else {

                            // remove the 'fetching pending' logic
                            if (GetComponentDataFromEntity<NPCTaskDeliver>(true).HasComponent(taskEntity)) {
                                var deliver = GetComponentDataFromEntity<NPCTaskDeliver>(true)[taskEntity];
                                // Only the HasItem bit is cleared and the other delivery flags are
                                // kept.
                                deliver.State &= ~NPCTaskDeliver.DeliveryState.HasItem;
                                ecb.SetComponent(taskEntity, deliver);
                            }

                            // remove the task components so that a task will be created again
                            ecb.RemoveComponent<NPCActionGetItem>(taskEntity);
                            ecb.RemoveComponent<NPCTask.Initialized>(taskEntity);

                            // Clear all the actions
                            actions.Clear();
                        }
                    
                    }

                } break;

                case NPCActionGetItem.State.Working: {
                    getItem.AnimationTime += deltaTime;

                    // With a duration of 0.25, the pick-up finishes on the first update where the
                    // accumulated time passes a quarter second.
                    if (getItem.AnimationTime > animationDuration) {

                        // make NPC carrying
                        GameEvent.Create(ecb, new AnimationChange {
                                Entity = task.Owner,
                                Flags = AnimationUpdateFlags.Skin,
                                IsCarrying = true
                        });
                        state.IsCarrying = true;
                        ecb.SetComponent(task.Owner, state);

                        // remove the task components so that a task will be created again
                        ecb.RemoveComponent<NPCActionGetItem>(taskEntity);
                        // Success marks the task Idle, while the failure paths remove Initialized
                        // so the task is set up again.
                        ecb.AddComponent<NPCTask.Idle>(taskEntity);

                        // remove the current action sine we're done with it
                        actions.RemoveAt(0);

                        if (skillsFromEntity.HasComponent(task.Owner)) {
                            var skillLevel = Worker.GetHighestSkill(GetBuffer<Worker.Skill>(task.Owner), out var skillType);

                            // The Efficient icon is shown only when the owner's highest skill is
                            // Greasing at level 2 or above.
                            if (skillType == Worker.SkillType.Greasing && skillLevel >= 2)
                            {
                                // The owner must have NPCStatusIcon here, or the lookup throws.
                                var statusIcon = GetComponentDataFromEntity<NPCStatusIcon>(true)[task.Owner];
                                statusIcon.HeadIcon = NPCStatusIcon.IconType.Efficient;
                                ecb.SetComponent(task.Owner, statusIcon);
                            }
                        }
                    }
                } break;
            }
        }).Run();

        var inventoryFromEntity = GetComponentDataFromEntity<Inventory.InventoryHolder>();
        var slotsFromEntity = GetBufferFromEntity<InventoryUnit>();
        var barrelWorkerAudio = new NativeList<Entity>(Allocator.TempJob);

        Entities
            .ForEach((Entity taskEntity, ref NPCActionPutItem putItem, ref DynamicBuffer<NPC.Action> actions, ref NPCTaskDeliver deliver, in NPCTask task) => {

            var npcState = GetComponentDataFromEntity<NPC.State>(true)[task.Owner];

            var destinationExists = true;

            // The destination counts as gone once it no longer has an InventoryHolder.
            if (inventoryFromEntity.HasComponent(putItem.ToInventory)) {
                Inventory.InventoryHolder itemToInventory = inventoryFromEntity[putItem.ToInventory];
            } else {
                destinationExists = false;
            }

            putItem.AnimationTime += deltaTime;

            if (putItem.AnimationTime > animationDuration) {

               // If the carried item is no longer in the NPC's inventory, HasItem is cleared so
               // the delivery fetches it again.
               if (Inventory.FindSlotIndex(slotsFromEntity[npcState.Inventory],
                            putItem.Item,false) == -1)
                        {
                            Debug.Log($"put item: item disappeared?? {task.Owner} {taskEntity}");

                            deliver.State &= ~NPCTaskDeliver.DeliveryState.HasItem;

                            // remove the task components so that a task will be created again
                            ecb.RemoveComponent<NPCActionPutItem>(taskEntity);
                            ecb.RemoveComponent<NPCTask.Initialized>(taskEntity);

                            // remove the current action sine we're done with it
                            actions.RemoveAt(0);
                            return;
                        }
                                    

                Debug.Log($"PUT {task.Owner} {taskEntity} {putItem.Item.StackCount}");

                // perform the transaction
                if (!destinationExists || 
                    Inventory.MoveItems(inventoryFromEntity, slotsFromEntity, npcState.Inventory, putItem.ToInventory, putItem.Item, putItem.Item.StackCount) < putItem.Item.StackCount) {

                    // delivery target (barrel) has gone away in the meantime or inventory is full and we can't dump it in workers inventory
                    // note: since we only ask for the amount we need this shouldn't realistically happen anymore.
                    if (!destinationExists) {
                        Debug.Log($"*** no destination, cancel delivery");
                    } else {
                        Debug.Log($"*** inventory full, cancel delivery");
                    }
                    Debug.Log($"{npcState.Inventory} {putItem.ToInventory} {putItem.Item.ItemId}");

                    // retry the delivery from scratch
                    deliver.State &= ~NPCTaskDeliver.DeliveryState.HasDestination;

                    // remove the task components so that a task will be created again
                    ecb.RemoveComponent<NPCActionPutItem>(taskEntity);
                    ecb.RemoveComponent<NPCTask.Initialized>(taskEntity);

                    // remove the current action sine we're done with it
                    actions.RemoveAt(0);

                    return;

                } else {
                    barrelWorkerAudio.Add(task.Owner);

                        // swap worker carrying graphics
                        npcState.IsCarrying = false;
                        ecb.SetComponent(task.Owner, npcState);

                        // Do an animation to go back to idle
                        GameEvent.Create(ecb, new AnimationChange {
                            Entity = task.Owner,
                            Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.Skin,
                            Animation = "Idle",
                            IsCarrying = false,
                        });

                    Debug.Log("*** PUT ITEM DONE");

                    // remove the task components so that a task will be created again
                    ecb.RemoveComponent<NPCActionPutItem>(taskEntity);
                    ecb.AddComponent<NPCTask.Idle>(taskEntity);

                    // remove the current action sine we're done with it
                    actions.RemoveAt(0);

                    return;
                }
            }
        })
            .Run();

        // The list is disposed here because every ForEach above runs synchronously with Run, so
        // nothing uses it after this point.
        barrelWorkerAudio.Dispose();

        // This makes playback of the command buffer wait for this system's dependency.
        _ecbSystem.AddJobHandleForProducer(Dependency);

    }
}
