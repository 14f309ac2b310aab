/*
 * Runs one customer's visit to a single room as three jobs that are scheduled in order and share
 * one command buffer. The first job queues a move into the room when the owner is not already
 * there. The second job releases any held decor reservation, cabinet reservation or booth slot
 * when the task is cancelled, then finishes it. The third job is a step-by-step state machine that
 * advances only when the action buffer is empty: it charges the room's entry cost once, offset by
 * welcoming workers, and leaves on exhausted stamina or a mismatched department sign. Otherwise it
 * sends the customer to the nearest unvisited cabinet, decor or attraction.
 */
using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using System.Diagnostics;
using static Database;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(Customer.CustomerActionPlanner))]
public class CustomerVisitRoom : SystemBase {

    /// <summary>
    /// Matches every entity that has both Worker.State and NPC.State. It is used to find workers
    /// standing in the visited room for the welcoming bonus.
    /// </summary>
    private EntityQuery _workerQuery;

    protected override void OnCreate() {
        _workerQuery = GetEntityQuery(
            ComponentType.ReadOnly<Worker.State>(),
            ComponentType.ReadOnly<NPC.State>()
            );
    }

    protected override void OnUpdate() {

        // Structural changes and component writes on the owner go through this buffer and take
        // effect when NPCCommandBufferSystem plays it back, not inside the jobs.
        NPCCommandBufferSystem ecbSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
        EntityCommandBuffer ecb = ecbSystem.CreateCommandBuffer();
        var reservedBuffer = GetBufferFromEntity<NPCInteraction.Reserved>();
        var salesBoothBuffer = GetBufferFromEntity<SalesBooth.Reserved>();
        var rand = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(1, int.MaxValue));

        Entities
            .WithAll<NPCTask.Active, NPCTask.Idle, NPC.Action, CustomerTaskVisitRoom, NPCTask>()
            .WithNone<NPCTask.Initialized>()
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, in CustomerTaskVisitRoom visit, in NPCTask task) => {
                UnityEngine.Debug.Log($"*** CUSTOMER: visit room {visit.Room} {visit.TargetPosition}");

                // The move is queued only when the owner is in a different room. Because the third
                // job skips tasks whose action buffer is non-empty, it waits until this move
                // completes.
                if (GetComponent<NPC.State>(task.Owner).CurrentRoom != visit.Room) {
                    actions.Add(new NPC.Action {
                        Type = NPC.ActionType.Move,
                        TargetPosition = visit.TargetPosition
                    });
                }

                // Marks the task so this setup runs once. The marker is added through the command
                // buffer, so it appears only after playback.
                ecb.AddComponent<NPCTask.Initialized>(taskEntity);
        }).Schedule();



        // Gracefulle cancel this task (finish)
        Entities
            .WithAll<CustomerTaskVisitRoom, NPCTask.Cancel, NPCTask>()
            .ForEach((Entity taskEntity, in NPCTask task) => {

                // Cancel is removed so this cleanup is not repeated on later updates.
                ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);

                var visitRoom = GetComponent<CustomerTaskVisitRoom>(taskEntity);
                // A decor reservation exists only in these two states. It is added in the same
                // pass that switches to CheckingDecor and removed in the FinishCheckingDecor pass,
                // so other states hold nothing to release.
                if ((visitRoom.State == CustomerTaskVisitRoom.VisitState.CheckingDecor || visitRoom.State == CustomerTaskVisitRoom.VisitState.FinishCheckingDecor)
                    && visitRoom.CurrentTarget != Entity.Null && reservedBuffer.HasComponent(visitRoom.CurrentTarget)) {
                    NPCInteraction.RemoveReservation(reservedBuffer[visitRoom.CurrentTarget], task.Owner);
                }

                // Cabinet and booth interaction components may sit on the task entity itself; each
                // one is released only if its target still carries the matching buffer.
                if (HasComponent<CustomerActionCheckCabinet>(taskEntity)) {
                    var cabinetAction = GetComponent<CustomerActionCheckCabinet>(taskEntity);
                    if (cabinetAction.TargetCabinet != Entity.Null && reservedBuffer.HasComponent(cabinetAction.TargetCabinet)) {
                        NPCInteraction.RemoveReservation(reservedBuffer[cabinetAction.TargetCabinet], task.Owner);
                    }
                }

                if (HasComponent<CustomerActionVisitSalesBooth>(taskEntity)) {
                    var boothVisit = GetComponent<CustomerActionVisitSalesBooth>(taskEntity);
                    if (boothVisit.Booth != Entity.Null && salesBoothBuffer.HasComponent(boothVisit.Booth)) {
                        var buffer = salesBoothBuffer[boothVisit.Booth];
                        SalesBooth.FreeSlot(ref buffer, task.Owner);
                    }
                }

                NPCTask.FinishTask(ecb, taskEntity, task.Owner, true, true);
            }).Schedule();


        var roomContentEntryFromEntity = GetBufferFromEntity<RoomContentEntry>(true);
        var roomContentFromEntity = GetComponentDataFromEntity<RoomContent>(true);
        // Both arrays come from the same query, so index i in workers matches index i in
        // workerStates. They are snapshots taken before scheduling and are freed when the third
        // job completes.
        var workers = _workerQuery.ToEntityArray(Allocator.TempJob);
        var workerStates = _workerQuery.ToComponentDataArray<NPC.State>(Allocator.TempJob);
        GetBufferFromEntity<WorkerTraitData>(true);
        // The worker trait lookup is owned by DatabaseSystem and is only read inside the job.
        var traitData = World.GetExistingSystem<DatabaseSystem>().workerTraitLookup;

        Entities
            .WithAll<NPCTask.Active, NPCTask.Idle, NPC.Action, CustomerTaskVisitRoom, NPCTask>()
            .WithReadOnly(roomContentFromEntity)
            .WithDeallocateOnJobCompletion(workerStates)
            .WithDeallocateOnJobCompletion(workers)
            .WithReadOnly(traitData)
            .ForEach((Entity taskEntity, ref DynamicBuffer<NPC.Action> actions, ref CustomerTaskVisitRoom visit, in NPCTask task) => {

                // The state machine advances one step each time all queued actions have been
                // consumed. While any action is pending, the task is left alone.
                if (actions.Length > 0)
                    return;
                
                // If target disappeared...
                if (visit.CurrentTarget != Entity.Null && !roomContentFromEntity.HasComponent(visit.CurrentTarget)) {
                    visit.State = CustomerTaskVisitRoom.VisitState.None;
                    visit.CurrentTarget = Entity.Null;
                    return;
                }

                var customer = GetComponent<Customer.State>(task.Owner);

                // If the room entity no longer has a Room component, the visit cannot continue and
                // the task is cancelled.
                if (!HasComponent<Room>(visit.Room)) {
                    NPCTask.CancelTask(ecb, taskEntity, task, task.Owner, true, true);
                    return;
                }

                var stamina = GetComponent<NPC.Stamina>(task.Owner);
                var room = GetComponent<Room>(visit.Room);
                var visited = GetBuffer<Customer.Visited>(task.Owner);

                // Only one NPC may hold a decor item. If any reservation already exists, the
                // target is dropped. Because the item was already added to Visited when it was
                // chosen, it is not picked again.
                if (visit.State == CustomerTaskVisitRoom.VisitState.ReserveDecorSlot) {
                    // Try to reserve the decoration...
                    if (reservedBuffer.HasComponent(visit.CurrentTarget)) {
                        var buffer = reservedBuffer[visit.CurrentTarget];
                        if (buffer.Length > 0) {
                            visit.State = CustomerTaskVisitRoom.VisitState.None;
                            visit.CurrentTarget = Entity.Null;
                            return;
                        }

                        buffer.Add(new NPCInteraction.Reserved { NPC = task.Owner });
                    }
                    visit.State = CustomerTaskVisitRoom.VisitState.CheckingDecor;

                    actions.Add(new NPC.Action {
                        Type = NPC.ActionType.PlayAnimation,
                        Text = "Customer Browse*"
                    });
                    return;
                
                } else if (visit.State == CustomerTaskVisitRoom.VisitState.CheckingDecor) {
                    // Restore some stam and increase action points
                    float extraPoints = Stats.GetModifier(GetBuffer<RoomContent.StatModifier>(visit.CurrentTarget), StatType.ActionPoints);
                    stamina.CurrentStamina = math.min(stamina.CurrentStamina + extraPoints, stamina.MaxStamina);
                    // stamina is a local copy, so the change only reaches the owner through the
                    // command buffer.
                    ecb.SetComponent(task.Owner, stamina);
                    actions.Add(new NPC.Action {
                        Type = NPC.ActionType.PlayAnimation,
                        Text = "Dig *"
                    });

                    visit.State = CustomerTaskVisitRoom.VisitState.FinishCheckingDecor;
                    return;

                } else if (visit.State == CustomerTaskVisitRoom.VisitState.FinishCheckingDecor) {
                    
                    // Remove reservation
                    if (reservedBuffer.HasComponent(visit.CurrentTarget)) {
                        NPCInteraction.RemoveReservation(reservedBuffer[visit.CurrentTarget], task.Owner);
                    }

                    // There is no return here. After releasing the decor, the same pass goes on to
                    // choose the next target.
                    visit.State = CustomerTaskVisitRoom.VisitState.None;
                    visit.CurrentTarget = Entity.Null;

                } 
                    
                // The entry cost is charged once per visit. The room is also recorded in Visited,
                // flagged as a room.
                if (!visit.RoomEntered) {
                    UnityEngine.Debug.Log($"*** CUSTOMER: entered room {visit.Room}");
                    visit.RoomEntered = true;
                    visited.Add(new Customer.Visited { IsRoom = true, Value = visit.Room });

                    // Add the social trait bonus
                    var welcommingWorkerAmount = 0;
                    // Sums each worker's Welcoming trait value, truncated to int, for workers in
                    // this room. For example, a cost of 5 with workers at 1.7 and 2.0 gives a
                    // bonus of 1 + 2 = 3, for a net loss of 2.
                    for (int i = 0; i < workers.Length; i++) {
                        if (workerStates[i].CurrentRoom == visit.Room) {
                            var traits = GetBuffer<WorkerTraitEntry>(workers[i]);
                            WorkerTraits.GetValues(in traitData, in traits, WorkerTrait.Welcoming, out float val, out float max);
                            welcommingWorkerAmount += (int)val;
                        }
                    }

                    var cost = room.GetCustomerVisitCost();
                    stamina.CurrentStamina -= cost;
                    stamina.CurrentStamina += welcommingWorkerAmount;
                    customer.ChangedThisFrame = true;

                    ecb.SetComponent(task.Owner, stamina);
                    ecb.SetComponent(task.Owner, customer);

                }


                // Checked after any entry charge. At zero or below, the visit ends instead of
                // picking content.
                if (stamina.CurrentStamina <= 0f) {
                    NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);
                    return;
                }


                // Now find something to enjoy!!
                var roomContents = roomContentEntryFromEntity[visit.Room];

                // Leave if guide sign not matching
                foreach (var content in roomContents) {
                    // Only department signs can turn the customer away. They do so when the sign's
                    // category is not among the customer's preferred departments.
                    if (content.ContentType == RoomContentType.CustomerGuide) {
                        var sign = GetComponent<GuidanceSign>(content.Value);

                        if (sign.IsDepartmentSign) {
                            bool departmentMatched = false;
                            foreach (var cat in customer.PreferredDepartments) {
                                if (cat == sign.Category) {
                                    departmentMatched = true;
                                    break;
                                }
                            }

                            if (!departmentMatched) {
                                UnityEngine.Debug.Log($"*** CUSTOMER: skip room {visit.Room}");
                                NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);
                                return;
                            }
                        }

                    }
                }


                BufferFromEntity<RoomContent.StatModifier> roomStatModifierFromEntity = GetBufferFromEntity<RoomContent.StatModifier>(true);

                var roomContentBuffer = roomContentEntryFromEntity[visit.Room];
                // Temp list that must be disposed on both exits below: the empty case and the end
                // of the pass.
                var orderedEntries = new NativeList<RoomContentEntry>(roomContentBuffer.Length, Allocator.Temp);

                foreach (var content in roomContentBuffer) {

                    // Null entries and content that is planned for or under construction are never
                    // offered.
                    if (content.Value == Entity.Null
                        || HasComponent<PlannedForConstruction>(content.Value)
                        || HasComponent<UnderConstruction>(content.Value))
                        continue;


                    // If customer is manic or panick they don't care about anything, just want to get out as fast as possible...
                    if ((customer.Mood & (Customer.Mood.Panic | Customer.Mood.Manic)) != 0) {
                        if (content.ContentType != RoomContentType.ShopCabinet)
                            continue;
                    } else if (content.ContentType != RoomContentType.ShopCabinet && content.ContentType != RoomContentType.Decor && content.ContentType != RoomContentType.ShopAttraction) {
                        continue;
                    }

                    // Filter decor to only have the ones with a modifier
                    if (content.ContentType == RoomContentType.Decor 
                        && (!roomStatModifierFromEntity.HasComponent(content.Value) 
                        || Stats.GetModifier(roomStatModifierFromEntity[content.Value], StatType.ActionPoints) == 0f)) {
                        continue;
                    }

                    // Only add it not visited, could bake this in or sort it...
                    bool alreadyVisted = false;

                    
                    // Linear scan of everything this customer has visited, repeated for each
                    // candidate.
                    foreach (var visitedStuff in visited) {
                        if (visitedStuff.Value == content.Value) {
                            alreadyVisted = true;
                            break;
                        }
                    }

                    if (!alreadyVisted) {
                        orderedEntries.Add(content);
                    }
                }


                // No more stuff to do...
                if (orderedEntries.Length == 0) {
                    UnityEngine.Debug.Log($"*** CUSTOMER: finished room {visit.Room}");
                    NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);
                    orderedEntries.Dispose();
                    return;
                } 

                // Go to nearest decor on this side of the room
                var customerPos = GetComponent<Unity.Transforms.Translation>(task.Owner);
                // Nearness is measured on x only, and ties keep the earlier entry. For example, a
                // customer at x=3 with items at x=1 and x=6 has distances 2 and 3, so the first
                // item wins. The list is non-empty here, so bestIndex is set.
                float bestDistance = Mathf.Infinity;
                int bestIndex = -1;
                for (int i = 0; i < orderedEntries.Length; i++) {
                    var decorPos = GetComponent<Unity.Transforms.Translation>(orderedEntries[i].Value);
                    var distance = math.abs(customerPos.Value.x - decorPos.Value.x);
                    if (distance < bestDistance) {
                        bestDistance = distance;
                        bestIndex = i;
                    }
                }

                var bestContent = orderedEntries[bestIndex];


                actions.Add(new NPC.Action {
                    Type = NPC.ActionType.Move,
                    Target1 = bestContent.Value
                });

                // Actually interact with stuff...
                if (bestContent.ContentType == RoomContentType.ShopCabinet) {
                    actions.Add(new NPC.Action {
                        Type = NPC.ActionType.CheckCabinet,
                        Target1 = bestContent.Value
                    });
                    visit.State = CustomerTaskVisitRoom.VisitState.CheckingCabinet;

                } else if (bestContent.ContentType == RoomContentType.Decor) {
                    visit.State = CustomerTaskVisitRoom.VisitState.ReserveDecorSlot;                   

                } else if (HasComponent<SalesBooth>(bestContent.Value)) {
                    actions.Add(new NPC.Action {
                        Type = NPC.ActionType.VisitSalesBooth,
                        Target1 = bestContent.Value
                    });
                }

                // The target is marked visited when it is chosen, not when it is used. A failed
                // reservation or a removed target therefore never brings it back.
                visit.CurrentTarget = bestContent.Value;
                visited.Add(new Customer.Visited { Value = bestContent.Value });

                orderedEntries.Dispose();
        }).Schedule();

        // Makes the command buffer system wait for these jobs before playing back the buffer they
        // write to.
        ecbSystem.AddJobHandleForProducer(Dependency);
    }
}
