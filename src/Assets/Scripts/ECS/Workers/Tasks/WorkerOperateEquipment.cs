/*
 * Moves a worker's "operate equipment" task through its life within the NPC system group, after
 * NPCTaskNextAction. Each update schedules three entity jobs in order: finish, cancel and
 * initialize. All three record their changes into one command buffer from NPCCommandBufferSystem,
 * so nothing takes effect until that buffer plays back. Initializing queues a move-then-operate
 * pair of actions aimed at the machine and links the task to its owner. Finishing waits for the
 * action buffer to empty, and cancelling rounds down the machine's partial progress and releases
 * the machine.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

/*
 * Every worker that goes to an equipment to use it
 * will create a task for the operation so that
 * the NPCAISystem system handle them without intervention.
 * From the task, add new actions that include operating
 * the equipment. This tasks is completed every time
 * the worker stops operating the equipment.
 */

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class WorkerOperateEquipment : SystemBase
{
    /// <summary>
    /// Filled in by WithStoreEntityQueryInField when the jobs below are built.
    /// </summary>
    private EntityQuery _queryInit, _queryFinish, _queryCancel;

    protected override void OnUpdate()
    {
        // This one buffer is shared by all three jobs, so a component added or removed in one job
        // is not yet visible to the jobs scheduled after it in the same update.
        var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();

        #region Finish

        Entities
            .WithNone<NPCTask.Finished>()
            .WithAll<NPCTask.Idle, NPCTask.Active, WorkerTaskOperate, NPCTask>().WithAll<WorkerActionOperate.Finished,
                NPC.Action>()
            .WithName("WorkerTaskOperate_Initialize")
            .WithStoreEntityQueryInField(ref _queryFinish)
            .ForEach((Entity taskEntity,
                ref DynamicBuffer<NPC.Action> actions,
                in WorkerTaskOperate operate,
                in NPCTask task) =>
            {
                Debug.Log($"*** FINISH OPERATE {taskEntity}");
                // The task is finished only once every queued action has been used up; while
                // actions remain, the task matches this query again on later updates.
                if (actions.Length == 0)
                {
                    NPCTask.FinishTask(ecb, taskEntity, task.Owner, false);
                }
            }).Schedule();

        #endregion


        #region Chores

        var deltaTime = GameManager.Config.time;
        // This read-only lookup is used by the cancel job only to test whether the machine has
        // processing blocks.
        var processingBlocks = GetBufferFromEntity<Equipment.ProcessingBlock>(true);

        #endregion


        #region Cancel

        Entities
            .WithAll<NPCTask.Cancel, WorkerTaskOperate, NPC.Action, NPCTask>()
            .WithName("WorkerTaskOperate_Cancel")
            .WithReadOnly(processingBlocks)
            .WithStoreEntityQueryInField(ref _queryCancel)
            .ForEach((Entity taskEntity,
                ref DynamicBuffer<NPC.Action> actions,
                in WorkerTaskOperate operate,
                in NPCTask.Cancel cancel,
                in NPCTask task) =>
            {
                Debug.Log($"*** CANCEL OPERATE {taskEntity}");
                // If the machine entity lacks CanHaveOperator, the queued actions are dropped and
                // the task is finished at once, with no rollback or release of the machine.
                if (!GetComponentDataFromEntity<Equipment.CanHaveOperator>(true).HasComponent(operate.Machine))
                {
                    actions.Clear();
                    NPCTask.FinishTask(ecb, taskEntity, task.Owner, false);
                    return;
                }

                // Rollback happens only when the operation had started and the machine has
                // processing blocks. MultiPhaseEquipment is checked before Processing, so a
                // machine with both has only its multi-phase progress changed.
                if (GetComponentDataFromEntity<WorkerActionOperate.Started>(true).HasComponent(taskEntity)
                    && processingBlocks.HasComponent(operate.Machine))
                {
                    if (GetComponentDataFromEntity<MultiPhaseEquipment>(true).HasComponent(operate.Machine))
                    {
                        var multiPhase = GetComponentDataFromEntity<MultiPhaseEquipment>(true)[operate.Machine];

                        // Partial progress is rounded down to the last whole unit, for example 2.7
                        // becomes 2.0.
                        multiPhase.Progress = math.floor(multiPhase.Progress);
                        ecb.SetComponent(operate.Machine, multiPhase);
                    }
                    else if (GetComponentDataFromEntity<Equipment.Processing>(true).HasComponent(operate.Machine))
                    {
                        var processing = GetComponentDataFromEntity<Equipment.Processing>(true)[operate.Machine];
                        processing.Progress = math.floor(processing.Progress);
                        ecb.SetComponent(operate.Machine, processing);
                    }
                }

                // Removing Cancel stops this job from matching the same task again on the next
                // update.
                ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);

                // With NeedsCleanup present, the task is not finished here. Only the operate
                // action's state is set to Canceled, and the machine keeps its operator markers.
                if (GetComponentDataFromEntity<NPCTask.NeedsCleanup>(true).HasComponent(taskEntity))
                {
                    var action = GetComponentDataFromEntity<WorkerActionOperate>(true)[taskEntity];
                    action.State = WorkerActionOperate.OperationState.Canceled;
                    ecb.SetComponent(taskEntity, action);
                }
                else
                {
                    // Releases the machine: its processing blocks are flagged for an update and
                    // both operator markers are removed.
                    ecb.AddComponent<UpdateProcessingBlocks>(operate.Machine);
                    ecb.RemoveComponent<Equipment.HasOperator>(operate.Machine);
                    ecb.RemoveComponent<Equipment.OperatorFound>(operate.Machine);

                    if (GetComponentDataFromEntity<Equipment.Machine>(true).HasComponent(operate.Machine))
                    {
                        var machine = GetComponentDataFromEntity<Equipment.Machine>(true)[operate.Machine];
                        machine.StateChanged = true;
                        ecb.SetComponent(operate.Machine, machine);
                    }

                    actions.Clear();
                    // The last argument is true unless the cancel request set
                    // NotAvailableForTasking.
                    NPCTask.FinishTask(ecb, taskEntity, task.Owner, false, !cancel.NotAvailableForTasking);
                }
            }).Schedule();

        #endregion

        #region InitializeInternally

        // Adding Initialized at the end of this job keeps it from running more than once for the
        // same task.
        Entities
            .WithNone<NPCTask.Initialized>()
            .WithAll<NPCTask.Active, WorkerTaskOperate, NPCTask, NPC.Action>()
            .WithName("WorkerTaskOperate_InitializeInternally")
            .WithStoreEntityQueryInField(ref _queryInit)
            .ForEach((Entity taskEntity,
                ref DynamicBuffer<NPC.Action> actions,
                ref WorkerTaskOperate operate,
                in NPCTask task) =>
            {
                Debug.Log($"*** INIT OPERATE {taskEntity} {task.Owner}");
                // Move is queued before Operate, so the worker reaches the machine before it
                // starts operating it.
                actions.Add(new NPC.Action {Type = NPC.ActionType.Move, Target1 = operate.Machine});
                actions.Add(new NPC.Action {Type = NPC.ActionType.Operate, Target1 = operate.Machine});
                if (operate.AssignToMachine)
                {
                    ecb.AddComponent<Worker.ManualAssignment>(task.Owner);
                }

                ecb.AddComponent(task.Owner, new NPC.CurrentTask {Task = taskEntity});

                ecb.AddComponent<NPCTask.Initialized>(taskEntity);
            }).Schedule();

        #endregion

        // Makes the command buffer wait for these jobs to complete before it plays back their
        // commands.
        World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
    }
}
