/*
 * Each frame, for every loading pallet that is neither planned for nor under construction, pulls
 * items from the output inventories of its connected machines into the pallet's storage inventory.
 * The work runs in one scheduled job. Updated inventory holders are written through a command
 * buffer from EquipmentCommandBufferSystem. Registering the job handle with that system makes it
 * wait for the job before it plays back those writes.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(EquipmentSystemGroup))]
[UpdateAfter(typeof(Equipment.UpdateProcessingMachines))]
public class MoveOutputToLoadingPallets : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var data = Inventory.LookupData.Create(this);
        var ecb = World.GetExistingSystem<EquipmentCommandBufferSystem>().CreateCommandBuffer();

        Entities
            .WithName("MoveOutputToLoadingPallets")
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<LoadingPallet>()
            .WithNone<PlannedForConstruction, UnderConstruction>()
            .ForEach((Entity entity, in Storage.StorageUnit palletStorage, in DynamicBuffer<ConnectedMachine> connections) =>
            {
                // The pallet's holder is read once per pallet and passed by ref to every move, so
                // changes made while draining one machine carry over to the next.
                var outputInventory = GetComponent<Inventory.InventoryHolder>(palletStorage.Inventory);
                foreach (ConnectedMachine connection in connections)
                {
                    Entity inputInventoryEntity = GetComponent<Equipment.Machine>(connection.Machine).OutputInventory;
                    // Machines without an output inventory are skipped.
                    if (inputInventoryEntity != Entity.Null)
                    {
                        var inputSlots = GetBuffer<InventoryUnit>(inputInventoryEntity);
                        var slots = GetBuffer<InventoryUnit>(palletStorage.Inventory);

                        var inputInventory = GetComponent<Inventory.InventoryHolder>(inputInventoryEntity);

                        // i advances only when a slot is refused or nothing moved. After a
                        // successful move, i stays put and both buffers are fetched again, so the
                        // slot at that index is checked again with its current contents.
                        for(int i = 0; i < inputSlots.Length;)
                        {
                            var slot = inputSlots[i];

                            var possibleFilter = Inventory.GetFilterType(slot, data, out Guid guid);

                            // Slots holding an item that the pallet inventory does not accept stay
                            // in the machine.
                            if(!Inventory.IsItemAllowed(slot, possibleFilter, guid, palletStorage.Inventory, data))
                            {
                                ++i;
                                continue;
                            }

                            if(Inventory.DoMoveItems(ref inputInventory, ref outputInventory, inputSlots, slots, slot, slot.StackCount) > 0)
                            {
                                ecb.SetComponent(inputInventoryEntity, inputInventory);
                                ecb.SetComponent(palletStorage.Inventory, outputInventory);

                                inputSlots = GetBuffer<InventoryUnit>(inputInventoryEntity);
                                slots = GetBuffer<InventoryUnit>(palletStorage.Inventory);
                            }
                            else
                            {
                                ++i;
                            }
                        }
                    }
                }
            }).Schedule();

        World.GetExistingSystem<EquipmentCommandBufferSystem>().AddJobHandleForProducer(Dependency);
    }
}
