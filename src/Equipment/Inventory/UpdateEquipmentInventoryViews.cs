/*
 * Keeps spawned inventory view prefabs in step with entities that carry Equipment.Machine,
 * Cultivator or AlchemyLab. Each update runs up to three passes: states left on entities with none
 * of those components are torn down, equipment entities without a state get views spawned at
 * skeleton anchor points, and existing states flag their views when a linked inventory changed
 * this frame. Adding and removing the state goes through a PostSimulationCommandBufferSystem
 * command buffer, so those changes land only after that buffer plays back, not within this update.
 * A view index of 0 means no view was spawned.
 */
using static Equipment;
using Spine;
using Spine.Unity;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(LateSimulationSystemGroup))]
[UpdateAfter(typeof(PostSimulationCommandBufferSystem))]
[UpdateBefore(typeof(EntityPrefabCommandBufferSystem))]
public class UpdateEquipmentInventoryViews : SystemBase
{
    /// <summary>
    /// Filled by WithStoreEntityQueryInField on the matching ForEach, so OnUpdate can test it for
    /// emptiness before running that pass.
    /// </summary>
    private EntityQuery removeQuery;
    
    private EntityQuery setQuery;

    private EntityQuery updateQuery;

    /// <summary>
    /// Returns the spawn index of a new view, or 0 when the object has no SkeletonAnimation, the
    /// skeleton has no "Anchorpoint" slot, or that slot has no point attachment called anchorName.
    /// </summary>
    static int InitializeInventoryView(Entity inventoryEntity, GameObject machineObj, string anchorName)
    {
        var spawnedViewIndex = 0;
        var machineSkeleton = machineObj.GetComponent<SkeletonAnimation>();
        if (machineSkeleton != null)
        {
            // FindSlotIndex gives -1 for a missing slot, and the method returns 0 before looking
            // up any attachment.
            if (machineSkeleton.Skeleton.Data.FindSlotIndex("Anchorpoint") == -1)
                return 0;

            var anchor = machineSkeleton.Skeleton.GetAttachment("Anchorpoint", anchorName) as PointAttachment;
            if (anchor != null)
            {
                spawnedViewIndex = GameManager.AssetManager.SpawnPrefab("EquipmentInventoryView", inventoryEntity);
                var view = GameManager.AssetManager.GetSpawnedObject(spawnedViewIndex).gameObject.GetComponent<EquipmentInventoryView>();
                // The anchor's X and Y go to the view with the machine's transform, and z is fixed
                // at 0.
                var position = new Vector3(anchor.X, anchor.Y, 0);
                view.SetInventory(inventoryEntity, machineObj.transform, position);
            }
        }

        return spawnedViewIndex;
    }

    protected override void OnUpdate()        
    {        
        var ecb = World.GetOrCreateSystem<PostSimulationCommandBufferSystem>().CreateCommandBuffer();

        // Skips the pass when no entity matches, ignoring any filter.
        if (!removeQuery.IsEmptyIgnoreFilter)
        {
            Entities
                .WithName("DestroyEquipmentInventoryRenderState")
                .WithStoreEntityQueryInField(ref removeQuery)
                .WithNone<Equipment.Machine, Cultivator, AlchemyLab>()
                .WithoutBurst()
                .ForEach((Entity entity, in EquipmentInventoryRenderState state) =>
                {
                    // Index 0 marks a side that never got a view, so only real spawns are
                    // despawned.
                    if (state.InputViewIndex != 0)
                        GameManager.AssetManager.DespawnPrefab(state.InputViewIndex);

                    if (state.OutputViewIndex != 0)
                        GameManager.AssetManager.DespawnPrefab(state.OutputViewIndex);

                    ecb.RemoveComponent<EquipmentInventoryRenderState>(entity);
                }).Run();
        }

        if (!setQuery.IsEmptyIgnoreFilter)
        {
            Entities
                .WithName("AddEquipmentInventoryRenderState")
                .WithStoreEntityQueryInField(ref setQuery)
                .WithNone<EquipmentInventoryRenderState>()
                .WithAny<Equipment.Machine, Cultivator, AlchemyLab>()
                .WithoutBurst()
                .ForEach((Entity entity, in MonoPrefabState machineState) =>
                {
                    var renderState = new EquipmentInventoryRenderState();
            
                    // This is the equipment's own spawned object, found through its
                    // MonoPrefabState spawn index; its skeleton supplies the anchors.
                    var view = GameManager.AssetManager.GetSpawnedObject(machineState.SpawnIndex);
            
                    // The branches are exclusive in this order, so an entity with both Machine and
                    // Cultivator only gets the Machine views.
                    if (HasComponent<Equipment.Machine>(entity))
                    {
                        var machine = GetComponent<Equipment.Machine>(entity);
                        if (machine.InputInventory != Entity.Null)
                        {
                            renderState.InputInventory = machine.InputInventory;
                            // If no view can be spawned, the inventory is still recorded but the
                            // index stays 0, and the update pass then skips that side.
                            renderState.InputViewIndex = InitializeInventoryView(machine.InputInventory, view.gameObject, "Input Anchor");
                        }

                        if (machine.OutputInventory != Entity.Null)
                        {
                            renderState.OutputInventory = machine.OutputInventory;
                            renderState.OutputViewIndex = InitializeInventoryView(machine.OutputInventory, view.gameObject,"Output Anchor");
                        }
                    }
                    else if (HasComponent<Cultivator>(entity))
                    {
                        var cultivator = GetComponent<Cultivator>(entity);
                        if (cultivator.OutputInventory != Entity.Null)
                        {
                            renderState.OutputInventory = cultivator.OutputInventory;
                            renderState.OutputViewIndex = InitializeInventoryView(cultivator.OutputInventory, view.gameObject,"Output Anchor");
                        }
                    }
                    else if (HasComponent<AlchemyLab>(entity))
                    {
                        // Element 0 is taken as the input inventory and element 1 as the output,
                        // so the buffer must hold at least two entries.
                        var entityBuffer = GetBuffer<Inventory.InventoryEntities>(entity);
                        renderState.InputInventory = entityBuffer[0].Value;
                        renderState.InputViewIndex = InitializeInventoryView(renderState.InputInventory, view.gameObject, "Input Anchor");
                
                        renderState.OutputInventory = entityBuffer[1].Value;
                        renderState.OutputViewIndex = InitializeInventoryView(renderState.OutputInventory, view.gameObject,"Output Anchor");
                    }

                    // The state is added even when no view was spawned, so the entity drops out of
                    // the WithNone filter and is not retried.
                    ecb.AddComponent(entity, renderState);
                }).Run();
        }

        if (!updateQuery.IsEmptyIgnoreFilter)
        {
            Entities
                .WithName("UpdateEquipmentInventoryRenderState")
                .WithStoreEntityQueryInField(ref updateQuery)
                .WithoutBurst()
                .ForEach((Entity entity, ref EquipmentInventoryRenderState state) =>
                {
                    // HasComponent is checked before GetComponent because the inventory entity may
                    // lack InventoryHolder. Only the NeedsUpdate flag is set here; the view does
                    // its own redraw.
                    if (state.InputInventory != Entity.Null && state.InputViewIndex != 0
                        && HasComponent<Inventory.InventoryHolder>(state.InputInventory)
                        && GetComponent<Inventory.InventoryHolder>(state.InputInventory).ChangedThisFrame)
                    {
                        GameManager.AssetManager.GetSpawnedObject(state.InputViewIndex).gameObject.GetComponent<EquipmentInventoryView>().NeedsUpdate = true;
                    }

                    // Same check for the output side, so either side can be flagged on its own in
                    // a frame.
                    if (state.OutputInventory != Entity.Null && state.OutputViewIndex != 0
                        && HasComponent<Inventory.InventoryHolder>(state.OutputInventory)
                        && GetComponent<Inventory.InventoryHolder>(state.OutputInventory).ChangedThisFrame)
                    {
                        GameManager.AssetManager.GetSpawnedObject(state.OutputViewIndex).gameObject.GetComponent<EquipmentInventoryView>().NeedsUpdate = true;
                    }
                }).Run();
        }
    }
    
}
