/*
 * Main-thread helpers that read and edit the WorkPhaseStatus entries kept in the buffer on the
 * WorkPhaseContainer singleton, where each entry is keyed by item id and machine entity. They also
 * reassign a machine's MultiPhaseEquipment to a new item. Most helpers fetch the buffer through
 * the default world's EntityManager. The overloads that take a buffer skip that lookup and let
 * callers keep a buffer they already hold.
 */
using System;
using Unity.Collections;
using Unity.Entities;

public static class WorkPhaseManager
{
    /// <summary>
    /// Returns the first entry that matches both the item and the machine. If none matches, it
    /// returns a default WorkPhaseStatus with all fields zero.
    /// </summary>
    public static WorkPhaseStatus GetStatus(Guid id, Entity machine)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var phaseBuffer = entityManager.GetBuffer<WorkPhaseStatus>(GameManager.Singletons.GetEntity<WorkPhaseContainer>());

        foreach (var phase in phaseBuffer)
        {
            if (phase.ItemId == id && phase.Machine == machine)
            {
                return phase;
            }
        }

        return new WorkPhaseStatus();
    }

    /// <summary>
    /// Same match as above, but it also reports the entry's position, or -1 with a default status
    /// when nothing matches.
    /// </summary>
    public static WorkPhaseStatus GetStatus(DynamicBuffer<WorkPhaseStatus> phaseBuffer, Guid id, Entity machine, out int index)
    {
        for (int i = 0; i < phaseBuffer.Length; ++i)
        {
            if (phaseBuffer[i].ItemId == id && phaseBuffer[i].Machine == machine)
            {
                index = i;
                return phaseBuffer[i];
            }
        }

        index = -1;
        return new WorkPhaseStatus();
    }

    /// <summary>
    /// A null machine matches entries for any machine. Because count is overwritten on every match,
    /// the last matching entry decides the result.
    /// </summary>
    public static int GetNumRemainingPhases(Entity machine, Guid itemId)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var phaseBuffer = entityManager.GetBuffer<WorkPhaseStatus>(GameManager.Singletons.GetEntity<WorkPhaseContainer>());
        int count = 0;

        foreach (var phase in phaseBuffer)
        {
            if (phase.ItemId == itemId && (machine == Entity.Null || phase.Machine == machine))
            {
                // For a Cultivator, a result is only computed while 1 or 2 phases are complete,
                // and one phase is excluded. For example, 4 phases with 1 complete gives 2, where
                // another machine would get 3. Outside that range, count keeps its previous value.
                if (machine != Entity.Null && entityManager.HasComponent<Cultivator>(machine))
                {
                    if (phase.NumCompletedPhases >= 1 && phase.NumCompletedPhases <= 2)
                    {
                        count = phase.NumPhases - 1 - phase.NumCompletedPhases;
                    }
                }
                else
                {
                    count = phase.NumPhases - phase.NumCompletedPhases;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Removes only the first matching entry. It returns right away, since RemoveAt shifts the
    /// later entries down.
    /// </summary>
    public static void RemoveWork(DynamicBuffer<WorkPhaseStatus> phaseBuffer, Guid id, Entity machine)
    {
        for (int i = 0; i < phaseBuffer.Length; ++i)
        {
            if (phaseBuffer[i].ItemId == id && phaseBuffer[i].Machine == machine)
            {
                phaseBuffer.RemoveAt(i);
                return;
            }
        }
    }

    public static void RemoveWork(Entity equipmentEntity, Guid id)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var phaseBuffer = entityManager.GetBuffer<WorkPhaseStatus>(GameManager.Singletons.GetEntity<WorkPhaseContainer>());
        RemoveWork(phaseBuffer, id, equipmentEntity);
    }

    /// <summary>
    /// Switches a machine to a new item. It does nothing if the item is unchanged. Otherwise it
    /// stops the machine needing an operator and operating, and restarts its progress at 0.
    /// </summary>
    public static void AssignWork(Entity equipmentEntity, Guid id, bool canUseMultipleMachines)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var multiPhaseEquipment = entityManager.GetComponentData<MultiPhaseEquipment>(equipmentEntity);

        if (multiPhaseEquipment.ItemId == id)
        {
            return;
        }

        entityManager.RemoveComponent<Equipment.NeedsOperator>(equipmentEntity);

        // Update the phase count on the existing ItemId, if it's not empty.
        if (multiPhaseEquipment.ItemId != Guid.Empty)
        {
            var phaseBuffer = entityManager.GetBuffer<WorkPhaseStatus>(GameManager.Singletons.GetEntity<WorkPhaseContainer>());
            for (int i = 0; i < phaseBuffer.Length; ++i)
            {
                if (phaseBuffer[i].ItemId == multiPhaseEquipment.ItemId)
                {
                    // When machines can be shared, every entry for the old item loses one
                    // in-progress phase. Otherwise only this machine's own entry does.
                    if (canUseMultipleMachines || phaseBuffer[i].Machine == equipmentEntity)
                    {
                        var phase = phaseBuffer[i];
                        phase.PhasesInProgress--;
                        phaseBuffer[i] = phase;
                    }
                }
            }
        }

        entityManager.RemoveComponent<MultiPhaseEquipment.Operating>(equipmentEntity);
        multiPhaseEquipment.ItemId = id;
        multiPhaseEquipment.Progress = 0;
        // The struct read at the start is a local copy, so the new item id and zero progress take
        // effect only through this write.
        entityManager.SetComponentData(equipmentEntity, multiPhaseEquipment);
    }
}
