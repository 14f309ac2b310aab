/*
 * Detaches removed processor machines that were not moved to another room from every schematic
 * linked to them, setting each matching processing entry's Machine back to null so planning can
 * assign another processor. The ForEach runs on the main thread, ordered before
 * CleanupRemovedRoomContent.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(NPCSystemGroup))]
[UpdateBefore(typeof(CleanupRemovedRoomContent))]
public partial class UpdateSchematicsForRemovedMachines : SystemBase
{
    protected override void OnUpdate()
    {
        bool entriesCleared = false;

        Entities.ForEach((Entity entity, ref DynamicBuffer<ProductionOrder> orders, ref DynamicBuffer<SchematicLink> links, in Equipment.Machine machine, in RoomContent.Removed removed) =>
        {
            // A machine moved to another room keeps its schematic entries.
            if (removed.MovedToRoom != Entity.Null)
            {
                return;
            }

            if (!machine.IsProcessor)
            {
                return;
            }

            foreach (var link in links)
            {
                // Links whose schematic no longer has ProductionSchematic are skipped.
                if (HasComponent<ProductionSchematic>(link.Schematic))
                {
                    var entries = GetBuffer<ProductionSchematic.ProcessingEntry>(link.Schematic);

                    for (int i = 0; i < entries.Length; i++)
                    {
                        var entry = entries[i];

                        if (entry.Machine == entity)
                        {
                            entry.Machine = Entity.Null;
                            entries[i] = entry;
                            entriesCleared = true;
                        }
                    }
                }
            }
        }).Run();
    }
}
