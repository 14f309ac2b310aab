/*
 * Adds worker assignments for newly added rooms and for newly added room contents that can have an
 * operator. When either added query has entities, it loads every worker from the AssignOrders
 * worker query along with the shared WorkerAssignments data. New rooms go to workers who already
 * cover every older room. New contents go to workers who are allowed in the content's room and who
 * meet any required skill. Room grants are also written to the assignment cache, while content
 * grants queue removal of the worker's Cached tag, applied by one command-buffer playback at the
 * end.
 */
using Unity.Entities;
using Unity.Collections;
using UnityEngine;

/// <summary>
/// Runs after NPCSystemGroup and before PlanningSystemGroup, so assignments added here already
/// exist when planning runs in the same frame.
/// </summary>
[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(NPCSystemGroup))]
[UpdateBefore(typeof(PlanningSystemGroup))]
public class AddBuiltContentAssignments : SystemBase
{
    private EntityQuery _addedRoomsQuery;
    private EntityQuery _addedContentsQuery;

    protected override void OnCreate()
    {
        _addedRoomsQuery = GetEntityQuery(ComponentType.ReadOnly<Room.Added>());
        _addedContentsQuery = GetEntityQuery(ComponentType.ReadOnly<Equipment.CanHaveOperator>(), ComponentType.ReadOnly<RoomContent.Added>());
    }

    protected override void OnUpdate()
    {
        // Returns before any system or query lookup when nothing was added this frame.
        if (_addedRoomsQuery.IsEmpty && _addedContentsQuery.IsEmpty)
            return;

        var ecb = new EntityCommandBuffer(Allocator.Temp);

        var assignmentData = World.GetExistingSystem<WorkerAssignments>().GetAssignmentData();
        var roomQuery = World.GetExistingSystem<RoomGraph>().existingRoomsQuery;
        var totalRoomCount = roomQuery.CalculateEntityCount();

        // Workers are read from the default injection world's AssignOrders system, not from this
        // system's own World.
        var workerQuery = Unity.Entities.World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        var workers = workerQuery.ToEntityArray(Allocator.Temp);

        if (!_addedRoomsQuery.IsEmpty)
        {
            var newRooms = _addedRoomsQuery.ToEntityArray(Allocator.Temp);
            foreach (var worker in workers)
            {
                var buffer = GetBuffer<Worker.Assignment>(worker);
                var existingRoomCount = 0;
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (buffer[i].IsRoom)
                        existingRoomCount++;
                }

                // The threshold is the counted room total minus the new rooms. With 5 rooms
                // counted, 2 of them new, a worker holding 3 room assignments gets both (3 >= 3),
                // while one holding 2 gets neither.
                if (existingRoomCount >= totalRoomCount - newRooms.Length)
                {
                    foreach (var newRoom in newRooms)
                    {
                        buffer.Add(new Worker.Assignment
                        {
                            Target = newRoom,
                            IsRoom = true
                        });
                        assignmentData.assignmentCache.Add(new WorkerAssignments.WorkerEntry()
                        {
                            Worker = worker,
                            Target = newRoom
                        });
                    }
                }
            }
        }

        if (!_addedContentsQuery.IsEmpty)
        {
            var newContents = _addedContentsQuery.ToEntityArray(Allocator.Temp);
            foreach (var newContent in newContents)
            {
                foreach (var worker in workers)
                {
                    var contentRoom = GetComponent<RoomContent>(newContent).Room;
                    if (assignmentData.IsAllowed(worker, contentRoom))
                    {
                        var buffer = GetBuffer<Worker.Assignment>(worker);
                        var skillFilter = GetComponent<WorkerAssignments.SkillFilter>(worker);
                        if (HasComponent<Equipment.RequiredSkill>(newContent))
                        {
                            var requiredSkill = GetComponent<Equipment.RequiredSkill>(newContent);
                            var skills = GetBuffer<Worker.Skill>(worker);
                            // A zero minimum level bypasses the skill filter but not the level
                            // test. Skills are indexed by the skill's enum value, so the
                            // Worker.Skill buffer needs an entry at that index.
                            if ((requiredSkill.MinimumLevel == 0 || skillFilter.HasSkill(requiredSkill.Skill))
                                && skills[(int) requiredSkill.Skill].Value >= requiredSkill.MinimumLevel)
                            {
                                buffer.Add(new Worker.Assignment
                                {
                                    Target = newContent
                                });
                            }
                        }
                        else
                        {
                            buffer.Add(new Worker.Assignment
                            {
                                Target = newContent
                            });
                        }

                        // Queued for every allowed worker, even one that failed the skill test, so
                        // no structural change happens while buffers are still held.
                        ecb.RemoveComponent<WorkerAssignments.Cached>(worker);
                    }
                }
            }
        }

        ecb.Playback(EntityManager);
    }
}
