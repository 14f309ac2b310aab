/*
 * ECS component naming a worker's construction target; the empty nested Started and Finished
 * structs are tag components.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct WorkerActionConstruct : IComponentData
{
    public struct Finished : IComponentData
    {
    }

    public struct Started : IComponentData
    {
    }

    public Entity Target; //either tiles or content
}
