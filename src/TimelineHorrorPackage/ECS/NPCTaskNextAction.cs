/*
 * For task entities that are both Active and Idle, reads the first entry of the task's NPC.Action
 * buffer and attaches the matching action component. Each handled action type maps Target1 and
 * other fields of the entry onto that component, then removes Idle so the task stops matching this
 * query while the action runs. A task with an empty buffer gets Idle added again instead. The
 * change filter on Idle and the Action buffer limits the work to chunks where either was written
 * since the system last ran. Structural changes go through NPCCommandBufferSystem, so they apply
 * at its playback.
 */
using System;
using Unity.Burst;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
public class NPCTaskNextAction : SystemBase
{
    protected override void OnUpdate()
    {
        var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
        // The change filter works per chunk, so every matching entity in a changed chunk is
        // visited, not only the one that changed.
        Entities.WithAll<NPCTask.Active, NPCTask.Idle>().WithChangeFilter<NPCTask.Idle, NPC.Action>().ForEach(
            (Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
            {
                // Only actions[0] is read. It is not removed from the buffer here.
                if (actions.Length > 0)
                {
                    // Action types not listed fall through with no change, leaving the task Idle.
                    switch (actions[0].Type)
                    {
                        case NPC.ActionType.Move:
                            var movingAction = new NPCActionMove()
                            {
                                Target = actions[0].Target1,
                                MoveState = NPCMovingState.None,
                                PathFlags = (PathFinderFlags)actions[0].Flags,
                            };
                            ecb.AddComponent(taskEntity, movingAction);
                            // With Idle gone, the WithAll filter no longer matches, so this task
                            // is not dispatched again until Idle returns.
                            ecb.RemoveComponent<NPCTask.Idle>(taskEntity);

                            break;
                        case NPC.ActionType.GetItem:
                            var getItemAction = new NPCActionGetItem()
                            {
                                FromInventory = actions[0].Target1,
                                Item = actions[0].Item,
                                ActionState = NPCActionGetItem.State.Starting,
                                AnimationTime = 0,
                                CopyItem = actions[0].Flags != 0,
                            };
                            ecb.AddComponent(taskEntity, getItemAction);
                            ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
                            break;
                        case NPC.ActionType.PutItem:
                            var putItemAction = new NPCActionPutItem()
                            {
                                ToInventory = actions[0].Target1,
                                Item = actions[0].Item,
                                AnimationTime = 0,
                            };
                            ecb.AddComponent(taskEntity, putItemAction);
                            ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
                            break;
                        case NPC.ActionType.Operate:
                            var operateAction = new WorkerActionOperate()
                            {
                                Machine = actions[0].Target1,
                            };
                            ecb.AddComponent(taskEntity, operateAction);
                            ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
                            break;
                        case NPC.ActionType.CheckCabinet:
                            var checkCabinetAction = new CustomerActionCheckCabinet()
                            {
                                TargetCabinet = actions[0].Target1,
                            };
                            ecb.AddComponent(taskEntity, checkCabinetAction);
                            ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
                            break;
                        case NPC.ActionType.Purchase:
                            var purchaseAction = new CustomerActionPurchase()
                            {
                                CashRegister = actions[0].Target1,
                            };
                            ecb.AddComponent(taskEntity, purchaseAction);
                            ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
                            break;
                        case NPC.ActionType.Rest:
                            var restAction = new WorkerActionRest()
                            {
                                Room = actions[0].Target1,
                            };
                            ecb.AddComponent(taskEntity, restAction);
                            ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
                            break;
                        case NPC.ActionType.Construct:
                            var constructAction = new WorkerActionConstruct()
                            {
                                Target = actions[0].Target1,
                            };
                            ecb.AddComponent(taskEntity, constructAction);
                            ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
                            break;
                        // PlayAnimation is the only case that reads the text fields: Text is the
                        // animation, Text2 the starting animation and Text3 the sprite attachment.
                        case NPC.ActionType.PlayAnimation:
                            var playAnimationAction = new NPCActionPlayAnimation()
                            {
                                AnimationName = actions[0].Text,
                                StartAnimationName = actions[0].Text2,
                                Item = actions[0].Item,
                                Flags = (NPCActionPlayAnimation.AnimationFlags)actions[0].Flags,
                                SpriteAttachmentName = actions[0].Text3,
                            };
                            ecb.AddComponent(taskEntity, playAnimationAction);
                            ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
                            break;
                        case NPC.ActionType.VisitSalesBooth:
                            var visitBoothAction = new CustomerActionVisitSalesBooth()
                            {
                                Booth = actions[0].Target1,
                            };
                            ecb.AddComponent(taskEntity, visitBoothAction);
                            ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
                            break;
                        // ExitShop adds no component and keeps Idle, so the task stays in this
                        // query.
                        case NPC.ActionType.ExitShop:
                            break;
                    }
                }
                else
                {
                    // Reached only when the buffer has no entries. The entity already has Idle,
                    // because the query requires it.
                    ecb.AddComponent<NPCTask.Idle>(taskEntity);
                }
            }).Schedule();
        // Makes buffer playback wait for this job, so no component is added or removed while the
        // job still reads the buffers.
        World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
    }
}
