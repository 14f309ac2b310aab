/*
 * Makes quests grantable once game time passes the StartTime of their TimedQuestTrigger entity,
 * then destroys the trigger so it fires only once.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Profiling;
using PixelCrushers.DialogueSystem;

[UpdateInGroup(typeof(GameSimulationGroup))]
public partial class TriggerTimedQuests : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        // _query is the query the ForEach below stores, so the system updates only while some
        // TimedQuestTrigger exists.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        float time = GetSingleton<GameTime>().Time;
        var ecb = World.GetExistingSystem<EndGameSimulationCommandBufferSystem>().CreateCommandBuffer();

        Entities
            .WithName("Trigger_Timed_Quests")
            .WithStoreEntityQueryInField(ref _query)
            .WithoutBurst()
            .ForEach((Entity entity, in TimedQuestTrigger trigger) =>
            {
                if (time > trigger.StartTime)
                {
                    string questName = trigger.QuestName.ToString();
                    QuestState state = QuestLog.GetQuestState(questName);
                    // Quests already offered, in progress or awaiting turn-in keep their state,
                    // but the trigger is still consumed below.
                    if (state != QuestState.Grantable && state != QuestState.Active && state != QuestState.ReturnToNPC)
                    {
                        QuestLog.SetQuestState(questName, QuestState.Grantable);
                    }

                    // Destruction is deferred to the end-of-simulation command buffer because
                    // structural changes can't happen inside the ForEach.
                    ecb.DestroyEntity(entity);
                }
            }).Run();
    }
}
