/*
 * When a Worker.Promoted entity exists, gives the promoted worker new assignments to room contents
 * it has just become skilled enough to use. Each Worker.Promoted entity carries the worker's skill
 * buffer from before the promotion. That buffer is compared against the worker's current skills
 * for each room content whose room the worker may enter. Every new match is appended to both the
 * worker's Assignment buffer and the assignment cache of WorkerAssignments.
 */
using Unity.Entities;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(NPCSystemGroup))]
[UpdateBefore(typeof(PlanningSystemGroup))]
public class UpdatePromotedWorkerAssignments : SystemBase {
    private EntityQuery _query;

    protected override void OnCreate() {
        _query = GetEntityQuery(ComponentType.ReadOnly<Worker.Promoted>());
        RequireForUpdate(_query);
    }

    protected override void OnUpdate() {
        var data = World.GetExistingSystem<WorkerAssignments>().GetAssignmentData();
        // contents and contentEntities come from the same query, so index i in one array matches
        // index i in the other.
        var contents = World.GetExistingSystem<WorkerAssignments>().roomContentQuery.ToComponentDataArray<RoomContent>(Unity.Collections.Allocator.Temp);
        var contentEntities = World.GetExistingSystem<WorkerAssignments>().roomContentQuery.ToEntityArray(Unity.Collections.Allocator.Temp);
        Entities
            .WithName("UpdatePromotedWorkerAssignments")
            .ForEach((in Worker.Promoted promote, in DynamicBuffer<Worker.Skill> oldSkills) => {
                var worker = promote.Worker;
                var top = GetBuffer<Worker.Assignment>(worker);
                for (var i = 0; i < contents.Length; i++) {
                    if (!data.IsAllowed(worker, contents[i].Room))
                        continue;
                    var content = contentEntities[i];
                    if (!HasComponent<Equipment.RequiredSkill>(content))
                        continue;
                    WorkerAssignments.SkillFilter filter = GetComponentDataFromEntity<WorkerAssignments.SkillFilter>(true)[worker];
                    Equipment.RequiredSkill required = GetComponentDataFromEntity<Equipment.RequiredSkill>(true)[content];
                    DynamicBuffer<Worker.Skill> skills = GetBufferFromEntity<Worker.Skill>()[worker];
                    DynamicBuffer<Worker.Skill> old = oldSkills;
                    // An assignment is added only when the skill crosses the threshold during this
                    // promotion. With MinimumLevel 3, an old value of 2 and a new value of 3, the
                    // worker gets the assignment. An old value of 3 means the worker already
                    // qualified, so it is skipped. The worker's skill filter must also allow the
                    // skill.
                    if (old[(int)required.Skill].Value >= required.MinimumLevel ||
                        skills[(int)required.Skill].Value < required.MinimumLevel ||
                        !filter.HasSkill(required.Skill))
                        continue;
                    Worker.Assignment arrow = new Worker.Assignment{ Target = content };
                    top.Add(arrow);
                    data.assignmentCache.Add(new WorkerAssignments.WorkerEntry{ Worker = worker, Target = content });
                }
            })
            .Run();
    }
}
