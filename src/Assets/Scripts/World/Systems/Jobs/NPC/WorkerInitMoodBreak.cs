using BovineLabs.Event.Jobs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
#if UNITY_EDITOR
[ComponentSystemName("NPC/MoodBreak/Init")]
#endif
[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class WorkerInitMoodBreak : SystemBase {
    private EntityQuery _query;
    protected override void OnCreate() {
        RequireForUpdate(_query);
    }

    protected override void OnUpdate() {

        EntityCommandBuffer ecb = World.GetOrCreateSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
        float minDuration = GameManager.Config.workers.workerMoodBreakMinDurationHours * GameManager.Config.time.secondsPerGameHour;
        float maxDuration = GameManager.Config.workers.workerMoodBreakMaxDurationHours * GameManager.Config.time.secondsPerGameHour;
        Random random = new Random((uint)(UnityEngine.Time.timeSinceLevelLoad * 100 + 12334));
        bool workerFit = false;
        MonoPrefabState monoPrefab = default;


        Entities
            .WithName("Worker_Init_Mood_Break")
            .WithStoreEntityQueryInField(ref _query)
            .WithAll<NPCTask.Active>()
            .WithNone<NPCTask.Initialized>()
            .ForEach((Entity taskEntity, ref WorkerTaskMoodBreak mood, in NPCTask task) => {
                //Initialize
                if(mood.State == WorkerTaskMoodBreak.TaskState.None) {
                    // Add notification on first init
                    GameEvent.Create(ecb, new NotificationEvent {
                        TextKey = "Notification/UnableToWork",
                        NPC = task.Owner,
                        Priority = NotificationPriority.Important,
                    });

                    mood.State= WorkerTaskMoodBreak.TaskState.Started;
                    mood.TimeRemaining = random.NextFloat(minDuration, maxDuration);
                    ecb.AddComponent(task.Owner, new NPC.CurrentTask { Task = taskEntity });

                } 
                // WorkerTaskMoodBreak.TaskState.Started == initializing after loading -> don't notify again and skip walking to desk
                else if (mood.State == WorkerTaskMoodBreak.TaskState.Started) {
                    mood.State = WorkerTaskMoodBreak.TaskState.Active;
                    workerFit = true;
                    if (HasComponent<MonoPrefabState>(task.Owner)) {
                        monoPrefab = GetComponent<MonoPrefabState>(task.Owner);
                    }
                    
                    GameEvent.Create(ecb, new AnimationChange {
                        Entity = task.Owner,
                        Flags = AnimationUpdateFlags.Animation,
                        Animation = "Worker Fit*",
                    });


                    ecb.AddComponent<NPCTask.Initialized>(taskEntity);
                }
            }).Run();
    }
}
