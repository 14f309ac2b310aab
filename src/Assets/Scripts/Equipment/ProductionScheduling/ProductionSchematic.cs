/*
 * Builds and maintains production schematics as entities. Each schematic ties a product, a recipe
 * and a cooker to a buffer of processing steps, and each step can be assigned to a machine.
 * FillSchematic expands ingredients into ordered steps: it removes stale entries and their machine
 * orders, adds the missing steps, then sorts the buffer in place. SendOrders turns machine
 * assignments into ProductionOrder entries on machine buffers. Those orders are linked back to the
 * schematic through SchematicLink records and numbered from the game state's serial counter. Most
 * helpers query the default world's EntityManager directly.
 */
using System;
using System.Runtime.InteropServices;
using BovineLabs.Event;
using BovineLabs.Event.Containers;
using static Equipment;
using static RoomContent;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[StructLayout(LayoutKind.Auto)]
public struct ProductionSchematic : IComponentData
{
    public Entity Product;
    public Entity Recipe;
    public InventoryUnit Ingredient;

    public Entity Cooker; // cauldron or lab
    
    /// <summary>
    /// One processing step of a schematic. Ingredient holds the item with only this step's process
    /// bit set, or with no bits for an unprocessed ingredient. RequiredProcesses holds the bits
    /// that earlier steps apply first. Machine is the assigned processor, or Entity.Null when none
    /// is assigned.
    /// </summary>
    public struct ProcessingEntry : IBufferElementData, IEquatable<ProcessingEntry>
    {
        public InventoryUnit Ingredient;
        public BitField32 RequiredProcesses;
        public Entity Machine;
        public bool NotLinked;

        /// <summary>
        /// Compares Ingredient and Machine only, so RequiredProcesses and NotLinked take no part in
        /// equality.
        /// </summary>
        public bool Equals(ProcessingEntry other)
        {
            return Ingredient.Equals(other.Ingredient) && Machine == other.Machine;
        }
    }

    /// <summary>
    /// Orders steps first by the position of their item in the recipe, then by process value, so
    /// that each ingredient's steps end up grouped together.
    /// </summary>
    struct SchematicIngredientComparer : System.Collections.Generic.IComparer<ProcessingEntry>
    {
        public NativeArray<InventoryUnit> recipeIngredients;
        public IngredientProcessResult[] processPriority;

        public int Compare(ProcessingEntry a, ProcessingEntry b)
        {
            int recipeIndexA = FindRecipeIndex(a.Ingredient);
            int recipeIndexB = FindRecipeIndex(b.Ingredient);
            if (recipeIndexA != recipeIndexB)
            {
                // An item missing from recipeIngredients gets index -1, which sorts it before
                // every recipe ingredient.
                return recipeIndexA.CompareTo(recipeIndexB);
            }

            // This compares the integer value of the first matching process flag, not that flag's
            // position in processPriority. An unprocessed unit returns -1 and sorts before the
            // processed steps of the same item.
            return FindProcessPriority(a.Ingredient).CompareTo(FindProcessPriority(b.Ingredient));
        }

        int FindRecipeIndex(InventoryUnit unit)
        {
            for (int i = 0; i < recipeIngredients.Length; i++)
            {
                if (recipeIngredients[i].ItemId == unit.ItemId)
                {
                    return i;
                }
            }
            return -1;
        }

        int FindProcessPriority(InventoryUnit unit)
        {
            foreach (var processResult in processPriority)
            {
                // The enum value doubles as the bit index tested in Processes.
                int mask = (int) processResult;
                if (unit.Processes.IsSet((int) mask))
                {
                    return mask;
                }
            }
            return -1;
        }
    }
    

    /// <summary>
    /// Creates the schematic entity with a debug name, its component and an empty step buffer, then
    /// fills the buffer from the recipe. The product entity is looked up in the inventory database
    /// by the potion's id. The returned struct is the one added, with Ingredient left at its
    /// default.
    /// </summary>
    public static (Entity, ProductionSchematic) CreateSchematic(Potion potion, Entity recipeEntity, Entity cooker)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity schematicEntity = em.CreateEntity();
        
        em.AddComponentData(schematicEntity, new DebugName()
        {
            Value = $"Schematic: {potion.Name}"
        });

        var recipeData = em.GetComponentData<Recipe>(recipeEntity);
        var recipeItemData = Inventory.Database.GetUnit(potion.Id);
        var productEntity = recipeItemData.entity;
        var schematicData = new ProductionSchematic
        {
            Product = productEntity,
            Recipe = recipeEntity,
            Cooker = cooker,
        };
        em.AddComponentData(schematicEntity, schematicData);
        em.AddBuffer<ProcessingEntry>(schematicEntity);
        
        // The component and buffer must exist before this call, because FillSchematic reads both
        // back from the entity.
        FillSchematic(schematicEntity);
        return (schematicEntity, schematicData);
    }

    /// <summary>
    /// Builds a schematic for a single ingredient. Product, Recipe and Cooker stay Entity.Null. An
    /// ingredient with no process bits yields an empty buffer, because the single-ingredient
    /// FillSchematic only adds steps for processed units.
    /// </summary>
    public static (Entity, ProductionSchematic) CreateIngredientSchematic(InventoryUnit ingredient)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity schematicEntity = em.CreateEntity();

        ProductionSchematic data = default;
        em.AddComponentData(schematicEntity, data);
        em.AddBuffer<ProcessingEntry>(schematicEntity);

        FillSchematic(schematicEntity, ingredient);
        _ = em.GetBuffer<ProcessingEntry>(schematicEntity);

        return (schematicEntity, data);
    }

    /// <summary>
    /// Returns the first schematic that matches both product and cooker, after clearing any machine
    /// references that point to destroyed entities. If none matches, it builds a new one from the
    /// product's Potion component and the recipe entity registered under the potion's RecipeId.
    /// </summary>
    public static (Entity, ProductionSchematic) GetSchematic(Entity product, Entity cooker)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = em.CreateEntityQuery(typeof(ProductionSchematic));
        var entities = query.ToEntityArray(Allocator.TempJob);
        var schematics = query.ToComponentDataArray<ProductionSchematic>(Allocator.TempJob);
        Entity result = Entity.Null;
        var resultData = new ProductionSchematic();

        for (var i = 0; i < entities.Length; i++)
        {
            if (schematics[i].Product == product && schematics[i].Cooker == cooker)
            {
                result = entities[i];
                resultData = schematics[i];
                
                CheckValidEntities(result);
                break;
            }
        }

        entities.Dispose();
        schematics.Dispose();
        // The temporary arrays and the query are disposed before any creation path runs, so that
        // path never holds them.
        query.Dispose();

        if (result != Entity.Null)
        {
            return (result, resultData);
        }

        var potion = em.GetComponentData<Potion>(product);
        var recipeEntry = Inventory.Database.GetUnit(potion.RecipeId);

        return CreateSchematic(potion, recipeEntry.entity, cooker);

    }

    /// <summary>
    /// DynamicBuffer elements are struct copies, so a cleared Machine has to be written back by
    /// index to take effect.
    /// </summary>
    public static void CheckValidEntities(Entity schematicEntity)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        DynamicBuffer<ProcessingEntry> processingEntries = em.GetBuffer<ProcessingEntry>(schematicEntity);
        for (var i = 0; i < processingEntries.Length; i++)
        {
            var entry = processingEntries[i];
            if (entry.Machine != Entity.Null && !em.Exists(entry.Machine))
            {
                entry.Machine = Entity.Null;
                processingEntries[i] = entry;
            }
        }
    }

    /// <summary>
    /// Destroys every schematic matching the pair, not just the first. The arrays are snapshots
    /// taken before the loop, so destroying entities does not disturb the iteration.
    /// </summary>
    public static void DestroySchematic(Entity product, Entity cooker)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = em.CreateEntityQuery(typeof(ProductionSchematic));
        var entities = query.ToEntityArray(Allocator.TempJob);
        var schematics = query.ToComponentDataArray<ProductionSchematic>(Allocator.TempJob);
        for (var i = 0; i < entities.Length; i++)
        {
            if (schematics[i].Product == product && schematics[i].Cooker == cooker)
            {
                em.DestroyEntity(entities[i]);
            }
        }

        entities.Dispose();
        schematics.Dispose();
        query.Dispose();
    }

    /// <summary>
    /// Removes the orders of every step on every schematic owned by the cooker, then the schematics
    /// themselves. Both kinds of change are recorded in one command buffer and only applied at
    /// Playback. The step lists come from the CycleProductionOrder system's lookup, not from the
    /// entities' buffers.
    /// </summary>
    public static void DestroyCookerSchematics(Entity cooker)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = em.CreateEntityQuery(typeof(ProductionSchematic));
        var entities = query.ToEntityArray(Allocator.TempJob);
        var schematics = query.ToComponentDataArray<ProductionSchematic>(Allocator.TempJob);

        var lookup = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CycleProductionOrder>().GetSchematicLookup();
        var removeOrders = new EntityCommandBuffer(Allocator.TempJob);
        for (var i = 0; i < entities.Length; i++)
        {
            if (schematics[i].Cooker == cooker)
            {
                var processingEntities = lookup.ProcessingEntries[entities[i]];
                foreach (var ingredient in processingEntities)
                {
                    // The command buffer is created here, so RemoveOrderForProcessingEntry takes
                    // its batched delete path.
                    RemoveOrderForProcessingEntry(removeOrders, entities[i], ingredient);
                }
                removeOrders.DestroyEntity(entities[i]);
            }
        }

        removeOrders.Playback(em);
        removeOrders.Dispose();
        
        entities.Dispose();
        schematics.Dispose();
        query.Dispose();
    }

    /// <summary>
    /// Moves and creates machine production orders corresponding to the schematic.
    /// </summary>
    /// <param name="ecb"></param>
    /// <param name="schematic"></param>
    /// <param name="oldEntries"></param>
    /// <param name="newEntries"></param>
    /// <param name="onlyChanged"></param>
    /// <param name="addNewEntries"></param>
    public static void SendOrders(EntityCommandBuffer ecb, Entity schematic, NativeArray<ProcessingEntry> oldEntries, NativeArray<ProcessingEntry> newEntries, bool onlyChanged, bool addNewEntries = true)
    {
        // The two arrays are paired by index, so newEntries must be at least as long as
        // oldEntries, and entry i must describe the same step in both.
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;

        var gameState = GameManager.Instance.GetGameState();
        // New orders take consecutive serial numbers starting at the stored counter. The counter
        // is written back only if at least one order was added.
        int serialNumber = gameState.SerialNumber;
        for (int i = 0; i < oldEntries.Length; i++)
        {
            // With onlyChanged false, every step is re-sent even if its machine did not change.
            // The old machine's order is then deleted and the new one re-added or re-linked.
            if (oldEntries[i].Machine != newEntries[i].Machine | !onlyChanged)
            {
                if (oldEntries[i].Machine != Entity.Null)
                {
                    ProductionOrder.DeleteSchematicOrder(oldEntries[i].Machine, schematic, oldEntries[i].Ingredient, default);
                }

                if (newEntries[i].Machine != Entity.Null && addNewEntries)
                {
                    
                    InventoryUnit ingredient = newEntries[i].Ingredient;
                    var targets = em.GetBuffer<StorageTarget>(GameManager.Singletons.GetEntity<StorageTargets>());
                    // Gives the step's single-process item a default storage target when it has no
                    // target yet. A later check does the same for the RequiredProcesses variant.
                    if (ingredient.Processes.Value != 0 &&
                        StorageTarget.FindIndex(targets, ingredient) == -1)
                    {
                        StorageTarget.SetTarget(ingredient, GameManager.Config.economy.defaultProcessedIngredientStorageTarget);
                    }

                    // The order item carries the bits that must already be applied. For example, a
                    // step whose Ingredient has only process C and whose RequiredProcesses is {A}
                    // produces an order for the item with {A}.
                    ingredient.Processes = newEntries[i].RequiredProcesses;

                    if (ingredient.Processes.Value != 0 &&
                        StorageTarget.FindIndex(targets, ingredient) == -1)
                    {
                        StorageTarget.SetTarget(ingredient, GameManager.Config.economy.defaultProcessedIngredientStorageTarget);
                    }
                    
                    bool found = false;
                    // Production order already exists
                    var linkBuf = em.GetBuffer<SchematicLink>(newEntries[i].Machine);
                    var orderBuf = em.GetBuffer<ProductionOrder>(newEntries[i].Machine);
                    // Without a schematic, existing orders are not searched, so a new order is
                    // always added and marked ManuallyAdded.
                    if (schematic != Entity.Null)
                    {
                        for (int index = 0; index < orderBuf.Length; index++)
                        {
                            var orderEntry = orderBuf[index];
                            if (orderEntry.Item.Equals(ingredient))
                            {
                                // An existing order for the same item is reused: the schematic is
                                // only linked to it by that order's serial number.
                                SchematicLink.EnsureLink(linkBuf, schematic, orderBuf[index].SerialNumber);
                                found = true;
                                break;
                            }
                        }
                    }

                    if (!found)
                    {
                        var production = new ProductionOrder
                        {
                            Enabled = true,
                            Item = ingredient,
                            SerialNumber = serialNumber++,
                            Schematic = schematic,
                            IsRepeating = false,
                            ManuallyAdded = schematic == Entity.Null
                        };
                        
                        orderBuf.Add(production);
                        if (schematic != Entity.Null)
                        {
                            SchematicLink.EnsureLink(linkBuf, schematic, production.SerialNumber);
                        }
                        // A created command buffer defers the change event into it; otherwise the
                        // event is raised immediately.
                        if(ecb.IsCreated)
                            GameEvent.Create<ProductionOrdersChanged>(ecb, new ProductionOrdersChanged { Machine = newEntries[i].Machine});
                        else
                            GameEvent.Create<ProductionOrdersChanged>(new ProductionOrdersChanged { Machine = newEntries[i].Machine});
                    }
                }
            }
        }

        if (serialNumber > gameState.SerialNumber)
        {
            gameState.SerialNumber = serialNumber;
            GameManager.Instance.SetGameState(gameState);
        }

    }
    
    /// <summary>
    /// Populates the schematic buffer with ordered <see cref="ProcessingEntry"/>:s relevant to the recipe ingredients. Sorts
    /// them in order of recipe index, then by process priority (based on order of flags in <see cref="IngredientProcessResult"/>.
    /// An empty buffer entry with the ingredient set, followed by entries with one or more additional process to the ingredient.
    /// </summary>
    /// <param name="schematicEntity"></param>
    public static void FillSchematic(Entity schematicEntity)
    {
        // Worked example with priority list [A, B, C]. An ingredient with bits A and C yields two
        // steps: (item with A only, required {}) and (item with C only, required {A}). An
        // ingredient with no bits yields a single step holding the unit itself.
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var schematic = em.GetComponentData<ProductionSchematic>(schematicEntity);
        var ingredients = em.GetBuffer<InventoryUnit>(schematic.Recipe);

        var processPriority = GameManager.Config.alchemy.ingredientProcessPriority;

        var unitList = new NativeList<ProcessingEntry>(Allocator.Temp);
        foreach (var ingredient in ingredients)
        {
            if (ingredient.Processes.Value == 0)
            {
                ProcessingEntry procEntry = new ProcessingEntry();
                procEntry.Ingredient = ingredient;
                unitList.Add(procEntry);
                continue;
            }

            var currentProcesses = new BitField32();
            foreach (IngredientProcessResult priorityProcess in processPriority)
            {
                if (ingredient.Processes.IsSet((int)priorityProcess))
                {
                    var unit = ingredient;
                    unit.Processes = new BitField32();
                    unit.Processes.SetBits((int) priorityProcess, true);
                    var procEntry = new ProcessingEntry
                        { Ingredient = unit, RequiredProcesses = currentProcesses };
                    unitList.Add(procEntry);
                    currentProcesses.SetBits((int) priorityProcess, true);
                }
            }
        }

        var entries = em.GetBuffer<ProcessingEntry>(schematicEntity);
        RemoveUnusedIngredientEntries(schematicEntity, unitList, entries);
        // The removal step plays back structural changes, which invalidates earlier DynamicBuffer
        // handles, so the buffer is fetched again here.
        entries = em.GetBuffer<ProcessingEntry>(schematicEntity);
        AddMissingIngredientEntries(schematicEntity, unitList, entries);

        // Sort to match order of ingredients in the recipe
        var nativeArray = entries.AsNativeArray();
        // The recipe buffer is re-fetched for the same reason before it is viewed as the
        // comparer's array.
        ingredients = em.GetBuffer<InventoryUnit>(schematic.Recipe);
        // AsNativeArray is a view of the buffer's memory, so sorting it reorders the schematic
        // buffer itself.
        nativeArray.Sort(new SchematicIngredientComparer { recipeIngredients = ingredients.AsNativeArray(), processPriority= processPriority });

        
        unitList.Dispose();
    }
    
    /// <summary>
    /// Same expansion as the recipe variant, but for one ingredient. The sort uses a one-element
    /// recipe array, so every step shares recipe index 0 and steps are ordered by process value
    /// alone.
    /// </summary>
    public static void FillSchematic(Entity schematicEntity, InventoryUnit ingredient)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var schematic = em.GetComponentData<ProductionSchematic>(schematicEntity);
        
        var processPriority = GameManager.Config.alchemy.ingredientProcessPriority;
        var unitList = new NativeList<ProcessingEntry>(Allocator.Temp);
        
        if (ingredient.Processes.Value != 0)
        {
            var currentProcesses = new BitField32();
            foreach (IngredientProcessResult priorityProcess in processPriority)
            {
                if (ingredient.Processes.IsSet((int)priorityProcess))
                {
                    var unit = ingredient;
                    unit.Processes = new BitField32();
                    unit.Processes.SetBits((int) priorityProcess, true);
                    var procEntry = new ProcessingEntry
                        { Ingredient = unit, RequiredProcesses = currentProcesses };
                    unitList.Add(procEntry);
                    currentProcesses.SetBits((int) priorityProcess, true);
                }
            }
        }

        var entries = em.GetBuffer<ProcessingEntry>(schematicEntity);
        RemoveUnusedIngredientEntries(schematicEntity, unitList, entries);
        entries = em.GetBuffer<ProcessingEntry>(schematicEntity);
        AddMissingIngredientEntries(schematicEntity, unitList, entries);

        // Sort to match order of ingredients in the recipe
        var nativeArray = entries.AsNativeArray();
        NativeArray<InventoryUnit> ingredients = new NativeArray<InventoryUnit>(1, Allocator.Temp);
        ingredients[0] = ingredient;;
        nativeArray.Sort(new SchematicIngredientComparer { recipeIngredients = ingredients, processPriority= processPriority });

        
        unitList.Dispose();
    }


    /// <summary>
    /// Removes this schematic's link from each matching order on the entry's machine. An order is
    /// deleted only when the link removal succeeds and the remaining use count comes back as zero.
    /// Entries with no machine, or whose machine lacks a Machine component, are ignored.
    /// </summary>
    public static void RemoveOrderForProcessingEntry(EntityCommandBuffer ecb, Entity schematicEntity, ProcessingEntry entry)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
            
        if (entry.Machine != Entity.Null && em.HasComponent<Machine>(entry.Machine))
        {
            // Machine or cauldron is picked up
            if (em.HasComponent<Removed>(entry.Machine))
            {
                var removedData = em.GetComponentData<Removed>(entry.Machine);
                // A removed machine with no destination room is skipped, so its orders are left
                // untouched.
                if (removedData.MovedToRoom == Entity.Null)
                {
                    return;
                }
            }

            var linkBuf = em.GetBuffer<SchematicLink>(entry.Machine);
            var orderBuf = em.GetBuffer<ProductionOrder>(entry.Machine);
            // Iterating backwards keeps the indices still to be visited valid when an order is
            // deleted at the current index.
            for (var index = orderBuf.Length - 1; index >= 0; index--)
            {
                var orderEntry = orderBuf[index];
                if (OrderMatchesIngredient(orderEntry, entry))
                {
                    if (SchematicLink.RemoveLink(linkBuf, schematicEntity, orderEntry.SerialNumber, 
                            out int usedTimes) && usedTimes == 0)
                    {
                        if (ecb.IsCreated)
                        {
                            ProductionOrder.BatchDeleteOrder(ecb, entry.Machine, orderBuf, index);
                        }
                        else
                        {
                            ProductionOrder.DeleteOrder(entry.Machine, orderBuf, index);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A stored entry survives only if some wanted step has both an equal Ingredient and equal
    /// RequiredProcesses. Every other entry is removed from the buffer, and its machine orders are
    /// cleaned up through a temporary command buffer that is played back before returning.
    /// </summary>
    public static void RemoveUnusedIngredientEntries(Entity schematicEntity, NativeList<ProcessingEntry> ingredients, DynamicBuffer<ProcessingEntry> entries)
    {
        var ecb = new EntityCommandBuffer(Allocator.Temp);
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var removedProcessingEntries = new NativeList<ProcessingEntry>(Allocator.Temp);
        // The reverse loop lets RemoveAt run without skipping the next element.
        for (int i = entries.Length - 1; i >= 0; i--)
        {
            var found = false;
            var procLhs = entries[i].RequiredProcesses;
            foreach (var proc in ingredients)
            {
                ProcessingEntry tmp = entries[i];
                if (tmp.Ingredient.Equals(proc.Ingredient) && procLhs.Value == proc.RequiredProcesses.Value)
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                ProcessingEntry tmp = entries[i];
                removedProcessingEntries.Add(tmp);
                entries.RemoveAt(i);
            }
        }
        foreach (var remove in removedProcessingEntries)
        {
            RemoveOrderForProcessingEntry(ecb, schematicEntity, remove);
        }
        
        ecb.Playback(em);
        ecb.Dispose();
    }

    /// <summary>
    /// Matching here uses Ingredient alone. An existing entry for the same single-process item
    /// therefore keeps its Machine and is not duplicated, even if its RequiredProcesses differs.
    /// </summary>
    public static void AddMissingIngredientEntries(Entity schematicEntity, NativeList<ProcessingEntry> ingredients, DynamicBuffer<ProcessingEntry> entries)
    {
        foreach (var proc in ingredients)
        {
            var found = false;
            foreach (var entry in entries)
            {
                var comp = entry.Ingredient;
                if (comp.Equals(proc.Ingredient))
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                entries.Add(proc);
            }
        }
    }

    /// <summary>
    /// Order item bits are compared with the entry's RequiredProcesses, because SendOrders stores
    /// those bits in the order item.
    /// </summary>
    public static bool OrderMatchesIngredient(ProductionOrder order, ProcessingEntry ingredient)
    {
        return order.Item.ItemId == ingredient.Ingredient.ItemId && order.Item.Processes.Value == ingredient.RequiredProcesses.Value;
    }

    /// <summary>
    /// Same match as OrderMatchesIngredient, plus the order must belong to the schematic. Returns
    /// the first matching index, or -1.
    /// </summary>
    public static int FindMachineOrderForIngredient(DynamicBuffer<ProductionOrder> orderBuf, Entity schematicEntity,  ProcessingEntry ingredient)
    {
        for (int i = 0; i < orderBuf.Length; i++)
        {
            
            if (orderBuf[i].Schematic == schematicEntity 
                && orderBuf[i].Item.ItemId == ingredient.Ingredient.ItemId 
                && orderBuf[i].Item.Processes.Value == ingredient.RequiredProcesses.Value)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns a matching machine, excludeMachine will be ignored.
    /// </summary>
    /// <param name="position"></param>
    /// <param name="ingredient"></param>
    /// <param name="excludeMachine"></param>
    /// <returns></returns>
    public static Entity FindClosestProcessor(Translation position, InventoryUnit ingredient, Entity excludeMachine)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var machineQuery =
            em.CreateEntityQuery(new EntityQueryDesc{
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Machine>(),
                    ComponentType.ReadOnly<Translation>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Removed>(),
                }});
        var machineEntities = machineQuery.ToEntityArray(Allocator.Temp);
        var machines = machineQuery.ToComponentDataArray<Machine>(Allocator.Temp);
        var positions = machineQuery.ToComponentDataArray<Translation>(Allocator.Temp);
        
        var machineType = Database.GetIngredientGroup(ingredient.ItemId);
        var closest = Entity.Null;
        var minWalkingDist = float.MaxValue;
        var pathFinder = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().PathFinder;
        var pathTempBuffer = new NativeList<PathNode>(64, Allocator.Temp);
        for (var i = 0; i < machines.Length; i++)
        {
            if (machineEntities[i] == excludeMachine)
                continue;
            // An empty group id lets a machine accept any ingredient group.
            bool machineTypeMatches = machines[i].InputIngredientGroupId == Guid.Empty ||
                                      machines[i].InputIngredientGroupId == machineType;
            if (machineTypeMatches && 
                ingredient.Processes.IsSet((int) machines[i].Process)) 
            {
                // Machines with no path from position under construction access are skipped. With
                // no reachable match the result stays Entity.Null.
                if (pathFinder.FindPath(position.Value, positions[i].Value, pathTempBuffer, PathFinderFlags.ConstructionAccess))
                {
                    var pathDist = PathFinder.GetWalkingDistance(pathTempBuffer, positions[i].Value);
                    // The strict comparison keeps the first machine found when walking distances
                    // tie.
                    if (pathDist < minWalkingDist)
                    {
                        closest = machineEntities[i];
                        minWalkingDist = pathDist;
                    }
                }
            }
        }

        // Cleanup
        pathTempBuffer.Dispose();
        
        machineEntities.Dispose();
        machines.Dispose();
        positions.Dispose();
        machineQuery.Dispose();

        return closest;
    }

    /// <summary>
    /// Returns a matching machine, excludeMachine will be ignored.
    /// </summary>
    /// <param name="ingredient"></param>
    /// <param name="excludeMachine"></param>
    /// <returns></returns>
    public static Entity FindProcessor(InventoryUnit ingredient, Entity excludeMachine)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var machineQuery =
            em.CreateEntityQuery(new EntityQueryDesc{
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Machine>(),
                    ComponentType.ReadOnly<Translation>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Removed>(),
                }});
        var machineEntities = machineQuery.ToEntityArray(Allocator.Temp);
        var machines = machineQuery.ToComponentDataArray<Machine>(Allocator.Temp);
        
        var machineType = Database.GetIngredientGroup(ingredient.ItemId);
        for (var i = 0; i < machines.Length; i++)
        {
            if (machineEntities[i] == excludeMachine)
                continue;
            bool machineTypeMatches = machines[i].InputIngredientGroupId == Guid.Empty ||
                                      machines[i].InputIngredientGroupId == machineType;
            if (machineTypeMatches && 
                ingredient.Processes.IsSet((int) machines[i].Process)) 
            {
                return machineEntities[i];
            }
        }
        
        machineQuery.Dispose();

        // Didn't find any matching machine
        return Entity.Null;
    }

    /// <summary>
    /// Adds to result each product that has an enabled cooker order and a schematic with a step
    /// whose Ingredient equals unit. The schematic can belong to any cooker. The hash set keeps
    /// each product once.
    /// </summary>
    public static void GetActiveProductsUsingIngredient(InventoryUnit unit, NativeHashSet<Entity> result)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var system = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CycleProductionOrder>();
        var orders = system.GetProductionOrderData();
        var schematicLookup = system.GetSchematicLookup();
        
        foreach (var cooker in orders.cookers)
        {
            var cookerOrders = orders.orders[cooker];
            foreach (var order in cookerOrders)
            {
                if (order.Enabled && order.Product != Entity.Null)
                {
                    bool found = false;
                    // found stops the schematic scan after the first hit. A schematic for the same
                    // product that lacks the unit lets the scan continue to later schematics.
                    for (int j = 0; j < schematicLookup.SchematicEntities.Length && !found; j++)
                    {
                        if (schematicLookup.Schematics[j].Product == order.Product)
                        {
                            var processingEntries = schematicLookup.ProcessingEntries[schematicLookup.SchematicEntities[j]];
                            foreach (var ingredient in processingEntries)
                            {
                                var procUnit = ingredient.Ingredient;
                                if (procUnit.Equals(unit))
                                {
                                    result.Add(order.Product);
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    
    
}
