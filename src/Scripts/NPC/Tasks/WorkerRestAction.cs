using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public partial class WorkerRestAction : SystemBase
{
    private EntityCommandBufferSystem _endSimulationEcbSystem;
    private EntityQuery _query;

    private float _shockAnimationDuration;
    
    protected override void OnCreate()
    {
        GameManager.Instance.OnInitialized += OnGameInitialized;
        _endSimulationEcbSystem = World.GetExistingSystem<EndGameSimulationCommandBufferSystem>();
        RequireForUpdate(_query);
    }

    private void OnGameInitialized()
    {
        GameManager.Instance.OnInitialized -= OnGameInitialized;
        var worker = GameManager.AssetManager.GetPrefab("Worker Basic").GetComponent<Spine.Unity.SkeletonAnimation>();
        _shockAnimationDuration = worker.Skeleton.Data.FindAnimation("Spooked").Duration;
    }
}
