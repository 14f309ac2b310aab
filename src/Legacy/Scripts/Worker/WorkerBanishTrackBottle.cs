/*
 * For each active, unfinished banish task in the Banish state that still has queued actions, reads
 * where the thrown bottle is from the worker's Spine skeleton and decides whether it has reached
 * the monster. On a hit it queues an animation change that clears the worker's throw attachment,
 * and a HitByBanish component on the monster, then moves the task to BanishDone. Structural
 * changes go through the NPCCommandBufferSystem buffer, whose producer handle is registered after
 * the loop. The loop runs on the main thread without Burst because it reads managed Spine and
 * GameObject data.
 */
using Spine;
using Spine.Unity;
using BovineLabs.Event.Jobs;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(NPCTaskNextAction))]
public class WorkerBanishTrackBottle : SystemBase
{
    private EntityQuery _query;
    private const float _hitRadius = 1.0f;

    protected override void OnCreate()
    {
        // The update is skipped while no entity matches the query stored from the ForEach below.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var ecb = World.GetExistingSystem<NPCCommandBufferSystem>().CreateCommandBuffer();
        Entities
            .WithStoreEntityQueryInField(ref _query)
            .WithName("WorkerBanishTrackBottle")
            .WithAll<NPCTask.Active>()
            .WithNone<NPCTask.Idle, NPCTask.Finished>()
            .ForEach((Entity taskEntity, ref WorkerTaskBanishMonster banish, ref DynamicBuffer<NPC.Action> actions, in NPCTask task) =>
            {
                if (actions.Length == 0 || banish.State != WorkerTaskBanishMonster.TaskState.Banish)
                    return;
                var monsterPos = GetComponentDataFromEntity<Translation>(true)[banish.Monster].Value;
                var workerPos = GetComponentDataFromEntity<Translation>(true)[task.Owner].Value;
                var state = GetComponentDataFromEntity<MonoPrefabState>(true)[task.Owner];
                var obj = GameManager.AssetManager.GetSpawnedObject(state.SpawnIndex);
                var throwAttachment = obj.skeletonAnimation.Skeleton.GetAttachment("Throw", "Throw") as PointAttachment;
                var bone = obj.skeletonAnimation.Skeleton.FindBone("Throw");
                // Only x is used afterwards, so the bottle is tracked horizontally only.
                throwAttachment.ComputeWorldPosition(bone, out var x, out float y);
                // Shifts the attachment x by the spawned object's transform x before it is
                // compared with the monster's Translation.
                x += obj.gameObject.transform.position.x;
                // Hits when the bottle is within the radius, or has crossed the monster since last
                // frame. Example: previous x 3, monster 5, now 6.5 gives signs +1 and -1, so it
                // hits although the distance 1.5 exceeds 1.
                if (math.abs(x - monsterPos.x) < _hitRadius ||
                    math.sign(x - monsterPos.x) != math.sign(banish.PreviousBottleX - monsterPos.x))
                {
                    GameEvent.Create<AnimationChange>(ecb, new AnimationChange
                    {
                        Entity = task.Owner,
                        Flags = AnimationUpdateFlags.SetAttachments,
                        ThrowAttachment = Entity.Null
                    }, true);
                    ecb.AddComponent(banish.Monster, new Monster.HitByBanish
                    {
                        Timeout = banish.NoPotion ? GameManager.Config.monsters.temporaryBanishDuration : 0.0f
                    });
                    banish.State = WorkerTaskBanishMonster.TaskState.BanishDone;
                }
                // Stored every frame, including the hit frame, so the next crossing test compares
                // against this position.
                banish.PreviousBottleX = x;
            })
            .WithoutBurst()
            .Run();

        World.GetExistingSystem<NPCCommandBufferSystem>().AddJobHandleForProducer(this.Dependency);
    }
}
