/*
 * Starts newly active banish-monster tasks that are not yet initialized. Without a potion, the
 * task goes straight to moving to the monster. With one, it picks an inventory holding the potion,
 * speeds up the owner, and queues a move-then-take sequence. Tasks that find no stocked inventory
 * are cancelled.
 */
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using static Worker;

[UpdateAfter(typeof(NPCTaskNextAction))]
[UpdateInGroup(typeof(NPCSystemGroup))]
public class WorkerInitBanishMonster : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        // _query is filled by WithStoreEntityQueryInField, so the system only updates when such
        // uninitialized active tasks exist.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        // The entities matched by _query are copied before the loop and passed to
        // FindInventoryWithStock.
        var allInventories = _query.ToEntityArray(Allocator.TempJob);

        var data = Inventory.LookupData.Create(this);

        var ecb = new EntityCommandBuffer(Allocator.TempJob);
        Entities
            .WithName("WorkerInitBanishMonster")
            .WithAll<NPCTask.Active>()
            .WithNone<NPCTask.Initialized>()
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((
                Entity taskEntity,
                ref WorkerTaskBanishMonster banish,
                ref Unity.Entities.DynamicBuffer<NPC.Action> actions,
                in NPCTask task) =>
            {
                if (banish.NoPotion)
                {
                    banish.State = WorkerTaskBanishMonster.TaskState.MoveToMonster;
                }
                else
                {
                    // Read-only lookup gives a copy, so the change is written back through the
                    // command buffer.
                    var monster = GetComponentDataFromEntity<Monster>(true)[banish.Monster];

                    if (monster.KnockedOut)
                    {
                        monster.IdleDuration = 0;
                        ecb.SetComponent(banish.Monster, monster);
                    }

                    // An inventory set earlier is kept; a search happens only when none is chosen.
                    if (banish.Inventory == Entity.Null)
                    {
                        banish.Inventory = Inventory.FindInventoryWithStock(banish.Potion, allInventories, data.slots);
                        if (banish.Inventory == Entity.Null)
                        {
                            // Returning here skips adding Initialized; the cancellation decides
                            // what happens to the task next.
                            NPCTask.CancelTask(ecb, taskEntity, task, task.Owner, true, false);
                            return;
                        }
                    }

                    banish.State = WorkerTaskBanishMonster.TaskState.FetchPotion;
                    ecb.AddComponent(task.Owner, new NPCMoveModifier
                    {
                        MoveSpeedMultiplier = 1.5f,
                        WalkAnimation = "Walk Run"
                    });
                    // The move goes to the inventory's holder owner, and the item pickup follows
                    // it in the action buffer.
                    actions.Add(new NPC.Action
                    {
                        Type = NPC.ActionType.Move,
                        Target1 = data.holders[banish.Inventory].Owner
                    });
                    actions.Add(new NPC.Action
                    {
                        Type = NPC.ActionType.GetItem,
                        Target1 = banish.Inventory,
                        Item = banish.Potion
                    });
                }

                // Marks the task so the WithNone filter skips it on later updates.
                ecb.AddComponent<NPCTask.Initialized>(taskEntity);
            }).Run();

        ecb.Playback(EntityManager);
        ecb.Dispose();
        allInventories.Dispose();
    }
}
