/*
 * Runs a growing machine as an ECS component plus several systems that drive a four-phase cycle:
 * planting (phase 0), two growing phases (1 and 2) and harvesting (phase 3). ChangeIngredient
 * picks what to grow and swaps the artifact held by the machine. StartCultivators opens a cycle
 * and records it in the shared WorkPhaseStatus buffer. HandleCultivatorPhase reacts to each
 * WorkPhaseReady marker, either rebuilding the processing blocks for the next phase or, when all
 * phases are done, adding the harvest to the output inventory. When the output is full, the
 * unplaced harvest goes into an OutputBlocked component, which CheckBlockedCultivators retries;
 * separate systems create delivery orders for output items and return artifacts from removed
 * machines.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using static Equipment;
using static Ledger;
using static WorkOrder;
using static WorkPhaseManager;
using static WorkerTraits;


/// <summary>
/// Per-machine growing state; MultiPhaseEquipment on the same entity holds the item being grown and
/// the current phase.
/// </summary>
public struct Cultivator : IComponentData
{
    public Guid IngredientGroupId;
    /// <summary>
    /// Artifact taken from the player's inventory while the machine is set to an item; Guid.Empty
    /// means none is held, and it is given back on ingredient change or removal.
    /// </summary>
    public Guid ArtifactId;
    /// <summary>
    /// Block count for the growing phases; zero or less falls back to 8, and the scenario growth
    /// modifier is then added.
    /// </summary>
    public int NumBaseWorkBlocks;
    /// <summary>
    /// Operator-driven block count for the planting and harvest phases; zero or less falls back to
    /// 3.
    /// </summary>
    public int NumBaseActiveWorkBlocks;
    /// <summary>
    /// Base number of units per harvest; zero or less falls back to 1 before any bonus rolls.
    /// </summary>
    public int NumBaseOutputBarrels;
    /// <summary>
    /// Percent taken off the growing-phase block count; set from the Gardener trait at phase 1 and
    /// reset to 0 after harvest or an ingredient change.
    /// </summary>
    public float GrowthRateBonus;
    /// <summary>
    /// Output inventory created in InstantiateCultivator with 5 slots of one unit each, so at most
    /// 5 harvested units wait there.
    /// </summary>
    public Entity OutputInventory;
    /// <summary>
    /// Set by StartCultivators while stock in warehouses and worker inventories meets the storage
    /// target, which stops a new cycle from starting.
    /// </summary>
    public bool IsStorageBlocked;

    /// <summary>
    /// Work animation set when a cycle starts.
    /// </summary>
    [Unity.Properties.DontCreateProperty]
    public FixedString64 FirstPhaseWorkAnimation;

    /// <summary>
    /// Work animation set when the harvest phase begins.
    /// </summary>
    [Unity.Properties.DontCreateProperty]
    public FixedString64 LastPhaseWorkAnimation;

	/// <summary>
	/// Does nothing when itemId matches the current item. Guid.Empty clears the work and returns
	/// the artifact; any other id returns the old artifact, takes the new one from inventory and
	/// assigns the new work. Both paths then reset the phase and clear equipment problems.
	/// </summary>
	public static void ChangeIngredient(Entity machine, Guid itemId, Guid artifactId)
	{
		// Uses the default world's EntityManager directly, so call this from main-thread code and
		// not from inside a job.
		var em = World.DefaultGameObjectInjectionWorld.EntityManager;
		var cultivator = em.GetComponentData<Cultivator>(machine);
		var equipment = em.GetComponentData<MultiPhaseEquipment>(machine);

		if (itemId != equipment.ItemId)
		{
			// A Gardener bonus from the old cycle must not carry over to the new item.
			cultivator.GrowthRateBonus = 0f;

			if (itemId == Guid.Empty)
            {
                // Clear work phase
                WorkPhaseManager.RemoveWork(machine, equipment.ItemId);
                // Assigning Guid.Empty leaves the machine with no work after the old item's work
                // entry is removed.
                WorkPhaseManager.AssignWork(machine, Guid.Empty, false);

                // Return artifact to inventory
                Artifacts.AddToInventory(cultivator.ArtifactId, 1, 0);
                cultivator.ArtifactId = Guid.Empty;
                
                // Update cultivator
                em.SetComponentData<Cultivator>(machine, cultivator);
            }
            else
            {
                // Return current artifact to inventory
                if (cultivator.ArtifactId != Guid.Empty)
                {
                    // Only a held artifact is returned, so switching from an empty machine doesn't
                    // add anything to the inventory.
                    Artifacts.AddToInventory(cultivator.ArtifactId, 1, 0);
                }

                // Remove artifact from inventory
                Artifacts.RemoveFromInventory(artifactId, 1);
                // The cultivator is written back before AssignWork so the new artifact is stored
                // whatever that call reads or changes.
                cultivator.ArtifactId = artifactId;

                // Update cultivator
                em.SetComponentData<Cultivator>(machine, cultivator);

                // Start new job
                WorkPhaseManager.AssignWork(machine, itemId, false);

                // If not yet set, use the default storage target for raw ingredients
                var targetEntity = GameManager.Singletons.GetEntity<StorageTargets>();
                var targetBuffer = em.GetBuffer<StorageTarget>(targetEntity);
                var unit = InventoryUnit.MakeIngredient(itemId);
                // FindIndex returns -1 when no target exists for this ingredient; a target the
                // player already set is left as it is.
                var index = StorageTarget.FindIndex(targetBuffer, unit);
                if (index == -1)
                {
                    StorageTarget.SetTarget(unit, GameManager.Config.economy.defaultRawIngredientStorageTarget);
                }
            }

			// Reset the phase
			equipment = em.GetComponentData<MultiPhaseEquipment>(machine);
            equipment.Phase = 0;
			em.SetComponentData<MultiPhaseEquipment>(machine, equipment);

			// Clear any problems (storage full, etc.)
            GameEvent.Create(new EquipmentStatusChange() { Equipment = machine, SetStatus = EquipmentStatusType.AllClear });
        }
	}

	/// <summary>
	/// Rebuilds both block buffers in step so they always have equal length. Phases 0 and 3 get
	/// activeWorkBlocks blocks needing an operator. Other phases get round(numBaseBlocks × (1 −
	/// bonus/100)) blocks with a minimum of 1. Example: 8 blocks at 25% gives 6; 100% or more gives
	/// 1; −50% gives 12.
	/// </summary>
	private static void FillBlocks(DynamicBuffer<BaseProcessingBlock> baseBlocks, DynamicBuffer<Equipment.ProcessingBlock> blocks, float numBaseBlocks, int phase, int activeWorkBlocks, float growthRateBonus = 0f)
	{
		baseBlocks.Clear();
		blocks.Clear();

        // The growth bonus is ignored here, so it only shortens the growing phases.
        if (phase == 0 || phase == 3) // Planting at beginning or harvesting at end
        {
            for (int i = 0; i < activeWorkBlocks; ++i)
            {
                baseBlocks.Add(new BaseProcessingBlock { NeedsOperator = true });
                blocks.Add(new Equipment.ProcessingBlock { NeedsOperator = true });
            }
        }
        else
        {
            int numBlocks = Utils.RoundToInt(numBaseBlocks * (1f - growthRateBonus / 100f));
            // Keeps at least one block so a large bonus can't produce an empty phase.
            if (numBlocks < 1) numBlocks = 1;
            for (int i = 0; i < numBlocks; ++i)
            {
                baseBlocks.Add(new BaseProcessingBlock { NeedsOperator = false });
                blocks.Add(new Equipment.ProcessingBlock { NeedsOperator = false });
            }
        }
    }

    /// <summary>
    /// Creates the machine entity from a prefab, places it in a room and gives it its own output
    /// inventory. Returns the entity and the cultivator values that were written to it.
    /// </summary>
    public static (Entity, Cultivator) InstantiateCultivator(Entity prefab, Vector3 tilePosition, Entity room)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var instance = em.Instantiate(prefab);

        var prefabName = em.GetComponentData<EntityPrefab>(instance).PrefabName;

        em.SetComponentData(instance, new DebugName { Value = prefabName });

        var construction = em.GetComponentData<ConstructionData>(instance);
        // Centres the machine across its footprint width on x and half a tile in on z from the
        // tile's base corner.
        em.SetComponentData(instance, new Translation { Value = House.TileBaseToWorld(tilePosition) + new Vector3(construction.Size.x / 2f, 0f, 0.5f) });
        Room.AddContent(em, room, instance, tilePosition, construction.ContentType);

        // Holds the status flags that the EquipmentStatusChange events set and clear.
        em.AddComponent<EquipmentStatus>(instance); // Problems

        var cultivator = em.GetComponentData<Cultivator>(instance);

        var (outputInventory, outputHolder) = Inventory.CreateInventory(instance, true, prefabName + " Output");
        cultivator.OutputInventory = outputInventory;
        em.AddComponent<Inventory.MachineOutputInventory>(cultivator.OutputInventory);
        
        // One unit per slot matches HandleCultivatorPhase adding each harvested unit separately
        // with its own serial number.
        outputHolder.MaxSlotStack = 1;
        outputHolder.MaxSlots = 5;
        em.SetComponentData(cultivator.OutputInventory, outputHolder);

        var inventories = em.GetBuffer<Inventory.InventoryEntities>(instance);
        inventories.Add(new Inventory.InventoryEntities { Value = cultivator.OutputInventory });
        // Linking the inventory means destroying the machine through its LinkedEntityGroup also
        // destroys its output inventory.
        var linkedEntityGroup = em.AddBuffer<LinkedEntityGroup>(instance);
        linkedEntityGroup.Add(new LinkedEntityGroup { Value = cultivator.OutputInventory });

        {
            // The new OutputInventory reference exists only in the local copy until this write.
            em.SetComponentData(instance, cultivator);
            return (instance, cultivator);
        }
    }

    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateBefore(typeof(UpdateMultiPhaseTasks))]
    public partial class StartCultivators : SystemBase
    {
        /// <summary>
        /// Filled from the ForEach below and used so the system only updates while idle cultivators
        /// exist.
        /// </summary>
        private EntityQuery _query;

        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
            RequireForUpdate(_query);
        }

        /// <summary>
        /// Starts a cycle on each idle, built, unblocked cultivator that has an item and whose
        /// storage target isn't met yet.
        /// </summary>
        protected override void OnUpdate()
        {
            var emptyGuid = Guid.Empty;
            var storageTargets = EntityManager.GetBuffer<StorageTarget>(GetSingletonEntity<StorageTargets>());
            // The temporary arrays made with Allocator.TempJob are disposed after Run at the end
            // of this method.
            var warehouseEntities = GetEntityQuery(ComponentType.ReadOnly<Inventory.WarehouseInventory>()).ToEntityArray(Allocator.TempJob);
            var slotsFromEntity = GetBufferFromEntity<InventoryUnit>();
            var workerInventoryEntities = Inventory.GetWorkerInventoryEntities(Allocator.TempJob);
            var phaseBuffer = EntityManager.GetBuffer<WorkPhaseStatus>(GetSingletonEntity<WorkPhaseContainer>());
            // Adding Operating is a structural change, so it is recorded here and played back
            // after the loop finishes.
            var ecb = new EntityCommandBuffer(Allocator.TempJob);
            var scenarioGrowthModifier = GameManager.Config.scenario.ingredientGrowthModifier;

            var inventoryFromEntity = GetComponentDataFromEntity<Inventory.InventoryHolder>();

            Entities
                .WithName("Start_Cultivator")
                .WithNone<MultiPhaseEquipment.Operating, PlannedForConstruction, UnderConstruction>()
                .WithNone<OutputBlocked>()
                .WithStoreEntityQueryInField(ref _query)
                .ForEach((
                    Entity entity,
                    ref Cultivator cultivator,
                    ref MultiPhaseEquipment equipment,
                    ref DynamicBuffer<BaseProcessingBlock> baseBlocks,
                    ref DynamicBuffer<Equipment.ProcessingBlock> blocks,
                    in RoomContent content
                ) => {
                    // A machine without an item stays idle.
                    if (equipment.ItemId == emptyGuid)
                        return;

                    // Don't start while the storage target for this ingredient is already met
                    var item = InventoryUnit.MakeIngredient(equipment.ItemId);
                    var minTarget = StorageTarget.GetTarget(storageTargets, item);
                    // A target of 0 never blocks. Example: target 10, 7 in warehouses and 3
                    // carried by workers gives 10 >= 10, so the machine is blocked and waits.
                    if (minTarget > 0 &&
                        Inventory.GetNumUnitsInInventories(item, warehouseEntities, slotsFromEntity) +
                        Inventory.GetNumUnitsInInventories(item, workerInventoryEntities, slotsFromEntity) >= minTarget)
                    {
                        cultivator.IsStorageBlocked = true;
                        return;
                    }
                    else
                    {
                        cultivator.IsStorageBlocked = false;
                    }

                    // Start work phase
                    WorkPhaseManager.GetStatus(phaseBuffer, equipment.ItemId, entity, out var index);
                    equipment.Progress = 0f;
                    equipment.PreviousBlockIndex = 0;
                    equipment.CurrentBlockIndex = 0;

                    var numWorkerBlocks = cultivator.NumBaseWorkBlocks > 0 ? cultivator.NumBaseWorkBlocks : 8;

                    // The scenario modifier adds directly to the block count, so a negative value
                    // shortens the growing phases.
                    numWorkerBlocks += scenarioGrowthModifier;

                    var activeWorkBlocks = cultivator.NumBaseActiveWorkBlocks > 0 ? cultivator.NumBaseActiveWorkBlocks : 3;
                    
                    ecb.AddComponent<MultiPhaseEquipment.Operating>(entity);
                    // A fresh entry with four phases, none completed and one in progress.
                    var phase = new WorkPhaseStatus
                    {
                        ItemId = equipment.ItemId,
                        Machine = entity,
                        NumCompletedPhases = 0,
                        NumPhases = 4,
                        PhasesInProgress = 1,
                    };
                    if (index == -1)
                    {
                        phaseBuffer.Add(phase);
                    }
                    else
                    {
                        phaseBuffer[index] = phase;
                    }

                    // Phase 0 is planting, so these are operator blocks; the growth bonus is not
                    // used here.
                    FillBlocks(baseBlocks, blocks, numWorkerBlocks, phase: 0, activeWorkBlocks);

                    // Remove Potion Vaporizer fumigation, if one is active
                    var contents = GetBuffer<RoomContentEntry>(content.Room);
                    // Each Potion Vaporizer in the same room has RemoveFromAllSlots applied with
                    // an amount of 1 to the first inventory listed for it.
                    foreach (var roomEntry in contents)
                    {
                        if (HasComponent<PotionVaporizer>(roomEntry.Value))
                        {
                            var outputInventoryBuffer = GetBuffer<Inventory.InventoryEntities>(roomEntry.Value);
                            var outputInventory = outputInventoryBuffer[0].Value;
                            Inventory.RemoveFromAllSlots(inventoryFromEntity, slotsFromEntity, outputInventory, 1);
                        }
                    }

                    var operatorAnimationComponent = GetComponent<OperatorAnimation>(entity);
                    operatorAnimationComponent.WorkAnimation = cultivator.FirstPhaseWorkAnimation;
                    // Set through the command buffer, so the animation changes when the buffer is
                    // played back after the loop.
                    ecb.SetComponent(entity, operatorAnimationComponent);
                }).Run();

                // Playback follows Run, which has already finished on the main thread, and the
                // arrays are released after playback.
                ecb.Playback(EntityManager);
                ecb.Dispose();

                warehouseEntities.Dispose();
                workerInventoryEntities.Dispose();
        }
	}

    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateAfter(typeof(UpdateMultiPhaseTasks))]
    public partial class HandleCultivatorPhase : SystemBase
    {
        private EntityQuery _query;    

        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            var ingredientGroupCache = World.GetExistingSystem<Database.DatabaseSystem>().ingredientGroupCache;

            var statData = World.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
            // Seeds from a range that starts at 1 because Unity.Mathematics.Random does not accept
            // a zero seed.
            var random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(1, int.MaxValue));

            var cropSizeBonusChance = GameManager.Config.economy.cropSizeBonusChance;
            var shroomsId = Database.GetIngredientGroup("Mushrooms").Id;
            var shroomsCropSizeBonusChance = GameManager.Config.economy.shroomsCropSizeBonusChance;

            var traitData = World.GetExistingSystem<Database.DatabaseSystem>().workerTraitLookup;
            var workerTraitCropSizeBonusChance = GameManager.Config.economy.workerTraitCropSizeBonusChance;
            var herbsId = Database.GetIngredientGroup("Herbs").Id;
            var herbsCropSizeBonusChance = GameManager.Config.economy.herbsCropSizeBonusChance;
            
            // Local copy of the global serial counter; it is increased once per harvested unit and
            // saved back to GameState after the loop.
            var serial = GetSingleton<GameState>().SerialNumber;
            var inventoryHolderFromEntity = GetComponentDataFromEntity<Inventory.InventoryHolder>();
            var slotsFromEntity = GetBufferFromEntity<InventoryUnit>();
            var ecb = World.GetOrCreateSystem<EquipmentCommandBufferSystem>().CreateCommandBuffer();

            var totalProduced = 0;

            var phaseBuffer = EntityManager.GetBuffer<WorkPhaseStatus>(GetSingletonEntity<WorkPhaseContainer>());
            var scenarioGrowthModifier = GameManager.Config.scenario.ingredientGrowthModifier;

            Entities
                .WithNone<OutputBlocked>()
                .WithStoreEntityQueryInField(ref _query)
                .ForEach((
                    Entity entity,
                    ref Cultivator cultivator,
                    ref MultiPhaseEquipment equipment,
                    ref DynamicBuffer<BaseProcessingBlock> baseBlocks,
                    ref DynamicBuffer<Equipment.ProcessingBlock> blocks,
                    in RoomContent content,
                    in WorkPhaseReady phaseReady
                ) => {
                    // Maps the item to its ingredient group, which chooses the mushroom or herb
                    // bonuses below.
                    ingredientGroupCache.TryGetValue(equipment.ItemId, out var ingredientGroupId);

                    var roomContents = GetBuffer<RoomContentEntry>(content.Room);

                    // Harvest branch: works out the unit count from separate random rolls, then
                    // adds the units to the output inventory.
                    if (phaseReady.AllPhasesComplete)
                    {
                        // Output products
                        var worker = GetComponent<HasOperator>(entity).Worker;
                        var traits = GetBuffer<WorkerTraitEntry>(worker);
                        var numProducts = cultivator.NumBaseOutputBarrels > 0 ? cultivator.NumBaseOutputBarrels : 1;

                        // Example: base 1, modifier 2 and a roll under cropSizeBonusChance gives 3
                        // units.
                        var cropSizeModifier = (int)Stats.GetModifier(statData, roomContents, StatType.HarvestCropSize);
                        if (cropSizeModifier > 0 && random.NextFloat() < cropSizeBonusChance)
                        {
                            numProducts += cropSizeModifier;
                        }

                        // The modifier itself is the probability, so 0.1 gives a 10% chance of one
                        // extra unit.
                        var outputChanceModifier = Stats.GetModifier(statData, roomContents, StatType.EquipmentOutputBonusChance);
                        if (random.NextFloat() < outputChanceModifier)
                        {
                            numProducts++;
                        }

                        if (ingredientGroupId == shroomsId)
                        {
                            var shroomsCropSizeModifier = (int)Stats.GetModifier(statData, roomContents, StatType.HarvestShroomsCropSize);
                            if (shroomsCropSizeModifier > 0 && random.NextFloat() < shroomsCropSizeBonusChance)
                            {
                                numProducts += shroomsCropSizeModifier;
                            }
                            // The worker trait bonus is a second roll, apart from the room stat
                            // roll above, so both can apply to the same harvest.
                            GetValues(in traitData, in traits, WorkerTrait.Spore_Finger, out var workerCropSizeModifier, out var _);
                            if (workerCropSizeModifier > 0f && random.NextFloat() < workerTraitCropSizeBonusChance)
                            {
                                numProducts += (int)workerCropSizeModifier;
                            }
                        }
                        else if (ingredientGroupId == herbsId)
                        {
                            var herbsCropSizeModifier = (int)Stats.GetModifier(statData, roomContents, StatType.HarvestHerbsCropSize);
                            if (herbsCropSizeModifier > 0 && random.NextFloat() < herbsCropSizeBonusChance)
                            {
                                numProducts += herbsCropSizeModifier;
                            }
                            GetValues(in traitData, in traits, WorkerTrait.Green_Thumb, out var workerCropSizeModifier, out var _);
                            if (workerCropSizeModifier > 0f && random.NextFloat() < workerTraitCropSizeBonusChance)
                            {
                                numProducts += (int)workerCropSizeModifier;
                            }
                        }

                        // Potion Vaporizer: Add crop size bonus
                        foreach (var r in roomContents)
                        {
                            if (HasComponent<PotionVaporizer>(r.Value))
                            {
                                var vaporizer = GetComponent<PotionVaporizer>(r.Value);
                                numProducts += PotionVaporizer.RollCropSizeBonus(vaporizer, random);
                            }
                        }

                        // Add products to output inventory
                        var entry = InventoryUnit.MakeIngredient(equipment.ItemId);
                        var numAdded = 0;
                        // Each unit is added separately with its own serial, so it takes its own
                        // one-unit slot and can get its own delivery order.
                        for (var i = 0; i < numProducts; i++)
                        {
                            var item = InventoryUnit.MakeIngredient(equipment.ItemId);

                            // Need unique serial number because of sorting
                            item.SerialNumber = serial++; 
                            numAdded += Inventory.AddItems(inventoryHolderFromEntity, slotsFromEntity, cultivator.OutputInventory, item, 1);
                        }
                        // The ledger records only units that were actually placed; units left over
                        // are counted later by nothing in this method.
                        if (numAdded > 0)
                        {
                            Ledger.CreateTransaction(ecb, new TransactionEvent()
                            {
                                Category = TransactionCategory.Items,
                                Type = TransactionType.ItemsProduced,
                                ItemType = InventoryUnitType.Ingredient,
                                DatabaseId = equipment.ItemId,
                                Amount = numAdded,
                            });
                            totalProduced += numAdded;
                        }

                        // If the output inventory is full, mark the cultivator as blocked
                        if (numAdded < numProducts)
                        {
                            UnityEngine.Debug.Log($"*** BLOCKED {entity}");
                            var leftoverProduct = InventoryUnit.MakeIngredient(equipment.ItemId);
                            leftoverProduct.StackCount = numProducts - numAdded;
                            ecb.AddComponent<OutputBlocked>(entity, new OutputBlocked { PendingResult = leftoverProduct });
                            GameEvent.Create(ecb, new EquipmentStatusChange() { Equipment = entity, SetStatus = EquipmentStatusType.OutputBlocked });
                        }

                        // Resets the cycle; removing Operating lets StartCultivators pick the
                        // machine up again once it is no longer OutputBlocked.
                        cultivator.GrowthRateBonus = 0f;
                        equipment.Phase = 0;

                        // End the work
                        WorkPhaseManager.RemoveWork(phaseBuffer, equipment.ItemId, entity);
                        ecb.RemoveComponent<NeedsOperator>(entity);
                        ecb.RemoveComponent<MultiPhaseEquipment.Operating>(entity);
                    }
                    else
                    {
                        // Non-final phase: moves forward one phase and rebuilds the blocks for it.
                        equipment.Phase++;

                        // Gardener (Trait): Once per harvest (cycle completion), apply the trait bonus, which remains static
                        // until harvest completion
                        if (equipment.Phase == 1)
                        {
                            // Read only at phase 1, so the trait bonus stays fixed for the rest of
                            // the cycle even if the operator changes.
                            var gardenerWorker = GetComponent<HasOperator>(entity).Worker;
                            var gardenerTraits = GetBuffer<WorkerTraitEntry>(gardenerWorker);
                            GetValues(in traitData, in gardenerTraits, WorkerTrait.Gardener, out var gardenerBonus, out var _);
                            cultivator.GrowthRateBonus = gardenerBonus;
                        }
                        var growthRateBonus = cultivator.GrowthRateBonus;

                        // Calculate equipment block size based on multiple factors
                        if (equipment.Phase > 0 && equipment.Phase < 3) // Planting or growing phases
                        {
                            growthRateBonus += Stats.GetModifier(statData, roomContents, StatType.HarvestGrowthRate);
                            if (ingredientGroupId == shroomsId)
                            {
                                growthRateBonus += Stats.GetModifier(statData, roomContents, StatType.HarvestShroomsGrowthRate);
                            }
                            else if (ingredientGroupId == herbsId)
                            {
                                growthRateBonus += Stats.GetModifier(statData, roomContents, StatType.HarvestHerbsGrowthRate);
                            }
                        }
                        
                        // Potion Vaporizer: Add growth rate bonus
                        foreach (var r in roomContents)
                        {
                            if (HasComponent<PotionVaporizer>(r.Value))
                            {
                                var vaporizer = GetComponent<PotionVaporizer>(r.Value);
                                growthRateBonus += vaporizer.GrowthRateBonus;
                            }
                        }

                        var scenarioGrowthRateBonus = scenarioGrowthModifier;

                        var numWorkerBlocks = cultivator.NumBaseWorkBlocks > 0 ? cultivator.NumBaseWorkBlocks : 8;
                        numWorkerBlocks += scenarioGrowthRateBonus;

                        var activeWorkBlocks = cultivator.NumBaseActiveWorkBlocks > 0 ? cultivator.NumBaseActiveWorkBlocks : 3;
                        // The block layout follows the completed-phase count from the marker, so
                        // after the planting phase completes this builds growing blocks.
                        FillBlocks(baseBlocks, blocks, numWorkerBlocks, phaseReady.NumCompletedPhases, activeWorkBlocks, growthRateBonus);

                        // With three of four phases complete, the next phase is the harvest.
                        if (phaseReady.NumCompletedPhases == (4 - 1))
                        {
                            var operatorAnimationComponent = GetComponent<OperatorAnimation>(entity);
                            operatorAnimationComponent.WorkAnimation = cultivator.LastPhaseWorkAnimation;
                            ecb.SetComponent(entity, operatorAnimationComponent);
                        }
                    }

                    // Removing the marker keeps the same phase from advancing again before
                    // UpdateMultiPhaseTasks signals the next one.
                    ecb.RemoveComponent<WorkPhaseReady>(entity);
                }).Run();

            // Saving the counter keeps serial numbers unique across frames; the ForEach ran on the
            // main thread, so its changes to serial are kept.
            var gameState = GetSingleton<GameState>();
            gameState.SerialNumber = serial;
            SetSingleton(gameState);
        }
	}

    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateAfter(typeof(UpdateMultiPhaseTasks))]
	public partial class CheckBlockedCultivators : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate() {
            RequireSingletonForUpdate<GameInitialized>();
            RequireForUpdate(_query);
        }

        protected override void OnUpdate() {
            // Commands from this scheduled job are played back by EquipmentCommandBufferSystem,
            // which is told to wait for the job below.
            var ecb = World.GetOrCreateSystem<EquipmentCommandBufferSystem>().CreateCommandBuffer();
            var inventoryHolderFromEntity = GetComponentDataFromEntity<Inventory.InventoryHolder>();
            var slotsFromEntity = GetBufferFromEntity<InventoryUnit>();

            Entities
                .WithNone<PlannedForConstruction, UnderConstruction>()
                .WithStoreEntityQueryInField(ref _query)
                .ForEach((Entity entity, ref Cultivator cultivator, ref OutputBlocked blocked) => {
                    // Still blocked?
                    _ = inventoryHolderFromEntity[cultivator.OutputInventory];
                    var pendingResult = blocked.PendingResult;
                    // Adds the whole pending stack at once; AddItems returns how many units fit.
                    var numAdded = Inventory.AddItems(inventoryHolderFromEntity, slotsFromEntity, cultivator.OutputInventory, pendingResult, pendingResult.StackCount);
                    if (numAdded > 0)
                    {
                        // Example: 3 pending, 1 slot free gives 1 added and 2 kept; only when the
                        // count reaches 0 are the block and the problem status cleared.
                        pendingResult.StackCount -= numAdded;
                        if (pendingResult.StackCount <= 0)
                        {
                            ecb.RemoveComponent<OutputBlocked>(entity);
                            GameEvent.Create(ecb, new EquipmentStatusChange() { Equipment = entity, SetStatus = EquipmentStatusType.AllClear });
                        }
                        else
                        {
                            blocked.PendingResult = pendingResult;
                        }
                    }
                }).Schedule();
            // Without this handle, the command buffer could be played back while the job is still
            // writing to it.
            World.GetOrCreateSystem<EquipmentCommandBufferSystem>().AddJobHandleForProducer(Dependency);
		}
    }

    /// <summary>
    /// Returns the artifacts of removed cultivators to the player's inventory
    /// </summary>
    [UpdateInGroup(typeof(GameSimulationGroup))]
    [UpdateBefore(typeof(CleanupRemovedRoomContent))]
    public partial class HandleRemovedCultivators : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate()
        {
            _query = GetEntityQuery(new[] {
                ComponentType.ReadOnly<Cultivator>(),
                ComponentType.ReadOnly<RoomContent.Removed>()
            });

            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            // The three arrays come from the same query, so index i refers to the same entity in
            // each.
            var entityList = _query.ToEntityArray(Allocator.TempJob);
            var plantingList = _query.ToComponentDataArray<Cultivator>(Allocator.TempJob);
            var removedList = _query.ToComponentDataArray<RoomContent.Removed>(Allocator.TempJob);

            for(int i = 0; i < entityList.Length; i++)
            {
                // A machine moved to another room keeps its artifact, so nothing is returned.
                if (removedList[i].MovedToRoom != Entity.Null) // Moved to another room
                {
                    continue;
                }

                // Only a held artifact is returned, so a machine with no artifact adds nothing to
                // the inventory.
                if(plantingList[i].ArtifactId != Guid.Empty)
                {
                    Artifacts.AddToInventory(plantingList[i].ArtifactId, 1, 0);
                }
            }

            entityList.Dispose();
            plantingList.Dispose();
            removedList.Dispose();
        }
    }

    /// <summary>
    /// Submits work orders to move the products waiting in cultivator output inventories to the warehouse
    /// </summary>
    [UpdateInGroup(typeof(PlanningSystemGroup))]
    [UpdateAfter(typeof(CycleProductionOrder))]
    public partial class DeliverCultivatorOutputToWarehouse : SystemBase
    {
        protected override void OnUpdate()
        {
            // Orders are created through the command buffer, so new orders appear in this buffer
            // only after playback.
            var orderList = GetSingletonEntity<WorkOrderList>();
            var orderBuffer = EntityManager.GetBuffer<WorkOrderEntry>(orderList);
            var time = (float)GetSingleton<GameTime>().Time;
            var deliveryPriority = GameManager.Config.workers.deliveryTaskPriority;

            var ecb = World.GetOrCreateSystem<EquipmentCommandBufferSystem>().CreateCommandBuffer();
            
            Entities
                .WithName("Move_Cultivator_Output")
                .WithNone<PlannedForConstruction, UnderConstruction>()
                .ForEach((
                    Entity entity,
                    in Cultivator cultivator
                ) => {
                    // Generate one work order per item parked waiting in output
                    var barrel = GetBuffer<InventoryUnit>(cultivator.OutputInventory);
                    // Each slot holds at most one unit, so each non-empty slot yields at most one
                    // order.
                    foreach (var item in barrel) {
                        if (item.StackCount == 0) continue;
                        // An unassigned order for the same item that can collect from the
                        // warehouse and outputs already covers this item, so no new order is
                        // needed.
                        var foundOrderIndex = WorkOrderPlanner.FindOrderWithItem(orderBuffer, item);
                        if (foundOrderIndex != -1) {
                            // Skip items already covered by an unassigned order from the warehouse and outputs
                            var foundOrderEntity = orderBuffer[foundOrderIndex].Entity;
                            var order = GetComponent<WorkOrder>(foundOrderEntity);
                            if(order.DeliveryFromType == NPCTaskDeliver.InventoryType.WarehouseAndOutputs &&
                               !HasComponent<WorkOrder.IsAssigned>(foundOrderEntity))
                            {
                                continue;
                            }
                        }

                        // One order per item, matched on serial number -- no new order when one with the same
                        // serial number is already in the WorkOrderList
                        var foundOrderIndexSerial = WorkOrderPlanner.FindOrderWithSerial(orderBuffer, item.SerialNumber);
                        if (foundOrderIndexSerial == -1) {
                            var order = new WorkOrder {
                                Timestamp = time,
                                Priority = deliveryPriority,
                                Type = OrderType.DeliverItems,
                                DeliveryToType = NPCTaskDeliver.InventoryType.Warehouse,
                                Item = item,
                                FromInventory = cultivator.OutputInventory,
                            };
                            var newOrderEntity = ecb.CreateEntity();
                            ecb.AddComponent(newOrderEntity, order);
                            ecb.AddComponent(newOrderEntity, new DebugName { Value = "Work Order: Cultivator Output -> Warehouse" });
                            // The list entry keeps the item and serial so FindOrderWithItem and
                            // FindOrderWithSerial can match it in later updates.
                            ecb.AppendToBuffer(orderList, new WorkOrderEntry {
                                Type = order.Type, Entity = newOrderEntity,
                                Item = item, SerialNumber = item.SerialNumber,
                            });
                        }
                    }
                }).Run();
        }
    }
}
