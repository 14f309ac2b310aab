/*
 * Holds one worker's state for a monster-banishing task as ECS component data; it has no logic, so
 * the systems that use it decide how State advances.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;
using static Unity.Mathematics.math;
using UnityEngine;

public struct WorkerTaskBanishMonster : IComponentData
{
    public enum TaskState
    {
        None,
        FetchPotion,
        MoveToMonster,
        Banish,
        BanishDone,
        MoveNotNeeded
    }
    /// <summary>
    /// Defaults to None, the first enum value, when the component is zero-initialized.
    /// </summary>
    public TaskState State;
    public Entity Monster;
    public float MonsterSpookRadius;
    public InventoryUnit Potion;
    public bool NoPotion;
    public Entity Inventory;
    public float PreviousBottleX;
}
