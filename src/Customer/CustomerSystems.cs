/*
 * Drives a customer's exit from the shop as a state machine on its CustomerTaskExitShop task.
 * Starting picks the nearest reachable house entrance and moves to MovingToEntrance. Once the
 * action queue is empty, that state sends the customer to an off-screen x past the entrance and
 * becomes Exiting. Exiting ends with the task and the customer entities destroyed. OnUpdate runs
 * four passes in a fixed order over the same tasks: initialisation, cancellation, a one-time exit
 * trigger that logs the visit and may award tycoon points or start a drink-potion task, and state
 * advancement. Structural changes are queued in command buffers rather than made during iteration.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Unity.Collections;
using Random = Unity.Mathematics.Random;
using System.Runtime.InteropServices;
using Manager = GameManager;
using System;
using Unity.Burst;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(Customer.CustomerActionPlanner))]
public class CustomerExitShop : SystemBase
{
    protected override void OnCreate()
    {
        // OnUpdate is skipped entirely until a GameInitialized singleton exists.
        RequireSingletonForUpdate<GameInitialized>();
    }

    protected override void OnUpdate()
    {
        // Every pass writes to ecb; lateEcb only holds the destruction of tasks created directly
        // in the DestroyCustomer state, and its handle is taken right after the first pass.
        var ecb = new EntityCommandBuffer(Allocator.TempJob);
        var lateEcb = new EntityCommandBuffer(Allocator.TempJob);

        var house = GetSingletonEntity<House>();
        var pathFinder = World.GetExistingSystem<RoomGraph>().PathFinder;

        Entities
            .WithName("Customer_Exit_Shop_Initialize")
            .WithNone<NPCTask.Initialized>()
            .WithAll<NPCTask.Active, NPCTask.Idle>()
            .ForEach((
            Entity taskEntity,
            ref DynamicBuffer<NPC.Action> actions,
            ref CustomerTaskExitShop exit,
            in NPCTask task
            ) =>
        {
            // A task that starts in DestroyCustomer removes the customer without any walk, and the
            // customer's owner is destroyed together with the task.
            if (exit.State == CustomerTaskExitShop.ExitState.DestroyCustomer)
            {
                lateEcb.DestroyEntity(taskEntity);
                lateEcb.DestroyEntity(task.Owner);
                return;
            }

            var entrances = GetBufferFromEntity<House.Entrance>()[house];
            // With no entrances the task stays uninitialised, so this pass retries it next frame.
            if (entrances.Length == 0)
                return;

            // Any state other than Starting keeps its stored entrance and only re-links the task
            // to its owner and marks it initialised.
            if (exit.State != CustomerTaskExitShop.ExitState.Starting)
            {
                ecb.AddComponent(task.Owner, new NPC.CurrentTask() { Task = taskEntity });
                ecb.AddComponent<NPCTask.Initialized>(taskEntity);

                return;
            }

            var data = GetComponentDataFromEntity<Translation>(true);
            var position = data[task.Owner].Value;

            // FindPath only needs to report reachability here; the list is scratch space and is
            // disposed right after the loop.
            var path = new Unity.Collections.NativeList<PathNode>(64, Allocator.Temp);

            // Find the closest path
            float distMin = Mathf.Infinity;
            int entranceIndex = 0;
            // Only entrances with a found path compete, ranked by straight-line distance; e.g.
            // reachable entrances at 5 and 3 units pick the one at 3. If none is reachable,
            // distMin stays infinite and entrance 0 is used.
            for (int i = 0; i < entrances.Length; i++)
            {
                if (!pathFinder.FindPath(position, House.TileFloorToWorld(entrances[i].Position), path, PathFinderFlags.None))
                    continue;

                float dist = math.distance(House.TileFloorToWorld(entrances[i].Position), position);
                if (dist < distMin)
                {
                    distMin = dist;
                    entranceIndex = i;
                }
            }
            path.Dispose();

            exit.State = CustomerTaskExitShop.ExitState.MovingToEntrance;

            var tilePosition = House.WorldToTile(position);
            var room = House.RoomAtTilePosition(tilePosition, pathFinder.Rooms);

            // A move to the entrance is queued only when the customer is inside a room or no path
            // was found; otherwise the action list stays empty, and the last pass immediately
            // sends the customer to the off-screen exit point.
            if (room != Entity.Null || distMin == Mathf.Infinity)
            {
                actions.Add(new NPC.Action() { Type = NPC.ActionType.Move, TargetPosition = House.TileFloorToWorld(entrances[entranceIndex].Position), Flags = (int)PathFinderFlags.None });
            }

            exit.State = CustomerTaskExitShop.ExitState.MovingToEntrance;
            exit.Entrance = entrances[entranceIndex];
            exit.ExitRight = entrances[entranceIndex].EnterFromRight;

            ecb.AddComponent(task.Owner, new NPC.CurrentTask() { Task = taskEntity });
            ecb.AddComponent<NPCTask.Initialized>(taskEntity);
        }).Run();

        // The returned handle replaces Dependency, so everything scheduled later in this update is
        // chained after it.
        Dependency = lateEcb.CreateJobHandleForPlayback(Dependency);

        Entities
            .WithName("Customer_Cancel_Exit")
            .WithAll<CustomerTaskExitShop, NPCTask.Cancel>()
            .ForEach((
            Entity taskEntity,
            in NPCTask task
            ) =>
        {
            ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);
            ecb.RemoveComponent<Customer.ExitingShop>(task.Owner);
            // Cancelling drops the ExitingShop marker from the customer before the task is
            // finished through the shared NPCTask helper.
            NPCTask.FinishTask(ecb, taskEntity, task.Owner, true, true);
        }).Run();

        var customerConfig = GameManager.Config.customers;
        var exitTriggerDistance = customerConfig.customerSpeechBubbleExitTriggerDistance;
        var ledger = GetSingletonEntity<Ledger>();
        var recordBuf = GetBuffer<CustomerRecord>(ledger);
        var gameTime = GetSingleton<GameTime>().Time;
        var happyCustomers = GetBuffer<RecentHappyCustomer>(GameManager.Instance.GetGameStateEntity());
        var maxHappy = GameManager.Config.resources.maxHappyCustomerTycoonPointsPerDay;
        var bonus = GameManager.Config.resources.happyCustomerTycoonPointsBonus;
        int totalBonus = 0;
        // Unity.Mathematics.Random rejects a zero seed, so the seed is drawn from 1 upward.
        var random = new Random((uint)UnityEngine.Random.Range(1, int.MaxValue));
        var drinkChance = customerConfig.customerDrinkAnimationChance;

        Entities
            .WithName("Customer_Check_Exit_Trigger")
            .WithAll<NPCTask.Initialized>()
            .ForEach((
            Entity taskEntity,
            ref CustomerTaskExitShop exit,
            in DynamicBuffer<NPC.Action> actions,
            in NPCTask task
            ) =>
        {
            // This pass acts only while the customer is still walking in the Exiting state, and
            // only once per task.
            if (actions.Length == 0 || exit.ExitTriggerChecked || exit.State != CustomerTaskExitShop.ExitState.Exiting)
                return;

            var entrancePosition = House.TileFloorToWorld(exit.Entrance.Position);
            var translations = GetComponentDataFromEntity<Translation>(true);
            // The trigger fires once the owner is horizontally farther than exitTriggerDistance
            // from the entrance; closer customers are checked again next frame.
            if (math.abs(translations[task.Owner].Value.x - entrancePosition.x) <= exitTriggerDistance)
                return;

            var customerStates = GetComponentDataFromEntity<Customer.State>();
            var state = customerStates[task.Owner];
            // When both counts are zero this comparison is true, so the flag is set. The updated
            // Mood goes into the record but is written back to the customer only inside the
            // tycoon-point branch.
            if (state.NumCabinetsTooCrowded >= state.NumInterestingCabinets)
                state.Mood |= Customer.Mood.CabinetsTooCrowded;

            recordBuf.Add(new CustomerRecord() { Timestamp = gameTime, Type = CustomerRecord.EventType.Exit, CustomerGroupId = state.CustomerGroupId, Mood = state.Mood, KeyRecipeId = state.KeyPotionRecipeId });

            if ((state.Mood & Customer.Mood.MadeAPurchase) != 0)
            {
                // Points are capped by the RecentHappyCustomer buffer length; e.g. with a cap of
                // 10 and 9 entries, only the first purchasing customer to exit this frame earns
                // the bonus.
                if (happyCustomers.Length < maxHappy)
                {
                    state.Mood |= Customer.Mood.HappyTycoonPoint;
                    customerStates[task.Owner] = state;
                    happyCustomers.Add(new RecentHappyCustomer() { Timestamp = gameTime, TPBonus = bonus });
                    totalBonus += bonus;
                }

                bool hasExitAnimation = false;
                var animationOverrides = GetComponentDataFromEntity<AnimationOverride>(true);
                if (animationOverrides.HasComponent(task.Owner))
                {
                    var animationOverride = animationOverrides[task.Owner];
                    hasExitAnimation = !animationOverride.ExitShop.IsEmpty;
                }

                // Customers with a special exit-walk animation never drink; the others roll
                // against drinkChance.
                if (!hasExitAnimation && random.NextFloat() < drinkChance)
                {
                    var npcState = GetComponentDataFromEntity<NPC.State>(true)[task.Owner];
                    var inventory = GetBufferFromEntity<InventoryUnit>()[npcState.Inventory];
                    if (inventory.Length > 0)
                    {
                        // Only the first inventory unit is considered, and a drink task starts
                        // only when its base recipe matches one of the configured drink
                        // animations.
                        var potionEntity = Inventory.Database.GetUnit(inventory[0].ItemId).entity;
                        var recipeId = GetComponentDataFromEntity<Potion>(true)[potionEntity].BaseRecipeId;
                        // Iterating managed config objects is why this pass runs WithoutBurst on
                        // the main thread.
                        foreach (var drinkAnimation in GameManager.Config.customers.customerDrinkAnimations.animations)
                        {
                            if (drinkAnimation.potion.Id.Guid.Equals(recipeId))
                            {
                                NPC.CreateTask<CustomerTaskDrinkPotion>(ecb, task.Owner, Entity.Null, new CustomerTaskDrinkPotion() { ProductId = inventory[0].ItemId, RecipeId = recipeId, Entrance = exit.Entrance, ExitRight = exit.ExitRight });
                                ecb.AddComponent<Customer.HasMoodBubble>(taskEntity);
                                exit.ExitTriggerChecked = true;
                                return;
                            }
                        }
                    }
                }
            }

            // Reached when nothing else happened, so the trigger is not evaluated again for this
            // task.
            exit.ExitTriggerChecked = true;
        }).WithoutBurst().Run();

        // The bonus is summed inside the loop and applied to GameState once, after all customers
        // are processed.
        if (totalBonus > 0)
        {
            var gameState = GetSingleton<GameState>();
            gameState.TycoonPoints += totalBonus;
            SetSingleton(gameState);
        }

        var spawnX = GameManager.Tutorial.CustomerSpawnPosition();

        Entities
            .WithAll<NPCTask.Idle, NPCTask.Initialized>()
            .ForEach((
            Entity taskEntity,
            ref DynamicBuffer<NPC.Action> actions,
            ref CustomerTaskExitShop exit,
            in NPCTask task
            ) =>
        {
            // State advances only when the previous actions have finished.
            if (actions.Length > 0)
                return;

            if (exit.State == CustomerTaskExitShop.ExitState.MovingToEntrance)
            {
                var position = House.TileFloorToWorld(exit.Entrance.Position);
                // The exit point keeps the entrance's height but moves x to the spawn edge on the
                // side given by ExitRight.
                position.x = exit.ExitRight ? spawnX : -spawnX;

                // Override animations are applied only when the owner has no NPCMoveModifier yet,
                // so an existing modifier is not replaced.
                if (GetComponentDataFromEntity<AnimationOverride>(true).HasComponent(task.Owner) && !GetComponentDataFromEntity<NPCMoveModifier>(true).HasComponent(task.Owner))
                {
                    var animationOverride = GetComponentDataFromEntity<AnimationOverride>(true)[task.Owner];
                    if (!animationOverride.ExitShopStart.IsEmpty)
                    {
                        actions.Add(new NPC.Action() { Type = NPC.ActionType.PlayAnimation, Text = animationOverride.ExitShopStart });
                    }

                    if (!animationOverride.ExitShop.IsEmpty)
                    {
                        // A stored speed of 0 is treated as unset and becomes a multiplier of 1.
                        ecb.AddComponent(task.Owner, new NPCMoveModifier() { WalkAnimation = animationOverride.ExitShop, MoveSpeedMultiplier = animationOverride.ExitShopMoveSpeed != 0.0f ? animationOverride.ExitShopMoveSpeed : 1.0f });
                    }
                }
                actions.Add(new NPC.Action() { Type = NPC.ActionType.Move, TargetPosition = position });
                exit.State = CustomerTaskExitShop.ExitState.Exiting;
                return;
            }

            // Finishing the walk to the off-screen point in Exiting removes both the task and the
            // customer.
            if (exit.State == CustomerTaskExitShop.ExitState.Exiting)
            {
                ecb.DestroyEntity(taskEntity);
                ecb.DestroyEntity(task.Owner);

            }
        }).Schedule();

        // Commands from every pass, including this scheduled job, play back after the job
        // completes.
        Dependency = ecb.CreateJobHandleForPlayback(Dependency);
    }
}
