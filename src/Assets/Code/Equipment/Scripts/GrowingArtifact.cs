/*
 * Tracks and drives a machine that grows an artifact by consuming potion crates. ChangePotion
 * switches the selected potion: it toggles the Growing tag and production state, cancels this
 * machine's work orders, empties its input inventory and, for a real potion, asks for deliveries.
 * Instantiate spawns the machine, fills GrowthStages with evenly spaced thresholds and creates its
 * three-slot input inventory. Each frame, ConsumeInput turns finished processing into growth,
 * stage animations and completion; CreateDeliveryOrders then refills empty input slots with
 * delivery work orders; ResetStateChanges clears StateChanged at the start of the next frame.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Stores information about a (conceptual) growing artifact.
/// When "stocked", an artifact machine grows toward the maximum size stored by this component.
/// </summary>
public partial struct GrowingArtifact : IComponentData
{
    /// <summary>
    /// Tag added by ConsumeInput once Growth reaches TargetGrowth.
    /// </summary>
    public struct Finished : IComponentData
    {
    }

    /// <summary>
    /// Tag present while a non-empty potion is selected; removed on clearing the selection or on
    /// completion.
    /// </summary>
    public struct Growing : IComponentData
    {
    }

    /// <summary>
    /// Request tag consumed and removed by CreateDeliveryOrders after it fills the empty input
    /// slots.
    /// </summary>
    public struct RefreshDeliveries : IComponentData
    {
    }

    public Guid AllowedBaseRecipeId;
    /// <summary>
    /// Stage thresholds built by Instantiate, one per stage; NumStages must fit in this
    /// fixed-capacity list or Add fails.
    /// </summary>
    public FixedList64<float> GrowthStages;
    /// <summary>
    /// Set by ConsumeInput when growth is added and cleared by ResetStateChanges in the next
    /// frame's initialization.
    /// </summary>
    public bool StateChanged;
    /// <summary>
    /// Template unit copied into each empty input slot and into each delivery order.
    /// </summary>
    public InventoryUnit SelectedPotion;
    public float TargetGrowth;
    public int NumStages;
    /// <summary>
    /// Index of the stage whose animation was last started; compared in ConsumeInput to avoid
    /// replaying it.
    /// </summary>
    public int CurrentStage;
    public float Growth;

    public static void ChangePotion(Entity artifactEntity, Guid potionId)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;

        GrowingArtifact artifact = em.GetComponentData<GrowingArtifact>(artifactEntity);

        // Reselecting the current potion returns here, so no orders are cancelled and the
        // inventory is kept.
        if (potionId == artifact.SelectedPotion.ItemId) return;

        artifact.SelectedPotion = InventoryUnit.MakeItem(potionId, 0, InventoryItemType.Potion);
        artifact.SelectedPotion.IsCrate = true;
        artifact.SelectedPotion.CrateSize = GameManager.Config.alchemy.potionCrateSize;
        em.SetComponentData(artifactEntity, artifact);

        Equipment.ProductionStatus status = em.GetComponentData<Equipment.ProductionStatus>(artifactEntity);
        // Guid.Empty means the selection is cleared: growth stops and the machine goes idle.
        if (potionId == Guid.Empty)
        {
            em.RemoveComponent<Growing>(artifactEntity);
            status.State = Equipment.ProductionState.Idle;
        }
        else
        {
            em.AddComponent<Growing>(artifactEntity);
            status.State = Equipment.ProductionState.Working;
        }
        em.SetComponentData(artifactEntity, status);

        // Cancel work order entries
        DynamicBuffer<WorkOrderEntry> workOrders = em.GetBuffer<WorkOrderEntry>(GameManager.Singletons.GetEntity<WorkOrderList>());
        // The buffer is copied first because AddComponent is a structural change that invalidates
        // a DynamicBuffer taken from the EntityManager.
        foreach (WorkOrderEntry order in workOrders.ToNativeArray(Allocator.Temp))
        {
            if (order.Machine == artifactEntity)
            {
                em.AddComponent<WorkOrder.Cancel>(order.Entity);
            }
        }

        // Empty the input inventory
        Equipment.Machine machine = em.GetComponentData<Equipment.Machine>(artifactEntity);
        // Delivered crates of the old potion are discarded; CreateDeliveryOrders refills the slots
        // with the new one.
        DynamicBuffer<InventoryUnit> inputInventory = em.GetBuffer<InventoryUnit>(machine.InputInventory);
        inputInventory.Clear();

        // Create delivery orders
        if (potionId != Guid.Empty) em.AddComponent<RefreshDeliveries>(artifactEntity);
    }

    public static Entity Instantiate(Entity prefab, Vector3 tilePosition, Entity room)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity entity = em.Instantiate(prefab);

        FixedString64 prefabDebugName = em.GetComponentData<EntityPrefab>(entity).PrefabName;
        // Gives the instance the prefab's name so it, and its input inventory below, can be
        // identified.
        em.SetComponentData(entity, new DebugName {Value = prefabDebugName});

        var constructionData = em.GetComponentData<ConstructionData>(prefab);
        // Centres the machine horizontally on its footprint; for Size.x 2 and PlacementOffset
        // (0.5, 0.25) it sits 1.5 right of and 0.25 above the tile base.
        em.SetComponentData(entity, new Translation
        {
            Value = House.TileBaseToWorld(tilePosition)
                    + new Vector3(constructionData.Size.x / 2f + constructionData.PlacementOffset.x, constructionData.PlacementOffset.y,
                        0)
        });

        GrowingArtifact artifact = em.GetComponentData<GrowingArtifact>(entity);
        // Thresholds start at zero; with TargetGrowth 30 and NumStages 3 the increment is 10 and
        // the stages are 0, 10, 20.
        float stageIncrement = artifact.TargetGrowth / artifact.NumStages;
        for (int i = 0; i < artifact.NumStages; ++i)
        {
            // A ref local so Add mutates the list inside artifact, which is then written back
            // below.
            ref var growthStages = ref artifact.GrowthStages;
            float val = i * stageIncrement;
            growthStages.Add(ref val);
        }

        em.SetComponentData(entity, artifact);

        var machine = em.GetComponentData<Equipment.Machine>(entity);
        Inventory.InventoryHolder inventory;
        (machine.InputInventory, inventory) =
            Inventory.CreateInventory(entity, false, string.Format("{0} Input", prefabDebugName));
        // The slot count sets how many crates CreateDeliveryOrders keeps on order at once.
        inventory.MaxSlots = 3;
        em.SetComponentData(machine.InputInventory, inventory);

        em.SetComponentData(entity, machine);

        // Recording the inventory as a child and in LinkedEntityGroup makes it go with the machine
        // when the machine entity is destroyed.
        DynamicBuffer<Inventory.InventoryEntities> childBuffer = em.GetBuffer<Inventory.InventoryEntities>(entity);
        childBuffer.Add(new Inventory.InventoryEntities {Value = machine.InputInventory});

        var buffer = em.AddBuffer<LinkedEntityGroup>(entity);
        buffer.Add(new LinkedEntityGroup {Value = machine.InputInventory});


        // The machine starts waiting for input; ConsumeInput removes this tag when the artifact
        // finishes.
        em.AddComponent<Equipment.WaitingForInput>(entity);
        em.AddBuffer<ProductionOrder>(entity);

        Room.AddContent(em, room, entity, tilePosition, RoomContentType.Furniture);
        return entity;
    }

    [UpdateInGroup(typeof(PlanningSystemGroup))]
    public class ConsumeInput : SystemBase
    {
        EntityQuery _query;

        protected override void OnCreate()
        {
            // The query is filled by WithStoreEntityQueryInField, so the system only runs while
            // EndProcessingEvent entities exist.
            RequireForUpdate(_query);
        }

        // ReSharper disable once Unity.PerformanceAnalysis
        protected override void OnUpdate()
        {
            var database = InventoryDatabase.GetDatabase();

            var ecb = World.GetOrCreateSystem<PlanningCommandBufferSystem>().CreateCommandBuffer();
            
            Entities
                .WithStoreEntityQueryInField(ref _query)
                .ForEach((Entity endEntity, in Equipment.EndProcessingEvent endProcessing) =>
                {
                    // Processing events from other machine types are ignored.
                    if (!HasComponent<GrowingArtifact>(endProcessing.MachineEntity)) return;
					
                    var entity = endProcessing.MachineEntity;
                    GrowingArtifact artifact = GetComponentDataFromEntity<GrowingArtifact>(true)[entity];
                    float oldGrowth = artifact.Growth;
                    
                    if (database.TryGetValue(endProcessing.Output.ItemId, out InventoryDatabaseEntry output))
                    {
                        // Potion grade scales growth: grade 0 gives 1, grade 6 gives 2.5 before
                        // rounding, grade 12 or higher gives 5.
                        float multiplier = Mathf.Clamp(GetComponentDataFromEntity<Potion>(true)[output.entity].Grade / 12f * 5, 1, 5);
                        artifact.Growth += Utils.RoundToInt(multiplier);
                        artifact.StateChanged = true;
                    }

                    // Stage and completion checks only run when growth actually increased.
                    if (artifact.Growth > oldGrowth)
                    {
                        int oldIndex;
                        // Finds the first threshold not below the new growth; with stages 0, 10,
                        // 20 and growth 12 the index is 2.
                        for (oldIndex = 0; oldIndex < artifact.GrowthStages.Length; oldIndex++)
                        {
                            if (artifact.GrowthStages[oldIndex] >= artifact.Growth) break;
                        }

                        // Growth beyond every threshold leaves the index at the length, so it is
                        // pulled back to the last stage.
                        if (oldIndex >= artifact.GrowthStages.Length) oldIndex = artifact.GrowthStages.Length - 1;

                        if (artifact.Growth >= artifact.TargetGrowth)
                        {
                            // Done, remove Growing
                            artifact.Growth = artifact.TargetGrowth;
                            // Structural changes go through the command buffer because this runs
                            // inside a scheduled job.
                            ecb.RemoveComponent<Growing>(entity);
                            
                            ecb.RemoveComponent<Equipment.WaitingForInput>(entity);
                            ecb.AddComponent<Finished>(entity);
                            ecb.RemoveComponent<Equipment.NeedsOperator>(entity);
       
                            // The input buffer is cleared directly here, while the tag changes
                            // apply later at playback.
                            DynamicBuffer<InventoryUnit> inputInventory = GetBufferFromEntity<InventoryUnit>(false)[endProcessing.Machine.InputInventory];
                            inputInventory.Clear();

                            // Artifact finished, tell quests
                            Entity resultEntity = ecb.CreateEntity();
                            ecb.AddComponent(resultEntity, new DebugName {Value = "Endgame Request Completed"});
                            ecb.AddComponent(resultEntity, new EndgameRequestCompleted {Entity = entity});
                            
                            // Remove current work order (to potentially enque a new one)
                            GameEvent.Create(ecb, new CleanupWorkOrdersEvent {MachineEntity = entity}, false);
                        }
                        else
                        {
                            // Not done yet, so the consumed slot is refilled through a new
                            // delivery order.
                            ecb.AddComponent<RefreshDeliveries>(entity);
                        }

                        // Stage animations are only triggered when the stage index changes.
                        if (oldIndex != artifact.CurrentStage)
                        {
                            artifact.CurrentStage = oldIndex;

                            GameEvent.Create(ecb, new AnimationChange
                            {
                                Entity = entity,
                                Flags = AnimationUpdateFlags.Animation,
                                StartAnimation = $"Stage {oldIndex + 1}",
                                Animation = $"Idle Stage {oldIndex + 1}",
                            }, true);
                        }
                    }
                    
                    // Written through the command buffer, so the new growth is visible only after
                    // PlanningCommandBufferSystem plays back.
                    ecb.SetComponent(entity, artifact);             
                    
                    // The state is set to Working for every processed event of an artifact
                    // machine.
                    Equipment.ProductionStatus status = GetComponentDataFromEntity<Equipment.ProductionStatus>(true)[entity];
                    status.State = Equipment.ProductionState.Working;
                    ecb.SetComponent(entity, status);
                }).Schedule();
            // Makes the command buffer playback wait for the scheduled job.
            World.GetOrCreateSystem<PlanningCommandBufferSystem>().AddJobHandleForProducer(Dependency);
        }
    }


    [UpdateAfter(typeof(ConsumeInput))]
    [UpdateInGroup(typeof(PlanningSystemGroup))]
    public class CreateDeliveryOrders : SystemBase
    {
        EntityQuery _query;

        protected override void OnCreate()
        {
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            var ecb = World.GetExistingSystem<PlanningCommandBufferSystem>().CreateCommandBuffer();
            var gameTime = GetSingleton<GameTime>(); 
            var orderList = GetSingletonEntity<WorkOrderList>();

            // Without a work order list there is nowhere to record orders, so nothing is done.
            if (orderList == Entity.Null) return;

            float time = gameTime.Time;
            float deliveryPriority = GameManager.Config.workers.deliveryTaskPriority;
            int crateSize = GameManager.Config.alchemy.potionCrateSize;
            
            Entities
                .WithStoreEntityQueryInField(ref _query)
                .WithAll<RefreshDeliveries>()
                .ForEach((Entity entity, ref GrowingArtifact artifact, in Equipment.Machine machine) =>
                {
                    Inventory.InventoryHolder inventory = GetComponentDataFromEntity<Inventory.InventoryHolder>(true)[machine.InputInventory];
                    DynamicBuffer<InventoryUnit> inputInventory =
                        GetBufferFromEntity<InventoryUnit>(false)[machine.InputInventory];

                    // With MaxSlots 3 and one unit already present, two orders are created; a full
                    // or overfull inventory creates none.
                    int missingSlots = inventory.MaxSlots - inputInventory.Length;
                    for (int i = 0; i < missingSlots; i++)
                    {
                        // The slot is filled with a placeholder immediately, so a later refresh
                        // does not order the same slot again.
                        inputInventory.Add(artifact.SelectedPotion);

                        // Create the order
                        WorkOrder deliveryOrder = new WorkOrder
                        {
                            Timestamp = time,
                            Priority = deliveryPriority,
                            Type = WorkOrder.OrderType.DeliverItems,
                            DeliveryFromType = NPCTaskDeliver.InventoryType.WarehouseAndOutputs,
                            Machine = entity,
                            Item = artifact.SelectedPotion,
                            ToInventory = machine.InputInventory
                        };
                        // Each order asks for exactly one crate of the selected potion.
                        deliveryOrder.Item.StackCount = 1;
                        deliveryOrder.Item.IsCrate = true;
                        deliveryOrder.Item.CrateSize = crateSize;

                        Entity orderEntity = ecb.CreateEntity();
                        ecb.AddComponent(orderEntity, deliveryOrder);
                        // The list entry carries the machine, which lets ChangePotion find and
                        // cancel these orders later.
                        ecb.AppendToBuffer(orderList, new WorkOrderEntry
                        {
                            Type = deliveryOrder.Type,
                            Entity = orderEntity,
                            Machine = entity,
                            Item = deliveryOrder.Item,
                            TargetInventory = machine.InputInventory
                        });
                        ecb.AddComponent(orderEntity, new DebugName {Value = "Work Order: Restock Artifact"});
                    }

                    ecb.RemoveComponent<RefreshDeliveries>(entity);
                }).Schedule();
            World.GetExistingSystem<PlanningCommandBufferSystem>().AddJobHandleForProducer(Dependency);
        }
        
    }

    /// <summary>
    /// Initialization runs before the planning group, so StateChanged stays true for the rest of
    /// the frame in which it was set.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class ResetStateChanges : SystemBase
    {
        protected override void OnUpdate()
        {
            Entities.ForEach((Entity entity, ref GrowingArtifact artifact) =>
            {
                artifact.StateChanged = false;
            }).ScheduleParallel();
        }
    }
}
