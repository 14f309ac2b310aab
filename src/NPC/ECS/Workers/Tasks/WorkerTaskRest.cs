/*
 * Component for a worker's rest task, holding a room entity and giving a localized description.
 */
using Unity.Assertions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

public struct WorkerTaskRest : IComponentData, INPCTask
{
    public Entity Room;

    public string GetDescription()
    {
        return Localize.GetText("Worker/Resting");
    }
}
