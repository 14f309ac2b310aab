/*
 * Starts a marketing task on every desk that has an item assigned and is neither operating nor
 * planned or under construction. For each such desk it queues NeedsOperator and Operating through
 * the command buffer, resets progress, and registers or increments the item's entry in the shared
 * WorkPhaseStatus buffer. It also rebuilds both processing-block buffers to the action's
 * BaseWorkload and copies the action's skill requirement. Once Operating is played back, the desk
 * falls out of this query, so each assignment starts one phase until HandleMarketingPhase clears
 * the tags. The job is scheduled, and its handle is passed to the command buffer system before
 * playback.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

// Find empty desks and start marketing tasks for them
[UpdateInGroup(typeof(EquipmentSystemGroup))]
public class StartMarketingTasks : SystemBase
{
    protected override void OnCreate()
    {
        RequireSingletonForUpdate<GameInitialized>();
    }
    
    protected override void OnUpdate()
    {
        var ecbSystem = World.GetOrCreateSystem<EquipmentCommandBufferSystem>();
        var ecb = ecbSystem.CreateCommandBuffer();
        var phaseBuffer = GetBuffer<WorkPhaseStatus>(GetSingletonEntity<WorkPhaseContainer>());
        // Game time stamps the NeedsOperator request, giving operator assignment a record of when
        // the request was made.
        float time = GetSingleton<GameTime>().Time;
        Entities
            .WithNone<MultiPhaseEquipment.Operating, PlannedForConstruction, UnderConstruction>() 
            .ForEach((Entity entity, 
                ref MarketingDesk desk, 
                ref MultiPhaseEquipment equipment,
                ref DynamicBuffer<Equipment.BaseProcessingBlock> baseBlocks,
                ref DynamicBuffer<Equipment.ProcessingBlock> blocks, 
                ref Equipment.RequiredSkill requiredSkill) =>
            {
                // No item assigned
                if (equipment.ItemId == System.Guid.Empty)
                {
                    // Desks without an item stay idle, and no components are queued for them.
                    return;
                }

                // Setup worker and required skill
                var action = Database.GetItem<Database.MarketingAction>(equipment.ItemId); 
                // The branch below treats phaseIndex -1 as meaning there is no entry for this item
                // yet.
                var status = WorkPhaseManager.GetStatus(phaseBuffer, equipment.ItemId, Entity.Null, out var phaseIndex);
                ecb.AddComponent(entity, new Equipment.NeedsOperator()
                {
                    Timestamp = time, 
                    Priority = equipment.TaskPriority
                });
                ecb.AddComponent<MultiPhaseEquipment.Operating>(entity);

                // Reset progress
                equipment.Progress = 0;
                equipment.PreviousBlockIndex = 0;
                equipment.CurrentBlockIndex = 0;
                
                // Update active phases
                if (phaseIndex == -1)
                {
                    // The first desk on an item creates its entry with one phase in progress and
                    // none completed.
                    phaseBuffer.Add(new WorkPhaseStatus
                    {
                        ItemId = equipment.ItemId,
                        NumCompletedPhases = 0,
                        NumPhases = action.NumPhases,
                        PhasesInProgress = 1
                    });
                }
                else
                {
                    // Another desk joining the same item bumps PhasesInProgress, and the updated
                    // status is stored back at phaseIndex.
                    status.PhasesInProgress++;
                    phaseBuffer[phaseIndex] = status;
                }                
                
                // Setup progress blocks
                baseBlocks.Clear();
                // Both buffers are cleared and refilled together, so they always hold BaseWorkload
                // entries each; a BaseWorkload of 3 gives three blocks in each buffer, all needing
                // an operator, and 0 leaves both empty.
                blocks.Clear();
                for (int i = 0; i < action.BaseWorkload; i++)
                {
                    baseBlocks.Add(new Equipment.BaseProcessingBlock
                    {
                        NeedsOperator = true
                    });
                    blocks.Add(new Equipment.ProcessingBlock
                    {
                        NeedsOperator = true
                    });
                }

                // Setup skill & level requirements
                requiredSkill.Skill = action.RequiredSkill;
                requiredSkill.MinimumLevel = action.SkillLevel;
            }).Schedule();
        // This registers the scheduled job so that command buffer playback waits for it to finish.
        ecbSystem.AddJobHandleForProducer(Dependency);
    }
}
