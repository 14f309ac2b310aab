/*
 * Defines the construction task, which holds the entity being built. Its description is the
 * localized "Worker/Building" text filled with either the room style's name or the content
 * prefab's name. It returns null when the target is neither a room nor room content.
 */
using Unity.Entities;

public struct WorkerTaskConstruct : IComponentData, INPCTask
{
    public Entity Target;

    public string GetDescription()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Room is checked first, so a target with both components is described as a room.
        if (entityManager.HasComponent<Room>(Target))
        {
            var room = entityManager.GetComponentData<Room>(Target);
            var style = GameManager.RoomManager.GetRoomStyle(room.BaseStyleId.ToString());
            return Localize.FormatText("Worker/Building", style.LocalizedName);
        }
        else if (entityManager.HasComponent<RoomContent>(Target))
        {
            var prefab = entityManager.GetComponentData<EntityPrefab>(Target);
            // The name key is the prefab name followed by "/Name".
            var localizedName = Localize.GetText($"{prefab.PrefabName}/Name");
            return Localize.FormatText("Worker/Building", localizedName);
        }
        return null;
    }
}
