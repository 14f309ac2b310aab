/*
 * NPCTask ties a task entity to an Owner and a WorkOrder, and its nested tag components mark where
 * the task is in its life. FinishTask and each CancelTask overload remove Idle and add Finished or
 * Cancel. The two command-buffer helpers defer those changes and may also add
 * CheckAvailableForTasking to the owner, pointing at the ended task. The third overload changes
 * the task at once through the default world's EntityManager.
 */
using Unity.Entities;

public partial struct NPCTask : IComponentData
{
    public struct Active : IComponentData
    {
    }

    public struct Idle : IComponentData
    {
    }

    public struct Initialized : IComponentData
    {
    }

    public struct NeedsCleanup : IComponentData
    {
    }

    public Entity Owner;
    public Entity WorkOrder;

    public struct Cancel : IComponentData
    {
        public bool RemoveWorkOrder;
        /// <summary>
        /// Holds the inverse of the availableForTasking argument passed to the command-buffer
        /// CancelTask.
        /// </summary>
        public bool NotAvailableForTasking;
    }

    public struct Finished : IComponentData
    {
        /// <summary>
        /// Tells consumers of Finished whether the task ended by cancellation or completed
        /// normally.
        /// </summary>
        public bool WasCanceled;
    }


    /// <summary>
    /// All changes are recorded in the buffer and take effect only at its playback. Removing Idle
    /// takes the task out of NPCTaskNextAction's query.
    /// </summary>
    public static void FinishTask(EntityCommandBuffer ecb, Entity taskEntity, Entity taskOwner ,bool wasCanceled = false, bool availableForTasking = true)
    {
        ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
        ecb.AddComponent<NPCTask.Finished>(taskEntity, new NPCTask.Finished(){WasCanceled = wasCanceled});
        if (availableForTasking)
        {
            // FinishedTask lets the owner's availability check know which task just ended.
            ecb.AddComponent<NPC.CheckAvailableForTasking>(taskOwner, new NPC.CheckAvailableForTasking(){FinishedTask = taskEntity});
        }
    }

    public static void CancelTask(EntityCommandBuffer ecb, Entity taskEntity, NPCTask task, Entity taskOwner, bool removeAssignment = true, bool availableForTasking = true)
    {
        ecb.RemoveComponent<NPCTask.Idle>(taskEntity);
        // A caller passing availableForTasking false gets NotAvailableForTasking true and no
        // availability check queued on the owner.
        ecb.AddComponent<NPCTask.Cancel>(taskEntity, new NPCTask.Cancel() { NotAvailableForTasking = !availableForTasking});
        if (availableForTasking)
        {
            ecb.AddComponent<NPC.CheckAvailableForTasking>(taskOwner, new NPC.CheckAvailableForTasking() { FinishedTask = taskEntity });
        }
    }

    /// <summary>
    /// Applies structural changes immediately on the default world, so it must run on the main
    /// thread outside jobs. Cancel is added with default values, both flags false.
    /// </summary>
    public static void CancelTask(Entity taskEntity, Entity taskOwner, bool removeAssignment = true)
    {
        var world = World.DefaultGameObjectInjectionWorld;
        var entityManager = world.EntityManager;
        var task = entityManager.GetComponentData<NPCTask>(taskEntity);
        entityManager.RemoveComponent<NPCTask.Idle>(taskEntity);
        entityManager.AddComponent<NPCTask.Cancel>(taskEntity);
    }
}
