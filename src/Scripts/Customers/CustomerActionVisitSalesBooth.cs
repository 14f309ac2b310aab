/*
 * Carries a started sales-booth visit through to its end. It waits until the customer's move to
 * its reserved slot finishes, then marks the slot ready and waits for the booth to have an
 * operator. Only while an operator is present does the visit timer advance; once it passes the
 * configured duration, the slot is freed and the task returns to Idle. Meanwhile it picks the
 * customer's animation from the booth's customer count and the slot index stored at entry. It
 * resends that animation only when the count or the operator state changes.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(CustomerEnterSalesBooth))]
public class CustomerVisitSalesBooth : SystemBase
{
    EntityQuery _query;
    
    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        NPCCommandBufferSystem commandBufferSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
        var ecb = commandBufferSystem.CreateCommandBuffer();

        var deltaTime = GetSingleton<GameTime>().DeltaTime;
        // This is the operator-attended time a visit lasts, compared against visit.AnimationTime
        // below.
        float visitDuration = GameManager.Config.customers.salesBoothVisitDuration;

        var random = new Random((uint)UnityEngine.Random.Range(1, int.MaxValue));

        Entities
            .WithAll<CustomerActionVisitSalesBooth.Started>()
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((Entity taskEntity,
                ref CustomerActionVisitSalesBooth visit,
                ref DynamicBuffer<NPC.Action> actions,
                in NPCTask task) =>
            {
                
                // A booth that disappears mid-visit ends the task at once, in the same way as at
                // entry.
                if (!GetComponentDataFromEntity<SalesBooth>(true).HasComponent(visit.Booth))
                {
                    ecb.RemoveComponent<CustomerActionVisitSalesBooth>(taskEntity);
                    ecb.AddComponent<NPCTask.Idle>(taskEntity);
                    actions.RemoveAt(0);
                    return;
                }

                var hasOperator = GetComponentDataFromEntity<Equipment.HasOperator>(true).HasComponent(visit.Booth);
                
                // An NPCMoveOffset on the owner means the walk queued at entry is still running or
                // has just ended; while it runs, the visit does nothing else this frame.
                if (GetComponentDataFromEntity<NPCMoveOffset>(true).HasComponent(task.Owner))
                {
                    if (GetComponentDataFromEntity<NPCMoveOffset>(true)[task.Owner].State == NPCMoveOffset.MoveState.Finished)
                    {
                        var reservedBuffer = GetBufferFromEntity<SalesBooth.Reserved>()[visit.Booth];
                        SalesBooth.CustomerReady(ref reservedBuffer, visit.Position);
                        
                        // The removal is deferred through the command buffer; once it is played
                        // back this arrival branch stops running, so CustomerReady is called once
                        // per arrival.
                        ecb.RemoveComponent<NPCMoveOffset>(task.Owner);
                        if (!hasOperator )
                        {
                            // Without an operator the customer waits idle, flipped horizontally
                            // when it is in slot 1.
                            GameEvent.Create<AnimationChange>(ecb, new AnimationChange
                            {
                                Entity = task.Owner,
                                Flags = AnimationUpdateFlags.ForceUpdate,
                                Animation = "Idle",
                                HorizontalFlip = visit.Position == 1
                            });
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                bool boothHasOperatorChanged = false;
                // visit.BoothHasOperator remembers the last seen state, so gaining or losing an
                // operator makes the animation block below resend even when the customer count is
                // unchanged.
                if (visit.BoothHasOperator != hasOperator)
                {
                    boothHasOperatorChanged = true;
                    visit.BoothHasOperator = hasOperator;
                    if (!hasOperator)
                    {
                        GameEvent.Create<AnimationChange>(ecb, new AnimationChange
                        {
                            Entity = task.Owner,
                            Flags = AnimationUpdateFlags.Animation,
                            Animation = "Idle"
                        });
                    }
                }

                // Wait until booth has operator before next stage
                if (!hasOperator)
                    return;
                
                // The timer only runs while an operator is present, because the return above skips
                // it otherwise.
                visit.AnimationTime += deltaTime;

                if (visit.AnimationTime > visitDuration)
                {
                    var reservedBuffer = GetBufferFromEntity<SalesBooth.Reserved>()[visit.Booth];
                    // This releases the owner's slot so that a later customer can reserve it at
                    // entry.
                    SalesBooth.FreeSlot(ref reservedBuffer, task.Owner);
                    
                    ecb.RemoveComponent<CustomerActionVisitSalesBooth>(taskEntity);
                    ecb.AddComponent<NPCTask.Idle>(taskEntity);
                    actions.RemoveAt(0);
                    return;
                }

                var booth = GetComponentDataFromEntity<SalesBooth>(true)[visit.Booth];
                
                // Update customer animation based on NumCustomers
                if (booth.NumCustomers != visit.NumCustomers || boothHasOperatorChanged)
                {
                    // A lone customer plays the booth's own variant; for example, AnimationIndex 2
                    // gives "Sales Booth Customer 2".
                    if (booth.NumCustomers == 1)
                    {
                        GameEvent.Create<AnimationChange>(ecb, new AnimationChange
                        {
                            Entity = task.Owner,
                            Flags = AnimationUpdateFlags.ForceUpdate,
                            Animation = $"Sales Booth Customer {booth.AnimationIndex}",
                            HorizontalFlip = visit.Position == 1
                        });
                    } 
                    else if (booth.NumCustomers == 2)
                    {
                        // With two customers, the slots split the A and B animations, and a
                        // nonzero AnimationIndex swaps them: index 0 with slot 1 gives 1, so B,
                        // while index 1 with slot 1 gives 1-1=0, so A.
                        if ((booth.AnimationIndex == 0 ? visit.Position : 1-visit.Position) == 0 )
                        {
                            GameEvent.Create<AnimationChange>(ecb, new AnimationChange
                            {
                                Entity = task.Owner,
                                Flags = AnimationUpdateFlags.ForceUpdate,
                                Animation = "Sales Booth Customer A 1",
                                HorizontalFlip = visit.Position == 1
                            });
                        }
                        else 
                        {
                            GameEvent.Create<AnimationChange>(ecb, new AnimationChange
                            {
                                Entity = task.Owner,
                                Flags = AnimationUpdateFlags.ForceUpdate,
                                Animation = "Sales Booth Customer B 1",
                                HorizontalFlip = visit.Position == 1
                            });
                        }
                    }
                }

                // This is stored every frame so the animation is resent only when the count
                // changes; counts other than 1 or 2 send no animation at all.
                visit.NumCustomers = booth.NumCustomers;
            }).Schedule();
        
        commandBufferSystem.AddJobHandleForProducer(Dependency);
    }
}
