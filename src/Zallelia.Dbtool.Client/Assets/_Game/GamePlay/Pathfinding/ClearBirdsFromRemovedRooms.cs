/*
 * Sets CancelFlight on every bird whose room is being removed or has moved. It collects those
 * rooms with the same filter that the path check uses. It runs after the path check and before
 * ClearRoomsMarkedForRemoval, so the removal markers are still present.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(CheckPathsForRemovedRooms))]
[UpdateBefore(typeof(ClearRoomsMarkedForRemoval))]
public class ClearBirdsFromRemovedRooms : SystemBase
{
    private EntityQuery _roomQuery;
    private EntityQuery _birdQuery;

    protected override void OnCreate()
    {
        _roomQuery = GetEntityQuery(new EntityQueryDesc
        {
            All = new[]
            {
                ComponentType.ReadOnly<Room>()
            },
            Any = new[]
            {
                ComponentType.ReadOnly<MarkedForRemoval>(),
                ComponentType.ReadOnly<Room.Moved>()
            },
            None = new[]
            {
                ComponentType.ReadOnly<PlannedForConstruction>(),
                ComponentType.ReadOnly<Room.Removed>()
            }
        });
        // The system skips its update entirely on frames with no removed or moved room.
        RequireForUpdate(_roomQuery);
    }
    
    protected override void OnUpdate()
    {
        var removed = _roomQuery.ToEntityArray(Allocator.TempJob);
        
        Entities
            .WithName("ClearBirdsFromRemovedRooms")
            .WithAll<Bird>()
            .WithReadOnly(removed)
            .WithBurst()
            .ForEach((
                ref Bird bird
                ) =>
            {
                // Contains is a linear search over the snapshot. The flag is written directly
                // through the ref parameter, with no command buffer.
                if (removed.Contains(bird.Room))
                {
                    bird.CancelFlight = true;
                }
            })
            .WithDisposeOnCompletion(removed)
            .Schedule();
    }
}
