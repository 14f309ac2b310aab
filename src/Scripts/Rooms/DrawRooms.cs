/*
 * Keeps room renderers in step with Room entities during presentation, once GameInitialized
 * exists. The first pass tears down renderers whose entity still has RoomRendererState but has
 * lost Room. The second pass draws rooms that have no renderer yet and stores the returned id, so
 * the first pass can later destroy them.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.UniversalDelegates;
using Unity.Profiling;
using Unity.Properties;
using Unity.Transforms;

[UpdateInGroup(typeof(PresentationSystemGroup))]
public partial class DrawRooms : SystemBase
{
	private EntityPrefabCommandBufferSystem _ecbSystem;
	
	protected override void OnCreate()
	{
		_ecbSystem = World.GetExistingSystem<EntityPrefabCommandBufferSystem>();
		RequireSingletonForUpdate<GameInitialized>();
	}

	protected override void OnUpdate()
	{
		Entities
			.WithName("Destroy_Room_Renderer_State")
			.WithStructuralChanges()
			.WithNone<Room>()
			.ForEach((Entity entity, ref RoomRendererState state) =>
			{
				GameManager.RoomManager.DestroyRoom(state.RoomId, false, false);
				// Removing the state after destroying the room stops this entity from matching the
				// pass again.
				EntityManager.RemoveComponent<RoomRendererState>(entity);
			}).Run();
		
		// The change filter on Room limits this pass to chunks where Room was written. WithNone
		// skips entities that are already drawn.
		Entities
			.WithChangeFilter<Room>()
			.WithName("Add_Room_Renderer_State")
			.WithStructuralChanges()
			.WithNone<RoomRendererState>()
			.ForEach((Entity entity, in Room room) =>
			{
				// Rooms still carrying UnderConstruction are drawn in the building state, and all
				// other rooms as built.
				var buildState = HasComponent<UnderConstruction>(entity)
					? RoomBuildState.Building
					: RoomBuildState.Built;
				var id = GameManager.RoomManager.DrawRoom(room, buildState);
				var ecb = EntityManager;
				ecb.AddComponentData(entity, new RoomRendererState { RoomId = id });
                    
				// Planned rooms are immediately marked Valid for construction.
				if (HasComponent<PlannedForConstruction>(entity))
				{
					GameManager.RoomManager.SetRoomConstructionState(id, RoomConstructionState.Valid, false);
				}
			}).Run();
	}
}
