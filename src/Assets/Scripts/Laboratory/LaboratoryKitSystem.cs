/*
 * Defines the laboratory kit component and four systems that run research on kits.
 * StartLaboratoryKits takes idle, fully built kits that have a research item, marks them as
 * operating and needing an operator, and records the work in the shared WorkPhaseStatus buffer on
 * the WorkPhaseContainer singleton. It then rebuilds the kit's base and processing work blocks
 * from the research data, with the workload reduced by room and global modifiers.
 * UpdateStateChanged copies whether an operator is present into IsWorking and raises StateChanged,
 * which ResetStateChanges clears in the initialization group. After UpdateMultiPhaseTasks,
 * HandleResearchPhase consumes WorkPhaseReady and, when every phase is done, raises an unlock
 * event and returns the kit to idle.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Profiling;
using UnityEngine;

/// <summary>
/// Handles Laboratory Kit time and resources.
/// </summary>
public struct LaboratoryKit : IComponentData
{
    public Entity               WorkOrder;
    public int                  MaxResearchLevel;
    /// <summary>
    /// Zero or negative values fall back to 5 base blocks when a kit starts.
    /// </summary>
    public int                  NumBaseWorkBlocks;
    
    public FixedString64        OnAnimation;
    public FixedString64        OffAnimation;

    /// <summary>
    /// Mirrors whether the entity currently has Equipment.HasOperator.
    /// </summary>
    public bool                 IsWorking;
    /// <summary>
    /// True only from the update in which IsWorking flipped until ResetStateChanges next runs in
    /// the initialization group.
    /// </summary>
    public bool                 StateChanged;

    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateBefore(typeof(UpdateMultiPhaseTasks))]
    public partial class StartLaboratoryKits : SystemBase
    {
        /// <summary>
        /// Filled by WithStoreEntityQueryInField below, so RequireForUpdate skips the system when
        /// no idle kit matches.
        /// </summary>
        EntityQuery         _query;

        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
            RequireForUpdate(_query);
        }
        
        protected override void OnUpdate()
        {
            var phaseBuffer         = EntityManager.GetBuffer<WorkPhaseStatus>(GetSingletonEntity<WorkPhaseContainer>());
            var globalModifiers     = EntityManager.GetBuffer<Stats.GlobalModifier>(GetSingletonEntity<GameState>());
            var statsData           = World.GetExistingSystem<RecalculateRoomStats>().GetStatLookupData();
            // Structural changes are recorded here rather than made inside ForEach, then applied
            // after Run.
            var ecb                 = new EntityCommandBuffer(Allocator.TempJob);
            var time                = GetSingleton<GameTime>().Time;
            Entities
                // Find all Laboratory Kits that are not being assembled and are not already operating
                .WithNone<MultiPhaseEquipment.Operating, PlannedForConstruction, UnderConstruction>()
                .WithStoreEntityQueryInField(ref _query)
                .WithoutBurst()
                .ForEach((Entity entity, ref LaboratoryKit lab, ref MultiPhaseEquipment equipment, ref DynamicBuffer<Equipment.BaseProcessingBlock> baseBlocks, ref DynamicBuffer<Equipment.ProcessingBlock> blocks, ref Equipment.RequiredSkill requiredSkill, in RoomContent content ) =>
                {
                    // Kits with no research item stay idle and are checked again on later updates.
                    if ( equipment.ItemId == Guid.Empty )
                    {
                        return;
                    }

                    var data                = Database.GetItem<Database.ResearchItem>(equipment.ItemId);
                    
                    // Set up workload based on data values, reduced by any room stats
                    var status              = WorkPhaseManager.GetStatus(phaseBuffer, equipment.ItemId, Entity.Null, out var index);
                    ecb.AddComponent<Equipment.NeedsOperator>(entity, new Equipment.NeedsOperator() { Timestamp = time, Priority = equipment.TaskPriority });
                    // Adding Operating removes the kit from this query, so the setup below runs
                    // once per start.
                    ecb.AddComponent<MultiPhaseEquipment.Operating>(entity);
                    
                    equipment.Progress             = 0.0f;
                    equipment.PreviousBlockIndex   = 0;
                    equipment.CurrentBlockIndex    = 0;

                    // An index of -1 means no status exists for this item, so the first kit
                    // creates one with one phase in progress. Each later kit on the same item
                    // increments PhasesInProgress on the existing entry instead.
                    if (index == -1)
                    {
                        phaseBuffer.Add(new WorkPhaseStatus()
                        {
                            ItemId          = equipment.ItemId,
                            NumCompletedPhases             = 0,
                            NumPhases       = data.NumPhases,
                            PhasesInProgress = 1
                        });
                    }
                    else
                    {
                        status.PhasesInProgress++;
                        phaseBuffer[index] = status;
                    }
                    
                    // Generate base work blocks from the kit's settings
                    baseBlocks.Clear();
                    // The base block list is cleared first, so restarting a kit never stacks
                    // blocks from an earlier run.
                    var numBlocks           = lab.NumBaseWorkBlocks > 0 ? lab.NumBaseWorkBlocks : 5;
                    for ( var i = 0; i < numBlocks; i++ )
                    {
                        baseBlocks.Add(new Equipment.BaseProcessingBlock()
                        {
                            NeedsOperator = true,
                        });
                    }
                    
                    // Reduce work load with room modifiers
                    var roomStats           = GetBuffer<RoomContentEntry>(content.Room);
                    // Each modifier is truncated to int separately before the two are summed.
                    var statsModifier       = (int)Stats.GetModifier(statsData, roomStats, StatType.ResearchWorkloadDecrease);
                    statsModifier           += (int)Stats.GetGlobalModifier(globalModifiers, GlobalModifierType.ResearchWorkloadDecrease);
                    // Example: BaseWorkload 10, room decrease 3 and global decrease 4 give 3
                    // processing blocks. A total decrease of 12 would still leave 1.
                    var modifiedBase        = Mathf.Max(data.BaseWorkload - statsModifier, 1); // Can't have less than 1 workload
                    
                    // Generate work blocks based on complexity of research data
                    blocks.Clear();
                    for ( var i = 0; i < modifiedBase; i++ )
                    {
                        blocks.Add(new Equipment.ProcessingBlock()
                        {
                            NeedsOperator = true,
                        });
                    }
                    
                    // Update minimum operator skill
                    requiredSkill.MinimumLevel = data.Level;
                    
                }).Run();

            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
    
    /// <summary>
    /// Simple system to reset state change flag and force an update
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial class ResetStateChanges : SystemBase
    {
        protected override void OnUpdate()
        {
            Entities
                .WithName("Reset_Equipment_State_Changes")
                .ForEach((Entity entity, ref LaboratoryKit lab) =>
                {
                    // Runs in the initialization group, so a change flagged by UpdateStateChanged
                    // stays visible to later systems in that update and is cleared at the start of
                    // the next one.
                    lab.StateChanged = false;
                    
                }).Run();
        }
    }
    
    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateBefore(typeof(UpdateMultiPhaseTasks))]
    public partial class UpdateStateChanged : SystemBase
    {
        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
        }
        
        protected override void OnUpdate()
        {
            Entities
                .ForEach((Entity entity, ref LaboratoryKit lab) =>
                {
                    var hasOperator = HasComponent<Equipment.HasOperator>(entity);
                    // The flag is raised only on a transition. A steady state leaves StateChanged
                    // false after the reset.
                    if (hasOperator != lab.IsWorking)
                    {
                        lab.IsWorking = hasOperator;
                        lab.StateChanged = true;
                    }
                }).Run();
        }
    }
    
    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    [UpdateAfter(typeof(UpdateMultiPhaseTasks))]
    public partial class HandleResearchPhase : SystemBase
    {
        /// <summary>
        /// Filled by the ForEach below, so the system runs only while some kit has WorkPhaseReady.
        /// </summary>
        EntityQuery         _query;

        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            var ecb                 = new EntityCommandBuffer(Allocator.TempJob);
            var emptyGuid           = Guid.Empty;
            var phaseBuffer         = EntityManager.GetBuffer<WorkPhaseStatus>(GetSingletonEntity<WorkPhaseContainer>());
            Entities
                // Find all Laboratory Kits that have completed a phase and need phase work (i.e. update project data)
                .WithStoreEntityQueryInField(ref _query)
                .WithBurst()
                .ForEach((Entity entity, ref LaboratoryKit lab, ref MultiPhaseEquipment equipment, in WorkPhaseReady phaseReady ) =>
                {
                    // When phases remain, only WorkPhaseReady is removed below, and the kit keeps
                    // Operating and NeedsOperator for the next phase.
                    if (phaseReady.AllPhasesComplete)
                    {
                        GameEvent.Create(ecb, new ResearchUnlockedEvent { Id = equipment.ItemId });
                        // Clearing the item makes StartLaboratoryKits skip this kit until a new
                        // item is assigned.
                        equipment.ItemId    = emptyGuid;
                        
                        // Uses the item id carried by WorkPhaseReady, which is unaffected by
                        // clearing equipment.ItemId above.
                        WorkPhaseManager.RemoveWork( phaseBuffer, phaseReady.ItemId, entity );
                        // Removing Operating puts the kit back into StartLaboratoryKits' query for
                        // its next item.
                        ecb.RemoveComponent<Equipment.NeedsOperator>(entity);
                        ecb.RemoveComponent<MultiPhaseEquipment.Operating>(entity);
                    }
                    
                    // Removed for every ready kit, so each completed phase is handled only once.
                    ecb.RemoveComponent<WorkPhaseReady>(entity);

                }).Run();

            // Events and component removals take effect here, after the ForEach has finished.
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
}
