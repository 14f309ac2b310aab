using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using Unity.Transforms;
using UnityEngine;

[Unity.Entities.UpdateInGroup(typeof(LateSimulationSystemGroup))]
[Unity.Entities.UpdateBefore(typeof(EntityPrefabCommandBufferSystem))]
[Unity.Entities.UpdateAfter(typeof(PostSimulationCommandBufferSystem))]
public partial class HandleContentConstructionOverlays : SystemBase
{

	private EntityPrefabCommandBufferSystem _ecbSystem;
	private GameObject _largeOverlayPrefab;
	private GameObject _smallOverlayPrefab;
	private Dictionary<Entity, GameObject> _overlays = new Dictionary<Entity, GameObject>();



	protected override void OnCreate()
	{
		_ecbSystem = World.GetExistingSystem<EntityPrefabCommandBufferSystem>();
		base.RequireSingletonForUpdate<GameInitialized>();
	}
}
