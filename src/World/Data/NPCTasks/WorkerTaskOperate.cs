/*
 * Stores the machine a worker operates and builds a localized "operating" description from that
 * machine's prefab name, read through the default world's entity manager.
 */
using Unity.Entities;

public struct WorkerTaskOperate : IComponentData, INPCTask {
    public Entity Machine;
    public bool AssignToMachine;
    public string GetDescription() {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Yields null when there is no machine or it lacks an EntityPrefab, so callers must accept
        // a missing description.
        if (Machine == Entity.Null
            || !em.HasComponent<EntityPrefab>(Machine))
            return null;
        
        var entityPrefab = em.GetComponentData<EntityPrefab>(Machine);
        var machineName = Localize.GetText(entityPrefab.PrefabName.ToString() + "/Name");
        return Localize.GetText("Worker/Operating") + " " + machineName;
    }
   
}
