/*
 * Turns finished marketing work on a desk into a campaign. The system runs after
 * UpdateMultiPhaseTasks and only once GameInitialized exists. For each desk flagged WorkPhaseReady
 * whose phases are all complete, it queues a new MarketingCampaign entity, clears the desk's item,
 * removes the item's entry from the shared WorkPhaseStatus buffer and queues removal of the
 * operator and operating tags. WorkPhaseReady is queued for removal either way, so each ready flag
 * is handled once. It runs on the main thread without Burst because it uses database lookups,
 * Debug.Log and string concatenation.
 */
using System;
using UnityEngine;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

// Handle marketing tasks in progress
[UpdateInGroup(typeof(EquipmentSystemGroup))]
[UpdateAfter(typeof(UpdateMultiPhaseTasks))]
public class HandleMarketingPhase : SystemBase
{
    protected override void OnCreate()
    {
        // Until a GameInitialized singleton exists, OnUpdate is skipped, so the singleton lookups
        // below can rely on their entities existing.
        RequireSingletonForUpdate<GameInitialized>();
    }
    
    protected override void OnUpdate()
    {
        // Structural changes are recorded here and played back when EquipmentCommandBufferSystem
        // runs, so the ForEach query is not changed while it iterates.
        var ecb = World.GetOrCreateSystem<EquipmentCommandBufferSystem>().CreateCommandBuffer();
        Guid emptyGuid = Guid.Empty;
        // This singleton buffer is shared with StartMarketingTasks, which adds or increments the
        // entry that is removed here.
        var phaseBuffer = GetBuffer<WorkPhaseStatus>(GetSingletonEntity<WorkPhaseContainer>());
        
        Entities
            .ForEach((Entity entity, 
                ref MarketingDesk desk, 
                ref MultiPhaseEquipment equipment, 
                ref Equipment.RequiredSkill requiredSkill,
                in WorkPhaseReady phaseReady,
                in RoomContent content,
                in Equipment.HasOperator hasOperator) => 
            {
                if (phaseReady.AllPhasesComplete)
                {
                    // Complete task
                    var action = Database.GetItem<Database.MarketingAction>(equipment.ItemId);
                    Debug.Log("*** COMPLETE " + action.Name);
                    
                    // Create campaign
                    var campaignEntity = ecb.CreateEntity();
                    MarketingCampaign campaign = new MarketingCampaign();
                    campaign.Id = System.Guid.NewGuid();
                    campaign.ActionId = equipment.ItemId;
                    campaign.State = MarketingCampaign.CampaignState.Started;
                    campaign.TargetedCategory = desk.TargetCategory;
                    campaign.TargetedRecipeId = desk.TargetRecipeId;
                    // The operator's name is read directly, so hasOperator.Worker must carry an
                    // NPC.State component.
                    campaign.WorkerName = GetComponent<NPC.State>(hasOperator.Worker).Name;
                    campaign.SuccessChance = MarketingCampaign.CalculateSuccessChance(action, content.Room);
                    ecb.AddComponent(campaignEntity, campaign);
                    ecb.AddComponent(campaignEntity, new DebugName { Value = "Marketing: " + action.ActionName });
                    
                    // Clean up
                    equipment.ItemId = emptyGuid;
                    // This removes the entry keyed by the item id with Entity.Null, the same key
                    // StartMarketingTasks uses when it registers the work.
                    WorkPhaseManager.RemoveWork(phaseBuffer, phaseReady.ItemId, Entity.Null);
                    ecb.RemoveComponent<Equipment.NeedsOperator>(entity);
                    ecb.RemoveComponent<MultiPhaseEquipment.Operating>(entity);
                    
                    // The minimum level goes back to 1, the value the authoring component starts
                    // with, so the idle desk does not keep the last action's skill requirement.
                    requiredSkill.MinimumLevel = 1;
                }
                
                // This is outside the completion check, so the flag is also cleared when phases
                // remain and the desk waits for the next ready signal.
                ecb.RemoveComponent<WorkPhaseReady>(entity);
            }).WithoutBurst().Run();
    }
}
