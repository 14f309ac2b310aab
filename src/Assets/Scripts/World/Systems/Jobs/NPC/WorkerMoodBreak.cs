using BovineLabs.Event.Jobs;
using Unity.Burst;
using Unity.Entities;
using Unity.Profiling;
#if UNITY_EDITOR
[ComponentSystemName("NPC/MoodBreak/Update")]
#endif
[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class WorkerMoodBreak : SystemBase {
    protected override void OnUpdate() {
        float deltaTime = Time.DeltaTime;
        EntityCommandBuffer ecb = World.GetOrCreateSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
        float resetMood = GameManager.Config.workers.workerMoodAfterBreak;

        Entities
            .WithName("Worker_Update_Mood_Break")
            .WithAll<NPCTask.Active, NPCTask.Initialized>()
            .ForEach((Entity taskEntity, ref WorkerTaskMoodBreak mood, in NPCTask task) => {
                mood.TimeRemaining -= deltaTime;

                if (mood.TimeRemaining <= 0f) {
                    ecb.RemoveComponent<Worker.MoodBreak>(task.Owner);
                    var state = GetComponentDataFromEntity<Worker.State>(true)[task.Owner];
                    state.Mood = resetMood;
                    ecb.SetComponent(task.Owner, state);
                    GameEvent.Create(ecb, new AnimationChange {
                        Entity = task.Owner,
                        Flags = AnimationUpdateFlags.Animation,
                        Animation = "Idle",
                    });
                    NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, true);
                }
            }).Run();
                
        Entities
            .WithName("Worker_Cancel_Mood_Break")
            .WithAll<WorkerTaskMoodBreak, NPCTask.Cancel>()
            .ForEach((Entity taskEntity, in NPCTask task) => {
                ecb.RemoveComponent<Worker.MoodBreak>(task.Owner);
                var state = GetComponentDataFromEntity<Worker.State>(true)[task.Owner];
                state.Mood = resetMood;
                ecb.SetComponent(task.Owner, state);
                ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);
                NPCTask.FinishTask(ecb, taskEntity, task.Owner, true, true);
            }).Run();
    }
}
