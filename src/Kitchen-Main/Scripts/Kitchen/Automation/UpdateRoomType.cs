/*
 * Recomputes the type of each room carrying RoomContentsChanged from its content list, in a
 * parallel job ordered before RoomGraph, skipping rooms that are removed or marked for removal.
 */
using Unity.Entities;
using Unity.Burst;
using Unity.Jobs;

[UpdateBefore(typeof(RoomGraph))]
[UpdateInGroup(typeof(GameSimulationGroup))]
public class UpdateRoomType : SystemBase
{
    private EntityQuery _query;

    /// <summary>
    /// _query is the lambda's stored query, so updates are skipped while no room qualifies.
    /// </summary>
    protected override void OnCreate() { RequireForUpdate(_query); }

    protected override void OnUpdate()
    {
        JobHandle inputDep = this.Dependency;


        inputDep = Entities
            .WithAll<RoomContentsChanged>()
            .WithNone<Room.Removed, MarkedForRemoval>()
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((Entity roomEntity, ref Room room, in DynamicBuffer<RoomContentEntry> contents) => {
                room.Type = Room.GetRoomType(in contents);
            })
            .ScheduleParallel(inputDep);

        this.Dependency = inputDep;
    }
}
