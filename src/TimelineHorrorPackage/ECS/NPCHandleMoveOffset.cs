/*
 * Moves each entity that has NPCMoveOffset horizontally toward its target X at a fixed speed per
 * frame, using the component's state as a small state machine. An entity in state None gets a Walk
 * animation event queued and its direction recorded. In Walking it is stepped each frame until it
 * is close enough or has passed the target, then snapped to the target and marked Finished. The
 * work runs as a scheduled job after NPCTaskNextAction, with animation events recorded into
 * NPCCommandBufferSystem's buffer.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Random = Unity.Mathematics.Random;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class NPCHandleMoveOffset : SystemBase
{
    EntityQuery _query;

    protected override void OnCreate()
    {
        // The system updates only while some entity matches the ForEach query stored in _query.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var deltaTime = GetSingleton<GameTime>().DeltaTime;
        var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();

        Entities.WithStoreEntityQueryInField(ref _query).ForEach(
            (Entity entity, ref NPCMoveOffset move, ref Translation translation) =>
            {
                if (move.State == NPCMoveOffset.MoveState.None)
                {
                    GameEvent.Create(ecb, new AnimationChange()
                    {
                        Entity = entity,
                        Flags = AnimationUpdateFlags.Animation,
                        Animation = "Walk"
                    });
                    move.State = NPCMoveOffset.MoveState.Walking;
                    // Direction is fixed at the start, so a later sign flip shows an overshoot;
                    // target x 5 from x 2 gives 1, and an equal x gives 0.
                    move.Direction = math.sign(move.TargetPosition.x - translation.Value.x);
                }
                else if (move.State == NPCMoveOffset.MoveState.Walking)
                {
                    // Distance is measured before this frame's step, so the checks below judge the
                    // position the entity had before moving.
                    var remainingDx = (move.TargetPosition.x - translation.Value.x);
                    translation.Value.x += math.sign(remainingDx) * move.Speed * deltaTime;
                    // Snaps when within 0.1 or once the sign differs from the start; target 5
                    // reached from 4.95 gives 0.05, which snaps.
                    if (math.abs(remainingDx) < 0.1f || math.sign(remainingDx) != move.Direction)
                    {
                        // The whole position is overwritten, so Y and Z are also taken from
                        // TargetPosition.
                        translation.Value = move.TargetPosition;
                        move.State = NPCMoveOffset.MoveState.Finished;
                    }
                }
            })
            .Schedule();

        // Registers the job so the command buffer plays back only after this job, including its
        // queued animation events, completes.
        World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(Dependency);
    }
}
