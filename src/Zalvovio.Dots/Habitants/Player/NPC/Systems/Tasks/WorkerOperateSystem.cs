/*
 * Runs a worker NPC through operating a machine as a state machine kept on the task entity, moving
 * from None through Starting, Working and Stopping to Stopped, with a separate Canceled branch.
 * Each update it checks whether the machine still has CanHaveOperator, then records component
 * changes and animation events in a command buffer instead of applying them at once. StopOperating
 * is shared by the Working and Canceled branches to release the machine and switch the worker's
 * animation. Tasks tagged NPCTask.Cancel are skipped.
 */
using Unity.Entities;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public partial class WorkerOperateSystem : SystemBase
{
    /// <summary>
    /// Changes recorded in buffers from this system are applied when it plays them back, so lookups
    /// made during this update still see the old components.
    /// </summary>
    EntityCommandBufferSystem _ecbSystem;

    protected override void OnCreate()
    {
        _ecbSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
    }

    protected override void OnUpdate()
    {
        // A fresh buffer is made on every update, and AddJobHandleForProducer at the end registers
        // this update's Dependency with the system that plays it back.
        var ecb = _ecbSystem.CreateCommandBuffer();

        Entities
            .WithName("Worker_Operate_Action")
            .WithNone<NPCTask.Cancel>()
            .ForEach((Entity taskEntity, ref WorkerActionOperate operate, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
            {
                // If the machine lacks CanHaveOperator, every branch skips the machine-side
                // changes but still moves the worker and the task along.
                var machineExists = HasComponent<Equipment.CanHaveOperator>(operate.Machine);
                // Without OperatorAnimation the struct stays default, so SetStartStopSorting is
                // false and no sorting flag is added at start or stop.
                var animations = HasComponent<Equipment.OperatorAnimation>(operate.Machine)
                    ? GetComponent<Equipment.OperatorAnimation>(operate.Machine)
                    : default;

                switch (operate.State)
                {
                    case WorkerActionOperate.OperationState.None:
                    {
                        // The worker reached the machine: take it over and start working
                        if (machineExists)
                        {
                            ecb.AddComponent(operate.Machine, new Equipment.HasOperator { Worker = task.Owner });
                            ecb.RemoveComponent<Equipment.OperatorFound>(operate.Machine);
                        }
                        // NeedsCleanup is removed on both the Stopping and Canceled exits; Started
                        // is removed only on the Stopping exit.
                        ecb.AddComponent<WorkerActionOperate.Started>(taskEntity);
                        ecb.AddComponent<NPCTask.NeedsCleanup>(taskEntity);

                        var flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.ForceUpdate;
                        if (animations.SetStartStopSorting)
                        {
                            // SetSorting here is paired with RestoreSorting in StopOperating, so
                            // the sorting change lasts only while the machine is being operated.
                            flags |= AnimationUpdateFlags.SetSorting;
                        }
                        GameEvent.Create(ecb, new AnimationChange
                        {
                            Entity = task.Owner,
                            Flags = flags,
                            StartAnimation = animations.StartWorkAnimation,
                            Animation = animations.WorkAnimation,
                            SortingGroup = animations.StartStopSortingGroup,
                            SortingOrder = animations.StartStopSortingOrder
                        }, true);

                        operate.State = WorkerActionOperate.OperationState.Starting;
                        break;
                    }
                    case WorkerActionOperate.OperationState.Starting:
                        // Starting waits one update, so NeedsOperator is first checked two updates
                        // after the machine is taken over.
                        operate.State = WorkerActionOperate.OperationState.Working;
                        break;
                    case WorkerActionOperate.OperationState.Working:
                    {
                        // Keep working while the machine needs an operator
                        if (machineExists && HasComponent<Equipment.NeedsOperator>(operate.Machine))
                        {
                            break;
                        }

                        StopOperating(ecb, task.Owner, operate.Machine, machineExists, animations);
                        operate.State = WorkerActionOperate.OperationState.Stopping;
                        break;
                    }
                    case WorkerActionOperate.OperationState.Stopping:
                    {
                        // Waits only while a stop animation is configured and the worker's
                        // AnimationSystemState reports it incomplete; a worker without that
                        // component stops waiting at once.
                        if (!animations.StopWorkAnimation.IsEmpty && HasComponent<AnimationSystemState>(task.Owner)
                            && !GetComponent<AnimationSystemState>(task.Owner).IsComplete)
                        {
                            break;
                        }

                        // Done: hand the task back (WorkerOperateEquipment finishes it)
                        operate.State = WorkerActionOperate.OperationState.Stopped;
                        ecb.RemoveComponent<WorkerActionOperate>(taskEntity);
                        ecb.RemoveComponent<WorkerActionOperate.Started>(taskEntity);
                        ecb.RemoveComponent<NPCTask.NeedsCleanup>(taskEntity);
                        ecb.AddComponent<WorkerActionOperate.Finished>(taskEntity);
                        ecb.AddComponent<NPCTask.Idle>(taskEntity);
                        // Removes only the operate action at the front, leaving any later queued
                        // actions for the worker.
                        if (actions.Length > 0)
                        {
                            actions.RemoveAt(0);
                        }
                        break;
                    }
                    case WorkerActionOperate.OperationState.Canceled:
                    {
                        // Canceled while operating (see WorkerOperateEquipment): free the machine and end the task
                        StopOperating(ecb, task.Owner, operate.Machine, machineExists, animations);
                        if (machineExists)
                        {
                            ecb.RemoveComponent<Equipment.OperatorFound>(operate.Machine);
                            // Machine is read, changed and written back through the buffer, so the
                            // StateChanged flag takes effect at playback along with the other
                            // queued changes.
                            ecb.AddComponent<UpdateProcessingBlocks>(operate.Machine);
                            if (HasComponent<Equipment.Machine>(operate.Machine))
                            {
                                var machine = GetComponent<Equipment.Machine>(operate.Machine);
                                machine.StateChanged = true;
                                ecb.SetComponent(operate.Machine, machine);
                            }
                        }

                        operate.State = WorkerActionOperate.OperationState.Stopped;
                        ecb.RemoveComponent<NPCTask.NeedsCleanup>(taskEntity);
                        // Unlike the normal stop, which drops only the front action, cancelling
                        // clears all of the worker's queued actions.
                        actions.Clear();
                        NPCTask.FinishTask(ecb, taskEntity, task.Owner, false);
                        break;
                    }
                }
            })
            .WithoutBurst()
            .Run();

        _ecbSystem.AddJobHandleForProducer(Dependency);
    }

    /// <summary>
    /// Removes HasOperator from the machine when it still exists and queues the worker's stop
    /// animation. ForceUpdate is always set, and RestoreSorting is added only when the machine asks
    /// for sorting changes.
    /// </summary>
    static void StopOperating(EntityCommandBuffer ecb, Entity worker, Entity machineEntity, bool machineExists, Equipment.OperatorAnimation animations)
    {
        if (machineExists)
        {
            ecb.RemoveComponent<Equipment.HasOperator>(machineEntity);
        }

        var flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.ForceUpdate;
        if (animations.SetStartStopSorting)
        {
            flags |= AnimationUpdateFlags.RestoreSorting;
        }
        // With no stop animation the worker goes straight back to the looping "Idle" animation;
        // otherwise the stop animation plays once with NoLoop, and the Stopping state waits for it
        // to finish.
        if (animations.StopWorkAnimation.IsEmpty)
        {
            GameEvent.Create(ecb, new AnimationChange
            {
                Entity = worker,
                Flags = flags,
                Animation = "Idle"
            }, true);
        }
        else
        {
            GameEvent.Create(ecb, new AnimationChange
            {
                Entity = worker,
                Flags = flags | AnimationUpdateFlags.NoLoop,
                Animation = animations.StopWorkAnimation
            }, true);
        }
    }
}
