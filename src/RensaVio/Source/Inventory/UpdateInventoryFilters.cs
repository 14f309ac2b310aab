/*
 * Rebuilds the automatic filters of pallets carrying Inventory.AutomaticFilter when something they
 * depend on changes. Triggers are a change in room contents, a change in machine production
 * orders, or an UpdateAutomaticFilter tag on a pallet. Each affected pallet is cleared and denied
 * everything, then machines are collected from its room, either all of them or only those
 * adjacent, depending on filter type. Bottlers re-allow potion mixtures, and enabled production
 * orders re-allow their raw or processed ingredient groups. The filter Version is then bumped, and
 * finally the tag is removed from every pallet in the query.
 */
using System;
using static Equipment;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

[UpdateInGroup(typeof(EquipmentSystemGroup))]
public partial class UpdateInventoryFilters : SystemBase
{
    /// <summary>
    /// Rooms flagged RoomContentsChanged, excluding removed rooms and rooms marked for removal.
    /// </summary>
    private EntityQuery _roomQuery;
    private EntityQuery _productionChangedQuery;
    private EntityQuery _palletUpdateQuery;
    /// <summary>
    /// Pallets with an automatic filter that are fully built and not marked for removal.
    /// </summary>
    private EntityQuery _palletQuery;

    protected override void OnCreate()
    {
        _roomQuery = GetEntityQuery(new EntityQueryDesc()
        {
            All = new[] { ComponentType.ReadOnly<RoomContentsChanged>() },
            None = new[] { ComponentType.ReadOnly<Room.Removed>(), ComponentType.ReadOnly<MarkedForRemoval>() },
        });

        _productionChangedQuery = GetEntityQuery(ComponentType.ReadOnly<ProductionOrdersChanged>());
        _palletUpdateQuery = GetEntityQuery(ComponentType.ReadOnly<Inventory.UpdateAutomaticFilter>());

        _palletQuery = GetEntityQuery(new EntityQueryDesc()
        {
            All = new[] { ComponentType.ReadOnly<Inventory.AutomaticFilter>() },
            None = new[] { ComponentType.ReadOnly<PlannedForConstruction>(), ComponentType.ReadOnly<UnderConstruction>(), ComponentType.ReadOnly<MarkedForRemoval>() },
        });

        // The whole system is skipped while no such pallet exists.
        RequireForUpdate(_palletQuery);
    }


    protected override void OnUpdate()
    {
        // Nothing to rebuild unless at least one trigger is present this frame.
        if (_roomQuery.IsEmpty && _productionChangedQuery.IsEmpty && _palletUpdateQuery.IsEmpty)
            return;

        // A set, so a room reached both directly and through a machine change is counted once.
        var updatedRooms = new NativeHashSet<Entity>(128, Allocator.Temp);
        
        var rooms = _roomQuery.ToEntityArray(Allocator.Temp);
        foreach (var room in rooms)
        {
            updatedRooms.Add(room);
        }

        var productionChanges = _productionChangedQuery.ToComponentDataArray<ProductionOrdersChanged>(Allocator.Temp);
        foreach (var pc in productionChanges)
        {
            // Maps each changed machine to its room; the machine must carry RoomContent.
            updatedRooms.Add(GetComponent<RoomContent>(pc.Machine).Room);
        }

        var pallets = _palletQuery.ToEntityArray(Allocator.TempJob);
        var filters = _palletQuery.ToComponentDataArray<Inventory.AutomaticFilter>(Allocator.TempJob);
        for (var palletIndex = 0; palletIndex < pallets.Length; palletIndex++)
        {
            var pallet = pallets[palletIndex];
            var type = filters[palletIndex].Type;
            // Pallets with filter type None are never rebuilt and keep their current filter.
            if (type == Inventory.AutomaticFilterType.None)
                continue;

            var roomContent = GetComponent<RoomContent>(pallet);
            // A pallet is rebuilt when its room changed or it was explicitly tagged.
            if (updatedRooms.Contains(roomContent.Room) || HasComponent<Inventory.UpdateAutomaticFilter>(pallet))
            {
                // Clearing and then denying every category means anything not re-allowed below
                // ends up denied.
                Inventory.Filter.Clear(pallet);
                DenyEverything(pallet);

                var machines = new NativeList<Entity>(64, Allocator.TempJob);
                // Any other filter type collects no machines, leaving the pallet denying
                // everything.
                if (type == Inventory.AutomaticFilterType.RoomContent)
                    CollectRoomMachines(roomContent.Room, machines);
                else if (type == Inventory.AutomaticFilterType.AdjacentContent)
                    CollectAdjacentMachines(roomContent.Room, roomContent.WorldBounds, machines);

                // Both maps are keyed by ingredient group, and one group may hold several units.
                var rawIngredients = new NativeMultiHashMap<Guid, InventoryUnit>(128, Allocator.TempJob);
                var processedIngredients = new NativeMultiHashMap<Guid, InventoryUnit>(128, Allocator.TempJob);
                foreach (var machine in machines)
                {
                    // Disabled machines contribute nothing to the filter.
                    if (HasComponent<Equipment.Disabled>(machine))
                        continue;
                    
                    if (HasComponent<Equipment.Bottler>(machine))
                    {
                        Inventory.Filter.AllowAll(pallet, Inventory.FilterType.PotionMixture, Guid.Empty);
                    }
                    else if (HasComponent<Equipment.ProductionStatus>(machine))
                    {
                        // Whether the machine is an alchemy lab decides how recipe ingredients are
                        // classified in GatherIngredients.
                        var isAlchemyLab = HasComponent<AlchemyLab>(machine);
                        var productionOrders = GetBuffer<ProductionOrder>(machine);
                        foreach (var productionOrder in productionOrders)
                        {
                            GatherIngredients(productionOrder, rawIngredients, processedIngredients, isAlchemyLab);
                        }
                    }
                }

                machines.Dispose();
                
                var ingredients = rawIngredients.GetKeyArray(Allocator.TempJob);
                foreach (var key in ingredients)
                {
                    // Collects every unit stored under this group, and only calls AllowList when
                    // there is at least one.
                    var list = new NativeList<InventoryUnit>(128, Allocator.Temp);
                    var values = rawIngredients.GetValuesForKey(key);
                    while (values.MoveNext())
                    {
                        list.Add(values.Current);
                    }
                    if (list.Length > 0)
                        Inventory.Filter.AllowList(pallet, Inventory.FilterType.RawIngredient, key, list.AsArray());
                }
                ingredients.Dispose();

                var ingredients2 = processedIngredients.GetKeyArray(Allocator.TempJob);
                foreach (var key in ingredients2)
                {
                    var list = new NativeList<InventoryUnit>(128, Allocator.Temp);
                    var values = processedIngredients.GetValuesForKey(key);
                    while (values.MoveNext())
                    {
                        list.Add(values.Current);
                    }
                    if (list.Length > 0)
                        Inventory.Filter.AllowList(pallet, Inventory.FilterType.ProcessedIngredient, key, list.AsArray());
                }
                ingredients2.Dispose();

                rawIngredients.Dispose();
                processedIngredients.Dispose();
                
                // Bumping Version lets readers of AutomaticFilter detect that the filter was
                // rebuilt.
                var filter = filters[palletIndex];
                filter.Version++;
                SetComponent(pallet, filter);
            }
        }

        // Removes the tag from every pallet in the query, including those skipped as None, so each
        // request is handled once.
        EntityManager.RemoveComponent<Inventory.UpdateAutomaticFilter>(_palletQuery);
        pallets.Dispose();
        filters.Dispose();
    }

    /// <summary>
    /// Disabled orders are ignored. A potion order is resolved through the unit database to its
    /// recipe entity, which must carry Recipe and an InventoryUnit buffer. Each recipe unit is
    /// filed as processed if it has process bits, unless the machine is an alchemy lab, where every
    /// unit is filed as raw. A plain ingredient order is classified only by its own process bits.
    /// </summary>
    private void GatherIngredients(ProductionOrder order, NativeMultiHashMap<Guid, InventoryUnit> rawIngredients, NativeMultiHashMap<Guid, InventoryUnit> processedIngredients, bool isAlchemyLab)
    {
        if (!order.Enabled)
            return;
            
        if (order.Product != Entity.Null && HasComponent<Potion>(order.Product))
        {
            var potion = GetComponent<Potion>(order.Product);
            var recipe = Inventory.Database.GetUnit(potion.RecipeId).entity;
            var units = GetComponent<Recipe>(recipe);
            var inventoryUnits = GetBuffer<InventoryUnit>(recipe);
            foreach (var unit in inventoryUnits)
            {
                var groupId = Database.GetIngredientGroup(unit.ItemId);
                if (!isAlchemyLab && unit.Processes.Value != 0)
                {
                    processedIngredients.Add(groupId, unit);
                }
                else
                {
                    rawIngredients.Add(groupId, unit);
                }
            }
        }
        else if (order.Item.Type == InventoryUnitType.Ingredient)
        {
            var groupId = Database.GetIngredientGroup(order.Item.ItemId);
            if (order.Item.Processes.Value != 0)
            {
                processedIngredients.Add(groupId, order.Item);
            }
            else
            {
                rawIngredients.Add(groupId, order.Item);
            }
        }
    }

    /// <summary>
    /// Denies both potion categories, plus raw and processed ingredients for every ingredient group
    /// in Database.
    /// </summary>
    private void DenyEverything(Entity pallet)
    {
        Inventory.Filter.DenyAll(pallet, Inventory.FilterType.PotionCrate, Guid.Empty);
        Inventory.Filter.DenyAll(pallet, Inventory.FilterType.PotionMixture, Guid.Empty);

        var groups = Database.GetItems<Database.IngredientGroup>();
        foreach (var group in groups)
        {
            Inventory.Filter.DenyAll(pallet, Inventory.FilterType.RawIngredient, group.Id);
            Inventory.Filter.DenyAll(pallet, Inventory.FilterType.ProcessedIngredient, group.Id);
        }
    }

    /// <summary>
    /// Keeps room entries flagged as Equipment, as well as alchemy labs even when they lack that
    /// flag.
    /// </summary>
    private void CollectRoomMachines(Entity room, NativeList<Entity> result)
    {
        var contents = GetBuffer<RoomContentEntry>(room);
        foreach (var entry in contents)
        {
            if ((entry.ContentType & RoomContentType.Equipment) != 0 || HasComponent<AlchemyLab>(entry.Value))
                result.Add(entry.Value);
        }
    }

    /// <summary>
    /// A machine counts as adjacent when its bottom y equals the pallet's, and its bounds touch the
    /// pallet's left or right edge exactly. With pallet x 4..6, a machine at x 2..4 or 6..8
    /// matches, but one at x 3..5 does not.
    /// </summary>
    private void CollectAdjacentMachines(Entity room, Bounds bounds, NativeList<Entity> result)
    {
        var contents = GetBuffer<RoomContentEntry>(room);
        foreach (var entry in contents)
        {
            if ((entry.ContentType & RoomContentType.Equipment) != 0 || HasComponent<AlchemyLab>(entry.Value))
            {
                var machineBounds = GetComponent<RoomContent>(entry.Value);
                if (machineBounds.WorldBounds.min.y == bounds.min.y)
                {
                    if (machineBounds.WorldBounds.max.x == bounds.min.x || machineBounds.WorldBounds.min.x == bounds.max.x)
                    {
                        result.Add(entry.Value);
                    }
                }
            }
        }
    }
}
