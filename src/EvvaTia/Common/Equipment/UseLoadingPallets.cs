/*
 * Each frame, feeds connected machines from loading pallets that are not input-only and are
 * neither planned for nor under construction. Disabled machines and machines without a
 * ProductionStatus are skipped. Bottlers take one mixture unit whenever their input has a free
 * slot, and other machines are topped up only while waiting for input in the Working state. Moves
 * go through lookup tables fetched at the start of the update and run in one scheduled job.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(EquipmentSystemGroup))]
[UpdateAfter(typeof(MoveOutputToLoadingPallets))]
public class UseLoadingPallets : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var slotsFromEntity = GetBufferFromEntity<InventoryUnit>();
        var inventoryFromEntity = GetComponentDataFromEntity<Inventory.InventoryHolder>();

        Entities
            .WithName("Use_Loading_Pallets")
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<LoadingPallet>()
            .WithNone<PlannedForConstruction, UnderConstruction, LoadingPallet.InputOnly>()
            .ForEach((Entity entity, in Storage.StorageUnit palletStorage, in DynamicBuffer<ConnectedMachine> connections) =>
            {
                foreach (ConnectedMachine connection in connections)
                {
                    if(HasComponent<Equipment.Disabled>(connection.Machine))
                        continue;

                    if(!HasComponent<Equipment.ProductionStatus>(connection.Machine))
                        continue;

                    var machine = GetComponent<Equipment.Machine>(connection.Machine);

                    var fromSlots = slotsFromEntity[machine.InputInventory];

                    if (HasComponent<Equipment.Bottler>(connection.Machine))
                    {
                        // A free slot exists when the buffer length is below MaxSlots; for
                        // example, 2 slots used out of 3 allows one more transfer.
                        if (fromSlots.Length < inventoryFromEntity[machine.InputInventory].MaxSlots)
                        {
                            var toSlots = slotsFromEntity[palletStorage.Inventory];
                            for (int k = 0; k < toSlots.Length; k++)
                            {
                                // Only non-empty Mixture stacks qualify, and the break limits each
                                // bottler to one unit per frame, taken from the first such stack.
                                if (toSlots[k].StackCount <= 0 || toSlots[k].ItemType != InventoryItemType.Mixture)
                                    continue;

                                Inventory.MoveItems(inventoryFromEntity, slotsFromEntity,
                                    palletStorage.Inventory, machine.InputInventory, toSlots[k], 1);
                                break;
                            }
                        }
                    }
                    else if (HasComponent<Equipment.WaitingForInput>(connection.Machine) &&
                             GetComponent<Equipment.ProductionStatus>(connection.Machine).State == Equipment.ProductionState.Working)
                    {
                        for (int k = 0; k < fromSlots.Length; k++)
                        {
                            // For every empty input slot, requests one unit of that slot's item
                            // from the pallet into the machine input.
                            if (fromSlots[k].StackCount == 0)
                            {
                                Inventory.MoveItems(inventoryFromEntity, slotsFromEntity, palletStorage.Inventory, machine.InputInventory, fromSlots[k], 1);
                            }
                        }
                    }
                }
            }).Schedule();
    }
}
