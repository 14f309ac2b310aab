/*
 * Tracks which rooms and room contents each worker may be assigned to. Each worker's
 * Worker.Assignment buffer holds the assignments, and _assignmentCache mirrors all of them as
 * (worker, target) pairs so checks are fast. The main-thread methods edit a buffer and then call
 * UpdateCache to rebuild that worker's entries. OnUpdate handles workers that lack the Cached tag,
 * first giving uninitialized ones every existing room and its content. Job code reads the same set
 * and the SkillFilter lookup through AssignmentData, and a post-load callback adds missing buffers
 * and filters to workers.
 */
using System;
using Unity.Collections;
using Unity.Entities;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(CleanupRemovedContentAssignments))]
[UpdateBefore(typeof(PlanningSystemGroup))]
public partial class WorkerAssignments : SystemBase
{
    /// <summary>
    /// System-state tag marking a worker whose cache entries match its buffer. Workers without it
    /// are picked up by OnUpdate.
    /// </summary>
    public struct Cached : ISystemStateComponentData
    {
    }

    /// <summary>
    /// Marks a worker that already received the default all-rooms grant, so OnUpdate only refreshes
    /// its cache.
    /// </summary>
    public struct Initialized : IComponentData
    {
    }

    /// <summary>
    /// Filled by WithStoreEntityQueryInField in OnUpdate and passed to RequireForUpdate, so the
    /// system runs only while some worker lacks Cached.
    /// </summary>
    private EntityQuery _query;
    /// <summary>
    /// Live room contents that can have an operator, excluding those tagged RoomContent.Removed.
    /// </summary>
    public EntityQuery roomContentQuery;

    // Main thread access methods

    public NativeHashSet<WorkerEntry> _assignmentCache;

    /// <summary>
    /// The SkillFilter lookup is taken from this system, so it follows this system's dependency
    /// tracking.
    /// </summary>
    public AssignmentData GetAssignmentData()
    {
        var data = new AssignmentData
        {
            assignmentCache = _assignmentCache,
            skillFilters = GetComponentDataFromEntity<SkillFilter>()
        };

        return data;
    }

    public bool IsAllowed(Entity worker, Entity target)
    {
        return _assignmentCache.Contains(new WorkerEntry { Worker = worker, Target = target });
    }

    /// <summary>
    /// Returns false when the skill bit is off, even if the pair is cached. The worker must have a
    /// SkillFilter.
    /// </summary>
    public bool IsAllowed(Entity worker, Entity target, Worker.SkillType skill)
    {
        var skillFilter = GetComponent<SkillFilter>(worker);

        if (!skillFilter.HasSkill(skill))
        {
            return false;
        }

        return _assignmentCache.Contains(new WorkerEntry() { Worker = worker, Target = target });
    }

    /// <summary>
    /// A room target adds the room plus the operable contents the worker is skilled enough for. A
    /// content target adds the content and its room, and turns on requiredSkill in the filter if it
    /// is off.
    /// </summary>
    public void Allow(Entity worker, Entity target, Worker.SkillType requiredSkill = Worker.SkillType.None)
    {
        var assignmentBuf = GetBuffer<Worker.Assignment>(worker);

        if (HasComponent<Room>(target))
        {
            AllowRoom(worker, ref assignmentBuf, target, addContent: true);
        }
        else
        {
            AllowRoomContent(worker, ref assignmentBuf, target);

            if (requiredSkill != Worker.SkillType.None)
            {
                var skillFilter = GetComponent<SkillFilter>(worker);

                if (!skillFilter.HasSkill(requiredSkill))
                {
                    // Only the bit is set here; unlike SetSkillFilter, this does not call
                    // AllowSkill, so other equipment needing this skill is not added.
                    skillFilter.Skills.SetBits((int)requiredSkill, true);
                    SetComponent(worker, skillFilter);
                }
            }
        }

        UpdateCache(worker, assignmentBuf, _assignmentCache);
    }

    /// <summary>
    /// Adds the room before the content so a content entry is not present without its room. The
    /// FindIndex checks keep both unique. The target must have RoomContent.
    /// </summary>
    private void AllowRoomContent(Entity worker, ref DynamicBuffer<Worker.Assignment> assignmentBuf, Entity target)
    {
        var room = GetComponent<RoomContent>(target).Room;
        if (FindIndex(assignmentBuf, room) == -1)
        {
            assignmentBuf.Add(new Worker.Assignment { Target = room, IsRoom = true });
        }

        if (FindIndex(assignmentBuf, target) == -1)
        {
            assignmentBuf.Add(new Worker.Assignment { Target = target });
        }
    }

    /// <summary>
    /// Appends the room entry without looking for an existing one. OnUpdate checks FindIndex first,
    /// and ApplyAssignments clears the buffer beforehand.
    /// </summary>
    private void AllowRoom(Entity worker, ref DynamicBuffer<Worker.Assignment> assignmentBuf, Entity target, bool addContent)
    {
        assignmentBuf.Add(new Worker.Assignment {Target = target, IsRoom = true});

        if (addContent)
        {
            var roomContentBuf = GetBuffer<RoomContentEntry>(target);
            var workerSkillBuf = GetBuffer<Worker.Skill>(worker);

            // Content is skipped when it cannot have an operator, or when the worker's level is
            // below the minimum. For example, MinimumLevel 3 against a worker level of 2 skips it.
            foreach (var content in roomContentBuf)
            {
                if (!HasComponent<Equipment.CanHaveOperator>(content.Value))
                {
                    continue;
                }

                if (HasComponent<Equipment.RequiredSkill>(content.Value))
                {
                    var skill = GetComponent<Equipment.RequiredSkill>(content.Value);
                    // The Worker.Skill buffer is indexed by the SkillType value, so it needs an
                    // element for each skill that equipment requires.
                    if (workerSkillBuf[(int)skill.Skill].Value < skill.MinimumLevel)
                    {
                        continue;
                    }
                }

                if (FindIndex(assignmentBuf, content.Value) == -1)
                {
                    assignmentBuf.Add(new Worker.Assignment() {Target = content.Value});
                }
            }
        }
    }

    /// <summary>
    /// An unknown target returns without touching the cache. Removing a content entry leaves its
    /// room. Removing a room also removes each of its operable contents.
    /// </summary>
    public void Deny(Entity worker, Entity target)
    {
        var assignmentBuf = GetBuffer<Worker.Assignment>(worker);
        var index = FindIndex(assignmentBuf, target);

        if (index == -1)
        {
            return;
        }

        if (!HasComponent<Room>(target))
        {
            assignmentBuf.RemoveAt(index);
        }
        else
        {
            // The room is removed first, and each later FindIndex searches the shortened buffer,
            // so the returned indexes stay valid.
            assignmentBuf.RemoveAt(index);

            var roomContents = GetBuffer<RoomContentEntry>(target);

            foreach (var content in roomContents)
            {
                if (!HasComponent<Equipment.CanHaveOperator>(content.Value))
                {
                    continue;
                }

                index = FindIndex(assignmentBuf, content.Value);

                if (index != -1)
                {
                    assignmentBuf.RemoveAt(index);
                }
            }
        }

        UpdateCache(worker, assignmentBuf, _assignmentCache);
    }

    /// <summary>
    /// Scans every operable content in the world and adds those requiring this skill whose room the
    /// worker already has. Unlike AllowRoom, it does not compare skill levels.
    /// </summary>
    public void AllowSkill(Entity worker, Worker.SkillType skill)
    {
        var roomContents = roomContentQuery.ToEntityArray(Allocator.Temp);
        var assignmentBuf = GetBuffer<Worker.Assignment>(worker);

        foreach (var content in roomContents)
        {
            if (!HasComponent<Equipment.RequiredSkill>(content))
            {
                continue;
            }

            var requiredSkill = GetComponent<Equipment.RequiredSkill>(content);
            if (requiredSkill.Skill != skill)
            {
                continue;
            }

            var room = GetComponent<RoomContent>(content).Room;
            // The room check reads _assignmentCache, so it relies on this worker's cache matching
            // its buffer.
            if (!IsAllowed(worker, room))
            {
                continue;
            }

            if (FindIndex(assignmentBuf, content) != -1)
            {
                continue;
            }

            assignmentBuf.Add(new Worker.Assignment {Target = content});
        }

        UpdateCache(worker, assignmentBuf, _assignmentCache);
    }

    /// <summary>
    /// Walks backwards so that RemoveAt never shifts entries not yet visited. Room entries and
    /// content without a required skill are kept.
    /// </summary>
    public void DenySkill(Entity worker, Worker.SkillType skill)
    {
        var assignmentBuf = GetBuffer<Worker.Assignment>(worker);

        for (int i = assignmentBuf.Length - 1; i >= 0; i--)
        {
            if (assignmentBuf[i].IsRoom)
            {
                continue;
            }

            var target = assignmentBuf[i].Target;

            if (!HasComponent<Equipment.RequiredSkill>(target))
            {
                continue;
            }

            var requiredSkill = GetComponent<Equipment.RequiredSkill>(target);
            if (requiredSkill.Skill != skill)
            {
                continue;
            }

            assignmentBuf.RemoveAt(i);
        }

        UpdateCache(worker, assignmentBuf, _assignmentCache);
    }

    /// <summary>
    /// Replaces the whole buffer. For example, targets [roomA, consoleB in roomC] yields roomA,
    /// roomC, consoleB, provided the worker meets consoleB's minimum level.
    /// </summary>
    public void ApplyAssignments(NativeList<Entity> targets, Entity worker)
    {
        var assignmentBuf = GetBuffer<Worker.Assignment>(worker);
        assignmentBuf.Clear();

        var skills = GetBuffer<Worker.Skill>(worker);

        foreach (var entity in targets)
        {
            if (HasComponent<Room>(entity))
            {
                // With addContent false, only content listed explicitly in targets is assigned.
                AllowRoom(worker, ref assignmentBuf, entity, addContent: false);
                continue;
            }

            if (HasComponent<Equipment.RequiredSkill>(entity))
            {
                var reqSkill = GetComponent<Equipment.RequiredSkill>(entity);
                if (skills[(int)reqSkill.Skill].Value < reqSkill.MinimumLevel)
                {
                    continue;
                }
            }

            AllowRoomContent(worker, ref assignmentBuf, entity);
        }

        UpdateCache(worker, assignmentBuf, _assignmentCache);
    }

    /// <summary>
    /// Linear search that returns the first entry whose Target matches, or -1 if none does.
    /// </summary>
    public int FindIndex(DynamicBuffer<Worker.Assignment> assignmentBuf, Entity target)
    {
        for (int i = 0; i < assignmentBuf.Length; i++)
        {
            if (assignmentBuf[i].Target == target)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Stores the bit and then adds or removes the matching equipment assignments, so the filter
    /// and the buffer change together.
    /// </summary>
    public void SetSkillFilter(Entity worker, Worker.SkillType skill, bool value)
    {
        var skillFilter = GetComponent<SkillFilter>(worker);
        skillFilter.Skills.SetBits((int)skill, value);
        SetComponent(worker, skillFilter);

        if (value)
        {
            AllowSkill(worker, skill);
        }
        else
        {
            DenySkill(worker, skill);
        }
    }
    
    /// <summary>
    /// Bit n set means the skill with value n is enabled.
    /// </summary>
    public struct SkillFilter : IComponentData
    {
        public BitField32 Skills;

        public bool HasSkill(Worker.SkillType skill)
        {
            // For example, skill value 3 tests mask 1 << 3 = 8.
            return (Skills.Value & (1 << (int)skill)) != 0;
        }
    }

    // Lifetime management

    protected override void OnCreate()
    {
        // Starts with room for 512 pairs.
        _assignmentCache = new NativeHashSet<WorkerEntry>(512, Allocator.Persistent);

        roomContentQuery = GetEntityQuery(new EntityQueryDesc()
        {
            All = new[] { ComponentType.ReadOnly<RoomContent>(), ComponentType.ReadOnly<Equipment.CanHaveOperator>()},
            None = new [] { ComponentType.ReadOnly<RoomContent.Removed>() }
        });

        // The system updates only after GameInitialized exists and some worker lacks Cached.
        RequireSingletonForUpdate<GameInitialized>();
        RequireForUpdate(_query);

        // AddLoadHook unsubscribes itself, so the post-load callback is registered once.
        GameManager.Instance.OnInitialized += AddLoadHook;
    }

    private void AddLoadHook()
    {
        GameManager.Instance.OnInitialized -= AddLoadHook;

        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
    }

    /// <summary>
    /// Covers each worker in the AssignOrders worker query. Structural changes go through a command
    /// buffer played back on the given manager, so the buffer lookup stays valid during the loop.
    /// </summary>
    private void OnAfterLoad(EntityManager manager)
    {
        var ecb = new EntityCommandBuffer(Allocator.Temp);

        var assignments = GetBufferFromEntity<Worker.Assignment>(false);

        var workerQuery = World.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        var workerList = workerQuery.ToEntityArray(Allocator.Temp);

        foreach (var worker in workerList)
        {
            // After playback these workers lack Cached and Initialized, so OnUpdate later gives
            // them every room.
            if (!assignments.HasComponent(worker))
            {
                ecb.AddBuffer<Worker.Assignment>(worker);
            }

            if (!HasComponent<SkillFilter>(worker))
            {
                // Bits 0 to 15 are set, so HasSkill is true for skill values below 16.
                ecb.AddComponent<SkillFilter>(worker, new SkillFilter()
                {
                    Skills = new BitField32(0xFFFFu)
                });
            }
        }

        ecb.Playback(manager);
    }

    protected override void OnUpdate()
    {
        // The room list is captured by the lambda and disposed after Run.
        var rooms = World.GetExistingSystem<RoomGraph>().existingRoomsQuery.ToEntityArray(Allocator.Temp);

        // Workers whose assignments changed (or were never set up) rebuild their part of the cache
        Entities
            .WithName("WorkerAssignments_UpdateCache")
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<Worker.Assignment, SkillFilter>()
            .WithNone<Cached>()
            .WithoutBurst()
            .WithStructuralChanges()
            .ForEach((Entity worker) =>
            {
                if (!HasComponent<Initialized>(worker))
                {
                    // A new worker (or "select all") is allowed in every room and its content
                    var buffer = GetBuffer<Worker.Assignment>(worker);
                    foreach (var room in rooms)
                    {
                        if (FindIndex(buffer, room) == -1)
                        {
                            AllowRoom(worker, ref buffer, room, addContent: true);
                        }
                    }

                    // Added straight away, so the default grant happens once per worker.
                    EntityManager.AddComponent<Initialized>(worker);
                }

                UpdateCache(worker, GetBuffer<Worker.Assignment>(worker), _assignmentCache);
                // Added after the cache rebuild, so the worker is skipped until Cached is removed
                // again.
                EntityManager.AddComponent<Cached>(worker);
            }).Run();

        rooms.Dispose();
    }

    protected override void OnDestroy()
    {
        _assignmentCache.Dispose();
    }

    /// <summary>
    /// The set is copied to an array so entries can be removed while iterating. Each pass costs
    /// time proportional to the whole cache. An empty buffer leaves the worker with no entries, and
    /// duplicate targets collapse to one entry.
    /// </summary>
    private static void UpdateCache(Entity worker, DynamicBuffer<Worker.Assignment> assignments, NativeHashSet<WorkerEntry> cache)
    {
        var arr = cache.ToNativeArray(Allocator.Temp);

        foreach (var entry in arr)
        {
            if (entry.Worker != worker)
            {
                continue;
            }

            cache.Remove(entry);
        }

        if (assignments.Length > 0)
        {
            foreach (var asmnt in assignments)
            {
                var entry = new WorkerEntry
                {
                    Worker = worker,
                    Target = asmnt.Target
                };

                cache.Add(entry);
            }
        }
    }

    /// <summary>
    /// The set key: equal when both entities match, with a hash that combines both.
    /// </summary>
    public struct WorkerEntry : IEquatable<WorkerEntry>
    {
        public Entity Worker;
        public Entity Target;

        public override int GetHashCode()
        {
            return (17 * 31 + Worker.GetHashCode()) * 31 + Target.GetHashCode();
        }

        public bool Equals(WorkerEntry other)
        {
            return Worker == other.Worker && Target == other.Target;
        }
    }

    /// <summary>
    /// Job-side view. Its cache is the system's own set, so later main-thread edits show through
    /// it.
    /// </summary>
    public struct AssignmentData
    {
        public NativeHashSet<WorkerEntry> assignmentCache;
        public ComponentDataFromEntity<SkillFilter> skillFilters;

        public bool IsAllowed(Entity worker, Entity target)
        {
            return assignmentCache.Contains(new WorkerEntry { Worker = worker, Target = target });
        }

        /// <summary>
        /// Checks the pair before the filter, the reverse order of the system method, with the same
        /// result.
        /// </summary>
        public bool IsAllowed(Entity worker, Entity target, Worker.SkillType skill)
        {
            if (!assignmentCache.Contains(new WorkerEntry {Worker = worker, Target = target}))
            {
                return false;
            }

            var filter = skillFilters[worker];
            return filter.HasSkill(skill);
        }

        /// <summary>
        /// Returns a new TempJob list that the caller must dispose.
        /// </summary>
        public NativeList<Entity> FilterWorkers(NativeList<Entity> workers, Entity target)
        {
            var filteredWorkers = new NativeList<Entity>(workers.Length, Allocator.TempJob);

            foreach (var worker in workers)
            {
                if (IsAllowed(worker, target))
                {
                    filteredWorkers.Add(worker);
                }
            }

            return filteredWorkers;
        }

        /// <summary>
        /// An Entity.Null target is ignored, so two nulls return every worker.
        /// </summary>
        public NativeList<Entity> FilterWorkers(NativeList<Entity> workers, Entity target1, Entity target2)
        {
            var filteredWorkers = new NativeList<Entity>(workers.Length, Allocator.TempJob);

            foreach (var worker in workers)
            {
                if (target1 != Entity.Null && !IsAllowed(worker, target1))
                {
                    continue;
                }

                if (target2 != Entity.Null && !IsAllowed(worker, target2))
                {
                    continue;
                }

                filteredWorkers.Add(worker);   
            }

            return filteredWorkers;
        }

        /// <summary>
        /// The skill filter is checked first. Each worker must have a SkillFilter, or the lookup
        /// fails.
        /// </summary>
        public NativeList<Entity> FilterWorkersWithSkill(NativeList<Entity> workers, Entity target1, Entity target2, Worker.SkillType skill)
        {
            var filteredWorkers = new NativeList<Entity>(workers.Length, Allocator.TempJob);

            foreach (var worker in workers)
            {
                var filter = skillFilters[worker];
                if (!filter.HasSkill(skill))
                {
                    continue;
                }

                if (target1 != Entity.Null && !IsAllowed(worker, target1))
                {
                    continue;
                }

                if (target2 != Entity.Null && !IsAllowed(worker, target2))
                {
                    continue;
                }

                filteredWorkers.Add(worker);
            }

            return filteredWorkers;
        }
    }
}
