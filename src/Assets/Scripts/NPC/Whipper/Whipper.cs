/*
 * Makes whipper entities drive nearby workers. Each frame the first job checks each whipper that
 * is not planned, under construction or removed against every worker in the work manager's query.
 * A worker at the same height and within hit range gets a Whipped component and a temporary
 * move-speed modifier. The whipper's State moves between Off, On and Hit under a cooldown, and an
 * animation event is sent only when State changes. The second job plays a short hop on each
 * Whipped worker. Both jobs write through one command buffer, so their changes appear only after
 * it plays back.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Unity.Collections;
using Unity.Entities.UniversalDelegates;
using Unity.Transforms;

public struct Whipper : IComponentData
{
    /// <summary>
    /// Both radii are compared with horizontal distance only, and only against workers whose y
    /// exactly equals the whipper's.
    /// </summary>
    public float WakeupTriggerRadius;
    public float HitTriggerRadius;
    public float MoveSpeedBonus;
    public float MoveSpeedBonusDuration;
    /// <summary>
    /// Each new whip restarts RemainingCooldown from WhipCooldown. WorkerCooldown becomes the
    /// Whipped duration. The authoring never sets RemainingCooldown, so it starts at zero and the
    /// first whip needs no wait.
    /// </summary>
    public float WhipCooldown;
    public float WorkerCooldown;
    public float RemainingCooldown;

    /// <summary>
    /// WhipAnimationDuration is how long State stays Hit after a whip. WhipHitDelay is passed to
    /// the worker to hold back its hop.
    /// </summary>
    public float WhipAnimationDuration;
    public float WhipHitDelay;

    /// <summary>
    /// The authoring leaves this as None, so the first update always registers a change and sends
    /// an animation event.
    /// </summary>
    public AnimationState State;

    public enum AnimationState
    {
        None, Off, On, Hit
    }

    [UpdateInGroup(typeof(EquipmentSystemGroup))]
    public class WhipWorkers : SystemBase
    {
        EntityQuery _workerQuery;

        protected override void OnUpdate()
        {
            float time = GetSingleton<GameTime>().Time;
            float deltaTime = GetSingleton<GameTime>().DeltaTime;

            var ecbSystem = World.GetExistingSystem<EquipmentCommandBufferSystem>();

            var ecb = ecbSystem.CreateCommandBuffer();

            var workerQ = World.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;

            var workers = workerQ.ToEntityArray(Allocator.TempJob);

            Entities.WithNone<PlannedForConstruction, UnderConstruction, RoomContent.Removed>().WithDeallocateOnJobCompletion(workers).ForEach(
                (Entity entity, ref Whipper whipper, in Translation translation, in AnimationSystemState animationState) =>
                {
                    AnimationState prevState = whipper.State;

                    float3 pos = translation.Value;

                    bool hitAWorker = false;

                    foreach (var worker in workers)
                    {
                        float3 workerPos = GetComponent<Translation>(worker).Value;
                        if (pos.y != workerPos.y)
                        {
                            continue;
                        }
                        float dist = math.abs(pos.x - workerPos.x);
                        if (dist < whipper.WakeupTriggerRadius)
                        {
                            hitAWorker = true;
                        }
                        // Workers that already carry Whipped are skipped. A new whip needs an
                        // expired cooldown. While State is already Hit, other workers in range are
                        // whipped without restarting the cooldown, and their bonus lasts
                        // WorkerCooldown rather than MoveSpeedBonusDuration.
                        if (!HasComponent<Whipped>(worker) && dist < whipper.HitTriggerRadius)
                        {
                            if ((whipper.State != AnimationState.Hit) && (whipper.RemainingCooldown <= 0))
                            {
                                whipper.State = AnimationState.Hit;
                                whipper.RemainingCooldown = whipper.WhipCooldown;
                                ecb.AddComponent(worker, new Whipped { Duration = whipper.WorkerCooldown, RemainingTime = whipper.WorkerCooldown, OriginalY = translation.Value.y, HitDelay = whipper.WhipHitDelay});
                                ecb.AppendToBuffer(worker, new Stats.NPCStatModifier 
                                { 
                                    Type = StatType.MoveSpeed, 
                                    Value = whipper.MoveSpeedBonus, 
                                    EndTime = time + whipper.MoveSpeedBonusDuration
                                });
                            }
                            else if (whipper.State == AnimationState.Hit)
                            {
                                ecb.AddComponent(worker, new Whipped { Duration = whipper.WorkerCooldown, RemainingTime = whipper.WorkerCooldown, OriginalY = translation.Value.y, HitDelay = whipper.WhipHitDelay });
                                ecb.AppendToBuffer(worker, new Stats.NPCStatModifier
                                {
                                    Type = StatType.MoveSpeed,
                                    Value = whipper.MoveSpeedBonus,
                                    EndTime = time + whipper.WorkerCooldown
                                });
                            }
                        }
                    }
                    whipper.RemainingCooldown -= deltaTime;

                    // State stays Hit until the animation time has passed since the whip. With
                    // WhipCooldown 3 and WhipAnimationDuration 0.5, RemainingCooldown must drop
                    // below 2.5, so State falls back to On or Off after about 0.5 seconds.
                    bool cooldownOver = whipper.RemainingCooldown < (whipper.WhipCooldown - whipper.WhipAnimationDuration) ;

                    if (whipper.State != AnimationState.Hit || cooldownOver)
                    {
                        whipper.State = hitAWorker ? AnimationState.On : AnimationState.Off;
                    }

                    if (whipper.State != prevState)
                    {
                        if (whipper.State == AnimationState.Hit)
                        {
                            GameEvent.Create(ecb, new AnimationChange { Entity = entity, Flags = AnimationUpdateFlags.Animation, Animation="Hit" }, true);
                        }
                        else if (whipper.State == AnimationState.Off)
                        {
                            GameEvent.Create(ecb, new AnimationChange { Entity = entity, Flags = AnimationUpdateFlags.Animation, Animation = "Off" }, true);
                        }
                        else
                        {
                            GameEvent.Create(ecb, new AnimationChange { Entity = entity, Flags = AnimationUpdateFlags.Animation, Animation = "On" }, true);
                        }
                    }
                    
                }).Schedule();

            // With these values the hop height is 4t - 11t², which peaks near t = 0.18 at about
            // 0.36 units and returns to zero near t = 0.36. The clamp at zero keeps the worker
            // grounded for the rest of the 0.4 seconds.
            float jumpDuration = 0.4f;
            float jumpVelocity = 4f;
            float gravity = -22f;

            
            Entities.ForEach((Entity entity, ref Whipped whipped, ref Translation translation) =>
                {
                    if(!whipped.JumpDone)
                    {
                        // The hop ends 0.4 seconds after the hit delay has passed. It ends at once
                        // if the worker has a current task that is not a move in the Walking
                        // state.
                        if(whipped.RemainingTime < whipped.Duration - jumpDuration - whipped.HitDelay)
                        {
                            whipped.JumpDone = true;
                        }

                        if(HasComponent<NPC.CurrentTask>(entity))
                        {
                            var currentTask = GetComponent<NPC.CurrentTask>(entity).Task;
                            if(!HasComponent<NPCActionMove>(currentTask))
                            {
                                whipped.JumpDone = true;
                            }
                            else if(GetComponent<NPCActionMove>(currentTask).MoveState != NPCMovingState.Walking)
                            {
                                whipped.JumpDone = true;
                            }
                        }

                        float jumpY = 0f;
                        // t counts the time since the hit delay elapsed; until then jumpY stays
                        // zero.
                        float totalTimeForJump = whipped.Duration - whipped.HitDelay;
                        if (!whipped.JumpDone &&  whipped.RemainingTime < totalTimeForJump)
                        {
                            float t = totalTimeForJump - whipped.RemainingTime;
                            jumpY = math.max(jumpVelocity * t + 0.5f * gravity * t * t, 0);
                        }

                        // On the frame JumpDone turns true, jumpY is zero, so the worker is put
                        // back at OriginalY before this block stops running.
                        translation.Value = new float3(translation.Value.x, whipped.OriginalY + jumpY, translation.Value.z);
                    }

                    // Whipped keeps blocking new whips on this worker until the queued removal
                    // plays back.
                    whipped.RemainingTime -= deltaTime;
                    if (whipped.RemainingTime < 0)
                    {
                        ecb.RemoveComponent<Whipped>(entity);
                    }
                }).Schedule();

            // Makes the command buffer system wait for both jobs before it plays back their
            // commands.
            ecbSystem.AddJobHandleForProducer(Dependency);
        }
    }

    public struct Whipped : IComponentData
    {
        public float HitDelay;
        public float Duration;
        public float RemainingTime;
        public float OriginalY;
        public bool JumpDone;
    }
}
