/*
 * Defines the alchemy lab's component data and the systems that run its production cycle: choosing
 * an order, waiting for ingredients, starting a batch and delivering the output.
 * CycleAlchemyLabOrder picks a production order whose storage target is not reached. It then
 * rebuilds the input inventory as one empty slot per recipe ingredient and sets the phase count
 * and output item. UpdateWaitingAlchemyLabs switches between WaitingForInput and NeedsOperator as
 * those slots fill or empty, and StartAlchemyLabs consumes the inputs and builds work blocks once
 * an operator is present. HandleAlchemyLabPhase adds the finished item to the output inventory
 * when WorkPhaseReady reports all phases complete, and every system relies on inventory 0 being
 * input and inventory 1 being output.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using UnityEngine;

public struct AlchemyLab : IComponentData
{
    /// <summary>
    /// Result of CheckLabRestrictions; None means the lab may brew the product.
    /// </summary>
    public enum InvalidProductReason
    {
        None,
        TooManyIngredients,
        InvalidProcess
    }

    /// <summary>
    /// Template for the produced item, rebuilt by CycleAlchemyLabOrder for each order and copied
    /// per produced unit in HandleAlchemyLabPhase.
    /// </summary>
    public InventoryUnit Output;

    public int NumWorkBlocksPerPhase;
    /// <summary>
    /// Recomputed from the recipe each time an order is selected, so any authored value is
    /// overwritten.
    /// </summary>
    public int NumPhases;

    /// <summary>
    /// A value of zero or less disables the ingredient count limit.
    /// </summary>
    public int MaxIngredients;
    /// <summary>
    /// Zero means no process restriction; otherwise bits are compared against each ingredient's
    /// process bits in CheckLabRestrictions.
    /// </summary>
    public BitField32 AllowedProcesses;

    public static InvalidProductReason CheckLabRestrictions(Entity lab, Entity product)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var labData = entityManager.GetComponentData<AlchemyLab>(lab);
        var potion = entityManager.GetComponentData<Potion>(product);
        // The recipe's ingredient list is the InventoryUnit buffer on the recipe's database
        // entity, not on the potion entity.
        var recipeEntry = Inventory.Database.GetUnit(potion.RecipeId);
        var ingredients = entityManager.GetBuffer<InventoryUnit>(recipeEntry.entity);
        // For example MaxIngredients 3 with a 4-ingredient recipe returns TooManyIngredients,
        // while MaxIngredients 0 skips the check.
        if (labData.MaxIngredients > 0 && ingredients.Length > labData.MaxIngredients)
            return InvalidProductReason.TooManyIngredients;

        if (labData.AllowedProcesses.Value != 0)
        {
            foreach (var unit in ingredients)
            {
                // The complement is taken before the shift, so the mask is (~Allowed) << 1: bit 0
                // of Processes is never rejected and bit k is accepted only when Allowed has bit
                // k-1 set. With Allowed 0b0101 the mask ends in 0b...0100, so Processes 0b0010
                // passes and 0b0100 fails.
                if ((unit.Processes.Value & ~labData.AllowedProcesses.Value << 1) != 0)
                    return InvalidProductReason.InvalidProcess;
            }
        }

        return InvalidProductReason.None;
    }

    //
    // Game state initalization
    //
    public static Entity Instantiate(Entity prefab, Vector3 tilePosition, Entity room)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = entityManager.Instantiate(prefab);
        var name = entityManager.GetComponentData<EntityPrefab>(entity).PrefabName;
        entityManager.SetComponentData(entity, new DebugName {Value = name});

        // Position
        var constructionData = entityManager.GetComponentData<ConstructionData>(entity);
        // Offsets by half the construction width on x and half a tile on z so the lab sits centred
        // on its footprint from the given base tile.
        entityManager.SetComponentData(entity, new Translation {Value = House.TileBaseToWorld(tilePosition) + new Vector3(constructionData.Size.x / 2f, 0f, 0.5f)});

        // Parent
        Room.AddContent(entityManager, room, entity, tilePosition, RoomContentType.Equipment);

        // Setup inventories
        var inputInventory = Inventory.CreateInventory(entity, false, $"{name} Input").Item1;
        // The tuple's first item is the inventory entity; input is added to the buffer first and
        // output second because the systems index them as 0 and 1.
        var outputInventory = Inventory.CreateInventory(entity, true, $"{name} Output").Item1;
        // Marks the output inventory with the machine output tag, which the input inventory does
        // not get.
        entityManager.AddComponent<Inventory.MachineOutputInventory>(outputInventory);

        var inventoryBuffer = entityManager.GetBuffer<Inventory.InventoryEntities>(entity);
        inventoryBuffer.Add(new Inventory.InventoryEntities {Value = inputInventory});
        inventoryBuffer.Add(new Inventory.InventoryEntities {Value = outputInventory});

        // Cleanup linked entity group
        var linkedGroup = entityManager.AddBuffer<LinkedEntityGroup>(entity);
        // Listing the inventories in the linked group means destroying the lab through the group
        // also destroys both inventory entities.
        linkedGroup.Add(new LinkedEntityGroup {Value = inputInventory});
        linkedGroup.Add(new LinkedEntityGroup {Value = outputInventory});

        // Add waiting for input just to make sure it runs once the tag is gone
        entityManager.AddComponent<Equipment.WaitingForInput>(entity);

        // Add production orders buffer so storage room can be linked even if it's not under "production"
        entityManager.AddBuffer<ProductionOrder>(entity);

        return entity;
    }

    //
    // Server update
    //
    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateAfter(typeof(Equipment.UpdateProcessingMachines))]
    public class UpdateWaitingAlchemyLabs : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate()
        {
            // The query is filled by WithStoreEntityQueryInField on the ForEach below, so the
            // system only runs when some lab matches it.
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            // Schedule
            var ecb = new EntityCommandBuffer(Allocator.TempJob);
            // Captured once so every lab switched to NeedsOperator this frame gets the same
            // timestamp.
            var time = (float) Time.ElapsedTime;
            // Operating labs are excluded so a batch in progress, whose input was cleared at
            // start, is not pushed back to waiting.
            Entities.WithName("Update_Waiting_AlchemyLabs").WithNone<MultiPhaseEquipment.Operating, PlannedForConstruction, UnderConstruction>().WithStoreEntityQueryInField(ref _query).ForEach((Entity entity, in AlchemyLab lab, in DynamicBuffer<Inventory.InventoryEntities> inventories, in MultiPhaseEquipment equipment) =>
            {
                // Index 0 is the input inventory; its slots are the zero-count placeholders
                // created by CycleAlchemyLabOrder until ingredients arrive.
                var inventory = GetBufferFromEntity<InventoryUnit>(false)[inventories[0].Value];
                var valid = true;
                if (inventory.Length == 0)
                    valid = false;
                else
                {
                    // Self validation
                    for (var i = 0; i < inventory.Length; i++)
                    {
                        // Any unfilled placeholder makes the lab invalid, e.g. stack counts [2, 0]
                        // fail while [1, 1] pass; an empty inventory also fails.
                        if (inventory[i].StackCount <= 0)
                        {
                            valid = false;
                            break;
                        }
                    }
                }

                var isWaiting = GetComponentDataFromEntity<Equipment.WaitingForInput>(true).HasComponent(entity);
                // Only the two mismatched states change anything: waiting with full input requests
                // an operator, and not waiting with incomplete input goes back to waiting; the
                // other combinations leave components as they are.
                if (isWaiting & valid)
                {
                    ecb.RemoveComponent<Equipment.WaitingForInput>(entity);
                    ecb.AddComponent(entity, new Equipment.NeedsOperator
                    {
                        Timestamp = time,
                        Priority = equipment.TaskPriority
                    });
                }
                else if (!isWaiting && !valid)
                {
                    ecb.AddComponent<Equipment.WaitingForInput>(entity);
                    ecb.RemoveComponent<Equipment.NeedsOperator>(entity);
                }
            }).Run();

            // Playback
            ecb.Playback(EntityManager);
            // Structural changes are recorded in the buffer because they can't be made while
            // iterating, then applied after Run finishes.
            ecb.Dispose();
        }
    }

    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateAfter(typeof(UpdateWaitingAlchemyLabs))]
    public class StartAlchemyLabs : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate()
        {
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            var ecb = new EntityCommandBuffer(Allocator.TempJob);
            // Shared singleton list of phase statuses, one entry looked up per item id and machine
            // through WorkPhaseManager.
            var phaseBuffer = GetSingletonBuffer<WorkPhaseStatus>();
            var statsData = World.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
            var globalModifiers = GetSingletonBuffer<Stats.GlobalModifier>();
            // Runs only for labs with an operator that are not waiting for input and not already
            // operating, i.e. after UpdateWaitingAlchemyLabs has cleared WaitingForInput.
            Entities.WithName("Start_Alchemy_Labs").WithAll<Equipment.HasOperator>().WithNone<PlannedForConstruction, UnderConstruction, Equipment.Disabled>().WithNone<Equipment.WaitingForInput, MultiPhaseEquipment.Operating>().WithStoreEntityQueryInField(ref _query).ForEach((Entity entity,
                ref MultiPhaseEquipment equipment,
                ref DynamicBuffer<Equipment.BaseProcessingBlock> baseBlocks,
                ref DynamicBuffer<Equipment.ProcessingBlock> blocks,
                in AlchemyLab lab,
                in DynamicBuffer<Inventory.InventoryEntities> inventories,
                in RoomContent content) =>
            {
                // Clear input inventory
                var inventory = GetBufferFromEntity<InventoryUnit>(false)[inventories[0].Value];
                // Each slot holding at least one unit records one ItemsUsed ledger entry with
                // Amount 1; empty slots record nothing.
                foreach (var unit in inventory)
                {
                    if (unit.StackCount <= 0)
                        continue;

                    Ledger.CreateTransaction(ecb, new Ledger.TransactionEvent
                    {
                        Category = Ledger.TransactionCategory.Items,
                        Type = Ledger.TransactionType.ItemsUsed,
                        ItemType = unit.Type,
                        DatabaseId = unit.ItemId,
                        IngredientProcesses = unit.Processes,
                        Amount = 1
                    });
                }

                // The ingredients are consumed here, which is why the Operating tag must exclude
                // this lab from the waiting check.
                inventory.Clear();

                // Set as dirty so inventory updates
                var holder = GetComponentDataFromEntity<Inventory.InventoryHolder>(true)[inventories[0].Value];
                // Holder is read from a read-only lookup, so the changed flag is written back
                // through the command buffer.
                holder.ChangedThisFrame = true;
                ecb.SetComponent(inventories[0].Value, holder);

                // Get a refence to the phase status (should be one per item type)
                WorkPhaseManager.GetStatus(phaseBuffer, equipment.ItemId, entity, out var statusIndex);

                // Setup data for the new batch
                equipment.Progress = 0f;
                // Both block indices are reset together so progress tracking starts from the first
                // block of the new batch.
                equipment.PreviousBlockIndex = 0;
                equipment.CurrentBlockIndex = 0;

                // Setup base work blocks
                var phaseStatBuffer = GetBufferFromEntity<RoomContentEntry>(false)[content.Room];
                // The room stat and the global modifier are each truncated to int before being
                // added, so fractional parts are dropped separately.
                var blockReduction = (int) Stats.GetModifier(statsData, phaseStatBuffer, StatType.ResearchWorkloadDecrease);
                blockReduction += (int) Stats.GetGlobalModifier(globalModifiers, GlobalModifierType.ResearchWorkloadDecrease);
                baseBlocks.Clear();
                {
                    // Base blocks fall back to 5 when NumWorkBlocksPerPhase is zero or less.
                    var numBlocks = lab.NumWorkBlocksPerPhase > 0 ? lab.NumWorkBlocksPerPhase : 5;
                    for (var i = 0; i < numBlocks; i++)
                        baseBlocks.Add(new Equipment.BaseProcessingBlock {NeedsOperator = true});
                }

                // Setup active work blocks
                var numBlocksToSpawn = Mathf.Max(lab.NumWorkBlocksPerPhase - blockReduction, 1);
                // Active blocks use the raw NumWorkBlocksPerPhase minus the reduction, never below
                // 1: 6 per phase with reduction 2 gives 6 base and 4 active blocks, while 0 per
                // phase gives 5 base and 1 active.
                blocks.Clear();
                for (var i = 0; i < numBlocksToSpawn; i++)
                    blocks.Add(new Equipment.ProcessingBlock {NeedsOperator = true});

                // Signal that we are operating
                ecb.AddComponent<MultiPhaseEquipment.Operating>(entity);

                // Add to work phase manager
                var status = new WorkPhaseStatus
                {
                    ItemId = equipment.ItemId,
                    Machine = entity,
                    NumCompletedPhases = 0,
                    NumPhases = lab.NumPhases,
                    PhasesInProgress = 1
                };

                // Add status and buffer in queue
                if (statusIndex == -1)
                    phaseBuffer.Add(status);
                else
                    phaseBuffer[statusIndex] = status;
            }).WithoutBurst().Run();

            // Playback
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }

    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateAfter(typeof(UpdateMultiPhaseTasks))]
    public class HandleAlchemyLabPhase : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate()
        {
            // Waits for the GameInitialized singleton so GameState and the phase buffer exist
            // before it runs.
            RequireSingletonForUpdate<GameInitialized>();
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            var ecb = new EntityCommandBuffer(Allocator.TempJob);
            var phaseBuffer = GetSingletonBuffer<WorkPhaseStatus>();
            var statData = World.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
            var gameState = GetSingleton<GameState>();
            // Random and serial are local copies modified inside the loop and stored back into
            // GameState after it, so the next frame continues from the advanced state.
            var random = gameState.Random;
            var serial = gameState.SerialNumber;
            var inventoryFromEntity = GetComponentDataFromEntity<Inventory.InventoryHolder>();
            var slotsFromEntity = GetBufferFromEntity<InventoryUnit>();
            Entities.WithStoreEntityQueryInField(ref _query).ForEach((Entity entity, ref AlchemyLab lab, ref MultiPhaseEquipment equipment, ref Equipment.ProductionStatus productionStatus,
                in WorkPhaseReady phaseReady, in DynamicBuffer<Inventory.InventoryEntities> inventories, in RoomContent content) =>
            {
                // WorkPhaseReady arrives for each finished phase; only the final one, with
                // AllPhasesComplete, produces output.
                if (phaseReady.AllPhasesComplete)
                {
                    // Index 1 is the output inventory created second in Instantiate.
                    var output = inventories[1].Value;

                    // Spawn the item, chance for bonus items
                    var numItems = 1;
                    var phaseStatBuffer = GetBufferFromEntity<RoomContentEntry>(false)[content.Room];
                    var bonusChance = Stats.GetModifier(statData, phaseStatBuffer, StatType.EquipmentOutputBonusChance);
                    // One roll per batch: with bonusChance 0.25, a roll of 0.1 yields 2 items and
                    // a roll of 0.6 yields 1.
                    if (random.NextFloat() < bonusChance)
                        numItems++;

                    var added = 0;
                    for (var i = 0; i < numItems; i++)
                    {
                        var unit = lab.Output;
                        // Each produced unit takes its own serial number, so two items from one
                        // batch get consecutive numbers.
                        unit.SerialNumber = serial++;
                        added += Inventory.AddItems(inventoryFromEntity, slotsFromEntity, output, unit, 1);
                    }

                    // The ledger records the count AddItems reports as added, and nothing is
                    // recorded when that count is 0.
                    if (added > 0)
                    {
                        Ledger.CreateTransaction(ecb, new Ledger.TransactionEvent
                        {
                            Category = Ledger.TransactionCategory.Items,
                            Type = Ledger.TransactionType.ItemsProduced,
                            ItemType = lab.Output.Type,
                            DatabaseId = lab.Output.ItemId,
                            Amount = added
                        });
                    }

                    // Signal completion
                    productionStatus.State = Equipment.ProductionState.Idle;
                    // Removing the status entry and the Operating tag frees the lab for the order
                    // cycle, which ignores only the Working state.
                    WorkPhaseManager.RemoveWork(phaseBuffer, phaseReady.ItemId, entity);

                    // Cleanup
                    ecb.RemoveComponent<Equipment.NeedsOperator>(entity);
                    ecb.RemoveComponent<MultiPhaseEquipment.Operating>(entity);
                }

                // Removed for every matching lab, including intermediate phases, so each ready
                // signal is handled once.
                ecb.RemoveComponent<WorkPhaseReady>(entity);
            }).Run();

            gameState.SerialNumber = serial;
            gameState.Random = random;
            SetSingleton(gameState);

            // Playback
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }

    [UpdateInGroup(typeof(PlanningSystemGroup))]
    [UpdateAfter(typeof(CycleProductionOrder))]
    public class CycleAlchemyLabOrder : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate()
        {
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            // Work orders and storage targets are fetched alongside the production data used by
            // CycleProductionOrder.IsStorageTargetReached.
            var workOrders = GetBuffer<WorkOrderEntry>(GetSingletonEntity<WorkOrderList>());
            var storageTargets = GetBuffer<StorageTarget>(GetSingletonEntity<StorageTargets>());
            var gameTime = GetSingleton<GameTime>();
            var data = World.GetExistingSystem<CycleProductionOrder>().GetProductionData();
            var emptyGuid = Guid.Empty;
            var inventoryDatabase = Inventory.Database.GetDatabaseForJob(Allocator.TempJob);
            var ecb = new EntityCommandBuffer(Allocator.TempJob);
            Entities.WithName("Cycle_AlchemyLab_Production_Order").WithNone<Equipment.Disabled>().WithStoreEntityQueryInField(ref _query).ForEach((Entity entity, ref Equipment.ProductionStatus production, ref AlchemyLab lab, ref MultiPhaseEquipment equipment, in DynamicBuffer<Inventory.InventoryEntities> inventories) =>
            {
                // A lab in the middle of an order keeps it; only Idle or StorageBlocked labs look
                // for a new one.
                if (production.State == Equipment.ProductionState.Working)
                    return;

                var orderBuffer = GetBufferFromEntity<ProductionOrder>()[entity];
                if (orderBuffer.Length == 0)
                    return;

                // Find a viable order to work on
                var currentOrder = new ProductionOrder();
                var validOrder = false;
                var startIndex = production.ActiveOrderIndex;

                // Evaluate storage - see if the active target is reached first
                if (production.ActiveOrderIndex >= 0 && production.ActiveOrderIndex < orderBuffer.Length &&
                    orderBuffer[production.ActiveOrderIndex].IsRepeating)
                {
                    if (!CycleProductionOrder.IsStorageTargetReached(orderBuffer[production.ActiveOrderIndex].Product, data))
                    {
                        currentOrder = orderBuffer[production.ActiveOrderIndex];
                        validOrder = true;
                    }
                }

                if (!validOrder)
                {
                    // See if there's any active targets we can work on
                    var guardrail = 0;

                    // Setup the next index if we have the same as the active
                    if (production.NextOrderIndex == production.ActiveOrderIndex)
                        production.NextOrderIndex = production.ActiveOrderIndex + 1 < orderBuffer.Length ? production.ActiveOrderIndex + 1 : 0;

                    // Round-robin search: each pass clamps the index into range, advances
                    // NextOrderIndex with wrap-around and tests the storage target. With 3 orders
                    // starting from index 1, it checks 2, 0, then stops on reaching 1 again.
                    do
                    {
                        // Are they trying to set the index out of bounds?
                        production.ActiveOrderIndex = production.NextOrderIndex;
                        if (production.ActiveOrderIndex < 0)
                            production.ActiveOrderIndex = 0;

                        if (production.ActiveOrderIndex >= orderBuffer.Length)
                            production.ActiveOrderIndex = 0;

                        production.NextOrderIndex = production.ActiveOrderIndex + 1 < orderBuffer.Length ? production.ActiveOrderIndex + 1 : 0;

                        currentOrder = orderBuffer[production.ActiveOrderIndex];
                        production.ActiveOrderSerialNumber = currentOrder.SerialNumber;
                        // A full target marks the lab StorageBlocked; that state stays if no other
                        // order qualifies.
                        if (CycleProductionOrder.IsStorageTargetReached(currentOrder.Product, data))
                        {
                            production.State = Equipment.ProductionState.StorageBlocked;
                            // Keep looking
                        }
                        else
                        {
                            // Found one!
                            validOrder = true;
                        }

                        // Check if we looped back around without finding anything
                        if (validOrder || production.ActiveOrderIndex == startIndex)
                            break;
                    } while (guardrail++ <= orderBuffer.Length);
                }

                // Fail case
                if (!validOrder)
                {
                    // Clearing ItemId tells other code no potion is being produced while every
                    // order is blocked.
                    production.ActiveOrderSerialNumber = 0;
                    equipment.ItemId = emptyGuid;
                    return;
                }

                var potion = GetComponentDataFromEntity<Potion>(true)[currentOrder.Product];
                // The potion only names its recipe; the Recipe component and ingredient buffer
                // live on the recipe's database entity.
                var recipeEntity = inventoryDatabase[potion.RecipeId].entity;
                var recipe = GetComponentDataFromEntity<Recipe>(true)[recipeEntity];
                var ingredients = GetBufferFromEntity<InventoryUnit>(false)[recipeEntity];
                equipment.ItemId = potion.Id;
                // Generate the number of ingredients
                lab.NumPhases = 0;
                var invEntity = inventories[0].Value;
                var invBuffer = GetBufferFromEntity<InventoryUnit>(false)[invEntity];
                // The input inventory is rebuilt as one zero-count slot per ingredient, with no
                // process bits set, so UpdateWaitingAlchemyLabs treats it as incomplete until each
                // slot receives stock.
                invBuffer.Clear();
                for (var i = 0; i < ingredients.Length; i++)
                {
                    var unit = InventoryUnit.MakeIngredient(ingredients[i].ItemId, new BitField32());
                    unit.StackCount = 0;
                    invBuffer.Add(unit);
                    // Each ingredient counts one phase plus one per process bit: ingredients with
                    // process bits 0b101 and 0 give (1+2)+(1+0) = 4 phases.
                    lab.NumPhases += 1 + ingredients[i].Processes.CountBits();
                }

                // Set as dirty so inventory updates
                var holder = GetComponentDataFromEntity<Inventory.InventoryHolder>(true)[invEntity];
                holder.ChangedThisFrame = true;
                ecb.SetComponent(invEntity, holder);

                // Setup output
                lab.Output = InventoryUnit.MakeItem(recipe.ResultItemId, 0, InventoryItemType.Mixture);
                // Output is a Mixture of the recipe's result item whose ResultItemId points back
                // to the potion being brewed.
                lab.Output.ResultItemId = potion.Id;
                production.State = Equipment.ProductionState.Working;
            }).Run();

            // The database copy was allocated with TempJob, so it is released once the ForEach has
            // run.
            inventoryDatabase.Dispose();

            // Playback
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
}
