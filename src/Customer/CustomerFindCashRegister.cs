/*
 * Sets up idle customer purchase tasks that have not yet been initialized by choosing a cash
 * register the customer can reach. It keeps only registers that are not planned for or under
 * construction and have a path from the owner's position, then picks one at random. It queues a
 * move action and then a purchase action, and marks the task initialized through the
 * end-of-simulation command buffer. If no register qualifies, the customer empties its pockets,
 * loses the Annoyed mood, finishes the task and gets an exit-shop task.
 */
using BovineLabs.Event.Systems;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Assertions;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(Customer.CustomerActionPlanner))]
public class CustomerFindCashRegister : SystemBase {
    EntityQuery _query;
    EntityQuery _cashRegisterQuery;

    protected override void OnCreate() {
        // Registers planned for or under construction are excluded, so a customer is never sent to
        // an unfinished register.
        _cashRegisterQuery = GetEntityQuery(new EntityQueryDesc[] {
            new EntityQueryDesc() {
                All = new ComponentType[] {
                    ComponentType.ReadOnly<Shop.CashRegister>(),
                },
                None = new ComponentType[] {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>(),
                },
            },
        });
        RequireForUpdate(_query);
    }

    protected override void OnUpdate() {
        // While a SleepMode singleton exists, no task is initialized and all pending tasks wait
        // for a later frame.
        var isSleepMode = HasSingleton<SleepMode>();
        if (isSleepMode)
            return;

        // Only the x axis carries the configured queue spacing; it is added to the last queued
        // customer's position.
        var queueOffset = new float3(GameManager.Config.customers.cashRegisterQueueOffset, 0f, 0f);
        
        var registers = _cashRegisterQuery.ToEntityArray(Allocator.TempJob);
        // Component adds and task changes are recorded here and applied at end of simulation, so
        // they are not visible during this ForEach.
        var ecb = World.GetOrCreateSystem<EndSimulationEntityCommandBufferSystem>().CreateCommandBuffer();
        
        // Seeded from UnityEngine.Random on every update, so the register choice differs between
        // frames.
        var random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue));
        var pathFinder = World.GetExistingSystem<RoomGraph>().PathFinder;
        var deliveryData = new NPCDeliverItems.DeliveryData();
        // Filled by reference here, but used only when a customer gives up and leaves; it is
        // disposed after the loop.
        World.GetExistingSystem<NPCDeliverItems>().GetDeliveryData(ref deliveryData);
        
        Entities
            .WithName("Customer_Purchase_Init")
            .WithAll<NPCTask.Active, NPCTask.Idle>()
            .WithNone<NPCTask.Initialized>()
            .WithStoreEntityQueryInField(ref _query)
            .WithReadOnly(registers)
            .WithReadOnly(pathFinder)
            .WithNativeDisableContainerSafetyRestriction(pathFinder)
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, ref CustomerTaskPurchase purchase, in NPCTask task) => {
                Debug.Log("*** CUSTOMER: find cash register");
                var hasRegister = false;
                var translation = GetComponentDataFromEntity<Translation>(true)[task.Owner];
                // One path list is reused for every register; only whether a path exists matters,
                // so it is cleared before each search.
                var path = new NativeList<PathNode>(64, Allocator.Temp);
                if (registers.Length > 0) {
                    var reachableRegisters = new NativeList<Entity>(Allocator.Temp);
                    for (var index = 0; index < registers.Length; index++) {
                        path.Clear();
                        var registerTranslation = GetComponentDataFromEntity<Translation>(true)[registers[index]];
                        if (pathFinder.FindPath(translation.Value, registerTranslation.Value, path)) {
                            var register = registers[index];
                            reachableRegisters.Add(register);
                        }
                    }

                    if (reachableRegisters.Length > 0) {
                        hasRegister = true;
                        // The upper bound is exclusive: with 3 reachable registers NextInt(0, 3)
                        // returns 0, 1 or 2.
                        purchase.CashRegister = reachableRegisters[random.NextInt(0, reachableRegisters.Length)];
                        var queueEntries = GetBufferFromEntity<Shop.CustomerQueueEntry>()[purchase.CashRegister];
                        // With a queue, the customer moves behind its last entry, e.g. last
                        // customer at (5,0,2) with offset 1 gives (6,0,2).
                        if (queueEntries.Length > 0) {
                            var position = GetComponentDataFromEntity<Translation>(true)[queueEntries[queueEntries.Length-1].Customer].Value;
                            position += queueOffset;
                            actions.Add(new NPC.Action() {
                                Type = NPC.ActionType.Move,
                                TargetPosition = position,
                            });
                        }
                        else {
                            // With an empty queue, the move targets the register entity itself
                            // with a fixed (-2,0,0) target position.
                            actions.Add(new NPC.Action() {
                                Type = NPC.ActionType.Move,
                                Target1 = purchase.CashRegister,
                                TargetPosition = new float3(-2f, 0f, 0f),
                            });    
                        }
                        
                        // Appended after the move, so the purchase follows it in the action
                        // buffer.
                        actions.Add(new NPC.Action() {
                            Type = NPC.ActionType.Purchase,
                            Target1 = purchase.CashRegister,
                        });

                        // Initialized keeps this system from handling the task again and makes it
                        // eligible for CustomerFinishPurchaseTask.
                        ecb.AddComponent<NPCTask.Initialized>(taskEntity);
                        ecb.AddComponent<NPC.CurrentTask>(task.Owner, new NPC.CurrentTask() {Task = taskEntity});    
                    }
                    reachableRegisters.Dispose();
                }
                path.Dispose();

                // Reached both when no registers exist and when none has a path from the customer.
                if (!hasRegister) {
                    //Customer leaves the shop
                    var state = GetComponentDataFromEntity<NPC.State>(true)[task.Owner];
                    Customer.EmptyPockets(task.Owner, state, deliveryData);
                    
                    var customerState = GetComponentDataFromEntity<Customer.State>(true)[task.Owner];
                    // Only the Annoyed flag is cleared; other mood bits are kept.
                    customerState.Mood &= ~Customer.Mood.Annoyed;
                    ecb.SetComponent(task.Owner, customerState);
                    
                    // The purchase task is finished before the exit task is created; both happen
                    // when the command buffer plays back.
                    NPCTask.FinishTask(ecb, taskEntity, task.Owner);
                    NPC.CreateTask<CustomerTaskExitShop>(ecb, task.Owner, Entity.Null, new CustomerTaskExitShop() {State = CustomerTaskExitShop.ExitState.Starting});
                }
            }).Run();

        registers.Dispose(Dependency);
        deliveryData.Dispose(Dependency);
    }
}
