/*
 * Puts a GameObject overlay over each room content entity under construction and destroys it once
 * construction ends. The first pass handles entities with UnderConstruction but no
 * RoomContentUnderConstructionState: it spawns and places an overlay, then queues that marker. The
 * second pass handles entities that still have the marker but are no longer UnderConstruction: it
 * destroys their overlay and queues the marker's removal. The marker and the entity-to-overlay
 * dictionary together make each pass act only once per change of state.
 */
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
	/// <summary>
	/// Maps each entity to its live overlay so the removal pass can find the GameObject to destroy.
	/// </summary>
	private Dictionary<Entity, GameObject> _overlays = new Dictionary<Entity, GameObject>();



	protected override void OnCreate()
	{
		_ecbSystem = World.GetExistingSystem<EntityPrefabCommandBufferSystem>();
		base.RequireSingletonForUpdate<GameInitialized>();
	}

	protected override void OnUpdate()
	{
		var ecb = _ecbSystem.CreateCommandBuffer();

		Entities
			.WithoutBurst()
			.WithName("Add_Content_Construction_Overlays")
			.WithNone<RoomContentUnderConstructionState>()
			.WithAll<UnderConstruction>()
			.ForEach((Entity entity, in RoomContent content) =>
			{
				// Both prefabs are loaded together the first time an overlay is needed.
				if (_largeOverlayPrefab == null)
				{
					_largeOverlayPrefab = GameManager.AssetManager.GetAsset<GameObject>("ContentUnderConstructionOverlayLarge");
					_smallOverlayPrefab = GameManager.AssetManager.GetAsset<GameObject>("ContentUnderConstructionOverlaySmall");
				}

				// Wide equipment gets the large overlay, the rest the small one
				var prefab = content.WorldBounds.size.x > 2 ? _largeOverlayPrefab : _smallOverlayPrefab;
				var go = Object.Instantiate(prefab);
				var t = go.transform;
				// The anchor is the tile at the bounds' centre x and top edge y, truncated to
				// ints.
				var w = House.TileToWorld(new Vector3Int((int)content.WorldBounds.center.x, (int)content.WorldBounds.max.y, 0));
				w.z += .5f;
				t.position = w;

				var collider = t.gameObject.GetComponent<BoxCollider2D>();
				// With a size.y of 4, the box is centred 2 below the anchor, so it hangs down from
				// the top edge over the content.
				collider.offset = new Vector2(0, -content.WorldBounds.size.y / 2f);
				collider.size = new Vector2(content.WorldBounds.size.x, content.WorldBounds.size.y);

				var popupTrigger = t.GetComponent<MonoPrefabPopupTrigger>();
				popupTrigger.customEntity = entity;

				_overlays[entity] = go;
				// Adding the marker through the buffer is deferred, so the entity is not matched
				// again once the buffer plays back.
				ecb.AddComponent<RoomContentUnderConstructionState>(entity);
			})
			.Run();

		Entities
			.WithoutBurst()
			.WithName("Remove_Content_Construction_Overlays")
			.WithAll<RoomContentUnderConstructionState>()
			.WithNone<UnderConstruction>()
			.ForEach((Entity entity) =>
			{
				if (_overlays.TryGetValue(entity, out var overlay))
				{
					Object.Destroy(overlay);
					_overlays.Remove(entity);
				}
				// The marker is removed even when there is no overlay entry, so the entity never
				// stays stuck in this pass.
				ecb.RemoveComponent<RoomContentUnderConstructionState>(entity);
			})
			.Run();
	}
}
