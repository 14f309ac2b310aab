using Unity.Entities;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using UnityEngine;

[UpdateInGroup(typeof(PlanningSystemGroup))]
public class NPCCleanupDeliverTasks : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        RequireForUpdate(_query);
    }
}
