/*
 * Sets a construction state for every room, but only in frames where a RoomGraphUpdated singleton
 * exists. Each room is checked in order: outside the construction UI it is None; outside the
 * construction bounds it is OutOfBounds; as the only room it is Valid. Otherwise the room is Valid
 * or Dirty if a construction-access path exists, and Inaccessible if not.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;

[UpdateInGroup(typeof(PresentationSystemGroup))]
[UpdateAfter(typeof(DrawRooms))]
public partial class UpdateRoomAccessibility : SystemBase
{
    private EntityQuery _roomQuery;
    
    protected override void OnCreate()
    {
        _roomQuery = GetEntityQuery(typeof(Room));
        RequireSingletonForUpdate<RoomGraphUpdated>();
    }

    readonly ProfilerMarker Marker = new ProfilerMarker("Update_Room_Accessibility");
    protected override void OnUpdate()
    {
        // The room count is taken once, before the loop, so every room sees the same total.
        var numRooms = _roomQuery.CalculateEntityCount();
        var pathFinder = World.GetExistingSystem<RoomGraph>().PathFinder;
        // One path list is reused for every room's search and disposed after Run has finished.
        var path = new NativeList<PathNode>(Allocator.TempJob);
        Marker.Begin();
        // Run executes on the main thread, and the lambda calls managed GameManager objects.
        Entities.WithStructuralChanges().ForEach((Entity roomEntity, ref DynamicBuffer<RoomGraphEdge> edges, in Room room, in RoomRendererState state) =>
        {
            if(GameManager.UIManager.State != UIState.Construction)
            {
                GameManager.RoomManager.SetRoomConstructionState(state.RoomId, RoomConstructionState.None);
                return;
            }
            if (!RoomBuilder.CheckConstructionBounds(room.Bounds))
            {
                GameManager.RoomManager.SetRoomConstructionState(state.RoomId, RoomConstructionState.OutOfBounds);
                return;
            }
            if (numRooms == 1)
            {
                GameManager.RoomManager.SetRoomConstructionState(state.RoomId, RoomConstructionState.Valid);
                return;
            }
            // The search starts one tile above the bottom of the room, at its horizontal center
            // truncated to an int. For example, bounds with min (2,0) and size (5,3) have center x
            // 4.5, so the start tile is (4,1).
            var start = House.TileToWorld(new Vector3Int(((int)room.Bounds.center.x), room.Bounds.min.y + 1));
            // The path leads from the start tile to the world origin.
            if (pathFinder.FindPath(start, float3.zero, path, PathFinderFlags.ConstructionAccess))
            {
                var hasChanges = GameManager.ConstructionManager.roomBuilder.RoomHasChanges(state.RoomId);
                GameManager.RoomManager.SetRoomConstructionState(state.RoomId, hasChanges ? RoomConstructionState.Dirty : RoomConstructionState.Valid);
                return;
            }
            GameManager.RoomManager.SetRoomConstructionState(state.RoomId, RoomConstructionState.Inaccessible);
        }).Run();
        path.Dispose();
        Marker.End();
    }
}
