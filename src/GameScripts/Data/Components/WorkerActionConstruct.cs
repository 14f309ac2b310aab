using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct WorkerActionConstruct : IComponentData
{
    public Entity Target; //either tiles or content
}
