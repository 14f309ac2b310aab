/*
 * Gives each room entity under construction a clickable overlay GameObject and destroys it once
 * construction ends. RoomUnderConstructionState tags entities that already have an overlay, and
 * _overlays maps each entity to its GameObject. Both passes queue their tag changes in a temporary
 * command buffer, which is played back after both passes have run.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

[UpdateInGroup(typeof(LateSimulationSystemGroup))]
[UpdateAfter(typeof(PostSimulationCommandBufferSystem))]
[UpdateBefore(typeof(EntityPrefabCommandBufferSystem))]
public partial class HandleRoomConstructionPanelTriggers : SystemBase
{
	private GameObject _overlayPrefab;
	private Dictionary<Entity, GameObject> _overlays = new Dictionary<Entity, GameObject>();

	protected override void OnCreate()
	{
		RequireSingletonForUpdate<GameInitialized>();
	}

	protected override void OnUpdate()
	{
		var ecb = new EntityCommandBuffer(Allocator.TempJob);
		
		Entities
			.WithoutBurst()
			.WithName("Add_Room_Construction_Overlays")
			.WithNone<RoomUnderConstructionState>()
			.WithAll<UnderConstruction>()
			.ForEach((Entity entity, in Room room, in UnderConstruction construction) =>
			{
				// The prefab is fetched on first use and cached for later frames.
				if (_overlayPrefab == null)
				{
					_overlayPrefab = GameManager.AssetManager.GetAsset<GameObject>("RoomUnderConstructionOverlay");
				}
            			
				var go = Object.Instantiate(_overlayPrefab);
				var t = go.transform;
				// The overlay is anchored at the tile on the room's horizontal centre and top row,
				// then moved 0.5 along z.
				var w = House.TileToWorld(new Vector3Int((int)room.Bounds.center.x, room.Bounds.max.y, 0));
				w.z += .5f;
				t.position = w;

				var collider = t.gameObject.GetComponent<BoxCollider2D>();
				// The offset moves the collider down by half the room height so it hangs below the
				// top row. Its width is two less than the room's. A 10x6 room gets an 8x6 collider
				// offset by (0, -3).
				collider.offset = new Vector2(0, -room.Bounds.size.y / 2f);
				collider.size = new Vector2(room.Bounds.size.x - 2, room.Bounds.size.y);

				// Dictionary.Add throws on a duplicate key. The RoomUnderConstructionState filter
				// prevents this once the buffer has added the tag.
				_overlays.Add(entity, t.gameObject);

				var popupTrigger = t.GetComponent<MonoPrefabPopupTrigger>();
				// Passing the entity lets the popup opened from this overlay know which room it
				// belongs to.
				popupTrigger.customEntity = entity;

				ecb.AddComponent<RoomUnderConstructionState>(entity);
			})
			.Run();

		Entities
			.WithoutBurst()
			.WithName("Remove_Room_Construction_Overlays")
			.WithAll<RoomUnderConstructionState>()
			.WithNone<UnderConstruction>()
			.ForEach((Entity entity, in RoomUnderConstructionState state) =>
			{
				if (_overlays.ContainsKey(entity))
				{
					Object.Destroy(_overlays[entity]);
					_overlays.Remove(entity);
				}
				// The tag is removed even when no overlay was recorded, so the entity leaves this
				// query.
				ecb.RemoveComponent<RoomUnderConstructionState>(entity);
			}).Run();

		ecb.Playback(EntityManager);
		ecb.Dispose();
		CompleteDependency();
	}
}
