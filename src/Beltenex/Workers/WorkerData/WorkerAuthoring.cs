/*
 * Converts a worker GameObject into an entity with a starting Worker.State at level 1 with zero
 * experience and an empty trait buffer. It also adds six skill entries at value 1, and raises one
 * of them to 2 depending on the chosen prefab type.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class WorkerAuthoring : MonoBehaviour, IConvertGameObjectToEntity {
    public enum WorkerPrefabType {
        Alchemist,
        Operator,
        Clerk,
        Greaser,
    }

    public WorkerPrefabType prefabType;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem) {
        Worker.State state = new Worker.State {
            StaminaRate = 1.0f,
            MovementRate = 1.0f,
            CarryMovementRate = 0.75f,
            CarryStaminaPerTile = 0.2f,
            Level = 1,
            Experience = 0
        };
        dstManager.AddComponentData(entity, state);
        dstManager.AddBuffer<WorkerTraitEntry>(entity);
        var buffer = dstManager.AddBuffer<Worker.Skill>(entity);
        // Six entries are created, one per skill slot, because other code reads skills by the
        // index (int)SkillType.
        for (int i = 0; i < 6; ++i)
            buffer.Add(new Worker.Skill { Value = 1 });
        // Greaser has no case here, so all of its skills stay at 1.
        switch (prefabType) {
        case WorkerPrefabType.Alchemist:
            Worker.SetSkill(buffer, Worker.SkillType.Alchemy, 2);
            break;
        case WorkerPrefabType.Operator:
            Worker.SetSkill(buffer, Worker.SkillType.Machinery, 2);
            break;
        case WorkerPrefabType.Clerk:
            Worker.SetSkill(buffer, Worker.SkillType.Sales, 2);
            break;
        }
    }
}
