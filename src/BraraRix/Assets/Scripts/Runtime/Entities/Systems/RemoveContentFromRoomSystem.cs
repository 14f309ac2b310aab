using Unity.Collections;
using Unity.Entities;

// Finishes content moves: CleanupRemovedRoomContent takes removed content out of its room's entries and
// lists the content that was only moved in MovedContentInfo; here each moved piece is put into the room it moved to.
[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(CleanupRemovedRoomContent))]
[UpdateBefore(typeof(PlanningSystemGroup))]
public class RemoveContentFromRoomSystem : SystemBase
{
    public NativeList<RoomContent.Removed> MovedContentInfo;

    protected override void OnCreate()
    {
        MovedContentInfo = new NativeList<RoomContent.Removed>(Allocator.Persistent);
    }

    protected override void OnDestroy()
    {
        MovedContentInfo.Dispose();
    }

    protected override void OnUpdate()
    {
        foreach (var moved in MovedContentInfo)
        {
            if (!EntityManager.Exists(moved.ContentEntity) || !EntityManager.Exists(moved.MovedToRoom))
                continue;

            Room.AddContent(EntityManager, moved.MovedToRoom, moved.ContentEntity, moved.NewTilePosition, moved.ContentType);
        }

        MovedContentInfo.Clear();
    }
}
