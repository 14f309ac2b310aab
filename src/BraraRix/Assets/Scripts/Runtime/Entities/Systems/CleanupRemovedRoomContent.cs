/*
 * Finishes the removal of room content flagged with RoomContent.Removed, running after
 * NPCSystemGroup and before PlanningSystemGroup. Each flagged entity is taken out of its room's
 * RoomContentEntry buffer, and the room is marked changed and reset to RoomType.None when the
 * remaining content yields no type. Moved items are handed to RemoveContentFromRoomSystem through
 * its MovedContentInfo and lose the Removed tag. Destroyed items give back their multi-phase work
 * in the singleton WorkPhaseStatus buffer and are destroyed. Events and structural changes go
 * through a command buffer that is played back at the end of the update.
 */
using System;
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(NPCSystemGroup))]
[UpdateBefore(typeof(PlanningSystemGroup))]
public class CleanupRemovedRoomContent : SystemBase
{
    private EntityQuery _query;   

    protected override void OnCreate()
    {
    }

    protected override void OnUpdate()
    {
        var ecb = new EntityCommandBuffer(Allocator.TempJob);
        var removeRoomSystem = World.GetExistingSystem<RemoveContentFromRoomSystem>();
        // movedContent belongs to RemoveContentFromRoomSystem, which reads entries appended here
        // for content that moved to another room.
        var movedContent = removeRoomSystem.MovedContentInfo;

        DynamicBuffer<WorkPhaseStatus> phaseBuf = EntityManager.GetBuffer<WorkPhaseStatus>(GetSingletonEntity<WorkPhaseContainer>());
        Guid emptyGuid = new Guid();

        var contentEntryLookup = GetBufferFromEntity<RoomContentEntry>();
        Entities
            .ForEach((Entity      entity, 
                      in RoomContent content,
                      in RoomContent.Removed removed) =>
            {
                Debug.Log($"*** REMOVE {entity} {content.Room}");
                // The old room is tagged whether the content moved or was destroyed, since both
                // change what the room holds.
                ecb.AddComponent<RoomContentsChanged>(content.Room);
                
                if (removed.MovedToRoom != Entity.Null)
                {
                    movedContent.Add(removed);

                    // If this equipment was moved, reset to should be OK to move status
                    if (HasComponent<EquipmentStatus>(entity))
                    {
                        GameEvent.Create(ecb, new EquipmentStatusChange()
                        {
                            Equipment = entity,
                            SetStatus = EquipmentStatusType.AllClear

                        }, false); 
                    }
                }

                if (contentEntryLookup.HasComponent(content.Room))
                {
                    var entry = GetBuffer<RoomContentEntry>(content.Room);

                    // Walks backwards so every matching entry is removed, duplicates included,
                    // without skipping an element after a RemoveAt.
                    for (int i = entry.Length - 1; i >= 0; i--)
                    {
                        if (entry[i].Value == entity)
                        {
                            Debug.Log($" -> content removed");
                            entry.RemoveAt(i);
                        }
                    }

                    // If the remaining content gives no room type, reset the room type
                    if (HasComponent<Room>(content.Room))
                    {
                        var room = GetComponent<Room>(content.Room);
                        // The type is computed from the entries that remain after the removal
                        // above, and the room is only cleared when they give None. Any other
                        // result leaves the stored type unchanged. The new Room value reaches the
                        // entity only at playback.
                        if (Room.GetRoomType(entry) == RoomType.None)
                        {
                            // Change it to empty
                            room.Type = RoomType.None;
                            ecb.SetComponent(content.Room, room);
                        }
                    }
                }

                // Finish production order if machine is removed
                if (HasComponent<Equipment.ProductionStatus>(entity))
                {
                    // Cleanup of the machine's production orders is raised as an event for moved
                    // and destroyed machines alike.
                    GameEvent.Create(ecb, new CleanupWorkOrdersEvent()
                    {
                        MachineEntity = entity
                    }, false);
                }

                // If we're actually destroying it, do so,
                // otherwise we'll let other systems pick this up and decide what to do with it
                if (removed.MovedToRoom == Entity.Null)
                {
                    // If this is multi-phase equipment remove phase work...
                    if (HasComponent<MultiPhaseEquipment>(entity))
                    {
                        // Splittable equipment with an ItemId other than the default Guid only
                        // frees its share of the phases in progress. Any other multi-phase
                        // equipment has its entry removed through WorkPhaseManager.RemoveWork.
                        var mpe = GetComponent<MultiPhaseEquipment>(entity);

                        // If is splittable, decrement the in-progress count of all matching entries,
                        // otherwise remove the entire entry
                        if (mpe.ItemId != emptyGuid && mpe.CanSplitWork)
                        {
                            // Every entry with a matching ItemId is decremented, not just the
                            // first one found.
                            for (int i = 0; i < phaseBuf.Length; i++)
                            {
                                WorkPhaseStatus status = phaseBuf[i];
                                if (status.ItemId == mpe.ItemId)
                                {
                                    // The count is clamped at zero, so an entry already at 0 stays
                                    // at 0 instead of going to -1.
                                    status.PhasesInProgress--;
                                    if (status.PhasesInProgress < 0)
                                        status.PhasesInProgress = 0;

                                    // The indexer returns a copy of the struct, so the changed
                                    // status must be written back or the decrement would be lost.
                                    phaseBuf[i] = status;
                                }
                            }
                        }
                        else
                        {
                            WorkPhaseManager.RemoveWork(phaseBuf, mpe.ItemId, entity);
                        }
                    }

                    ecb.DestroyEntity(entity);
                }
                else
                {
                    // Dropping the tag stops this system and CancelRemovedEquipmentTasks from
                    // handling the moved entity again on the next frame.
                    ecb.RemoveComponent<RoomContent.Removed>(entity);
                }
            })
            .Run();

        this.CompleteDependency();

        // Destruction, tag removal, room changes and events all take effect only here, after the
        // loop has finished reading the buffers.
        ecb.Playback(EntityManager);
        ecb.Dispose();
    }
}
