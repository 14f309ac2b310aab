/*
 * Assigns processing machines to schematic entries that lack one, then queues the resulting
 * orders. While any entity carries UpdateProductionSchematics, each update scans every schematic
 * whose cooker is unset or still a cooker. Each linked entry with no machine gets a processor
 * looked up from the cooker's position. If any entry gained a machine, the old and new entry
 * arrays go to ProductionSchematic.SendOrders with a command buffer whose commands play back in
 * PlanningCommandBufferSystem.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

[UpdateInGroup(typeof(PlanningSystemGroup))]
[UpdateAfter(typeof(CleanupWorkOrders))]
[UpdateBefore(typeof(CycleProductionOrder))]
public partial class ProductionSchematicAutofill : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        _query = GetEntityQuery(typeof(UpdateProductionSchematics));
        // The query only gates the update; the ForEach below is not filtered by
        // UpdateProductionSchematics and visits every schematic.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        EntityCommandBuffer ecb = World.GetOrCreateSystem<PlanningCommandBufferSystem>().CreateCommandBuffer();

        Entities
            .WithName("Autofill_Schematics")
            .WithoutBurst()
            .ForEach((Entity schematicEntity, ref DynamicBuffer<ProductionSchematic.ProcessingEntry> entries, ref ProductionSchematic schematic) =>
            {
                // A cooker reference that no longer has Equipment.Cooker skips the schematic; a
                // null cooker passes here, but the check inside the loop then leaves every entry
                // untouched.
                if (schematic.Cooker != Entity.Null && !HasComponent<Equipment.Cooker>(schematic.Cooker))
                    return;

                // Snapshot taken before any entry is modified, so SendOrders receives the entries
                // as they were before this pass.
                var originalEntries = new NativeArray<ProductionSchematic.ProcessingEntry>(entries.AsNativeArray(), Allocator.TempJob);

                // Update entries with processors
                bool changed = false;
                bool didHaveOrders = false;

                for (int i = 0; i < entries.Length; i++)
                {
                    var entry = entries[i];

                    if (entry.Machine == Entity.Null && schematic.Cooker != Entity.Null && !entry.NotLinked)
                    {
                        var translation = GetComponent<Unity.Transforms.Translation>(schematic.Cooker);
                        var orders = GetBuffer<ProductionOrder>(schematic.Cooker);

                        foreach (var suborder in orders)
                        {
                            if (suborder.Schematic == schematicEntity && suborder.Enabled)
                            {
                                // Records whether the cooker already had an enabled order for this
                                // schematic; it is only checked when some entry needs a machine.
                                didHaveOrders = true;
                            }
                        }

                        entry.Machine = ProductionSchematic.FindClosestProcessor(translation, entry.Ingredient, Entity.Null);

                        // A failed lookup leaves the entry's machine null, so it can be retried on
                        // a later update while this system keeps running.
                        if (entry.Machine != Entity.Null)
                        {
                            changed = true;
                            entries[i] = entry;
                        }
                    }
                }

                if (changed)
                {
                    ProductionSchematic.SendOrders(ecb, schematicEntity, originalEntries, entries.AsNativeArray(), true, didHaveOrders);
                }
                else
                {
                    // With no change the copy is disposed here; when something changed it is
                    // handed to SendOrders instead.
                    originalEntries.Dispose();
                }

            }).Run();
    }
}
