/*
 * Drives a customer's drink-potion task through three passes each frame. Tasks not yet initialized
 * take their drink and walk-off settings from the customer config and queue a play-animation
 * action. Cancelled tasks are finished. Initialized tasks whose action buffer has emptied spawn an
 * exit-shop task for the owning NPC. Every pass runs on the main thread over an entity array and
 * calls the job struct's Execute directly instead of scheduling it. All structural changes go into
 * one command buffer from NPCCommandBufferSystem, so added or removed components take effect only
 * when that system plays back.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Burst;
using Unity.Profiling;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateAfter(typeof(Customer.CustomerActionPlanner))]
public partial class CustomerDrinkPotion : SystemBase
{
    EntityQuery group_init;
    ProfilerMarker profile_init;

    EntityQuery group_cancel;
    ProfilerMarker profile_cancel;
    
    EntityQuery group_finish;
    ProfilerMarker profile_finish;

    protected override void OnCreate()
    {
        // OnUpdate runs only once a GameInitialized singleton exists.
        RequireSingletonForUpdate<GameInitialized>();
    }

    protected override void OnCreateForCompiler()
    {
        base.OnCreateForCompiler();

        // Matches tasks that are active and idle but not yet initialized. Initialized is added
        // through the command buffer, so a task leaves this query only after playback.
        group_init = GetEntityQuery(new EntityQueryDesc
        {
            All = new[]
            {
                ComponentType.ReadOnly<NPCTask.Active>(),
                ComponentType.ReadOnly<NPCTask.Idle>(),
                ComponentType.ReadWrite<NPC.Action>(),
                ComponentType.ReadWrite<CustomerTaskDrinkPotion>(),
                ComponentType.ReadOnly<NPCTask>()
            },
            None = new[] { ComponentType.ReadWrite<NPCTask.Initialized>() }
        });
        profile_init = new ProfilerMarker("CustomerDrinkPotionInit");

        group_cancel = GetEntityQuery(
            ComponentType.ReadOnly<CustomerTaskDrinkPotion>(),
            ComponentType.ReadOnly<NPCTask.Cancel>(),
            ComponentType.ReadOnly<NPCTask>());
        profile_cancel = new ProfilerMarker("CustomerCancelDrink");

        group_finish = GetEntityQuery(
            ComponentType.ReadOnly<NPCTask.Initialized>(),
            ComponentType.ReadWrite<CustomerTaskDrinkPotion>(),
            ComponentType.ReadOnly<NPC.Action>(),
            ComponentType.ReadOnly<NPCTask>());
        profile_finish = new ProfilerMarker("CustomerDrinkPotionFinish");

    }

    protected override void OnUpdate()
    {
        var ecbSystem = World.GetExistingSystem<NPCCommandBufferSystem>();
        var ecb = ecbSystem.CreateCommandBuffer();

        profile_init.Begin();
        var initJob = new InitJob { ecb = ecb };
        // Execute receives copies of the component data, so the modified drink copy is written
        // back with SetComponentData after each call.
        var entities = group_init.ToEntityArray(Allocator.Temp);
        foreach (var taskEntity in entities)
        {
            var actions = EntityManager.GetBuffer<NPC.Action>(taskEntity);
            var drink = EntityManager.GetComponentData<CustomerTaskDrinkPotion>(taskEntity);
            var task = EntityManager.GetComponentData<NPCTask>(taskEntity);
            initJob.Execute(taskEntity, ref actions, ref drink, in task);
            EntityManager.SetComponentData(taskEntity, drink);
        }
        entities.Dispose();
        profile_init.End();

        profile_cancel.Begin();
        var cancelJob = new CancelJob { ecb = ecb };
        entities = group_cancel.ToEntityArray(Allocator.Temp);
        foreach (var taskEntity in entities)
        {
            var task = EntityManager.GetComponentData<NPCTask>(taskEntity);
            cancelJob.Execute(taskEntity, in task);
        }
        entities.Dispose();
        profile_cancel.End();

        profile_finish.Begin();
        var finishJob = new FinishJob { ecb = ecb };
        entities = group_finish.ToEntityArray(Allocator.Temp);
        foreach (var taskEntity in entities)
        {
            var drink = EntityManager.GetComponentData<CustomerTaskDrinkPotion>(taskEntity);
            var actions = EntityManager.GetBuffer<NPC.Action>(taskEntity);
            var task = EntityManager.GetComponentData<NPCTask>(taskEntity);
            finishJob.Execute(taskEntity, ref drink, in actions, in task);
            EntityManager.SetComponentData(taskEntity, drink);
        }
        entities.Dispose();
        profile_finish.End();

        // Registers this system's Dependency with the buffer system so that playback waits for it.
        // The passes above do their work synchronously.
        ecbSystem.AddJobHandleForProducer(Dependency);
    }

    //======================================================
    // Init

    struct InitJob
    {
        public EntityCommandBuffer ecb;

        internal void Execute(Entity taskEntity,
        ref DynamicBuffer<NPC.Action> actions,
        ref CustomerTaskDrinkPotion drink,
        in NPCTask task)
        {
            // Points the owner NPC's current task at this task entity.
            ecb.AddComponent(task.Owner, new NPC.CurrentTask { Task = taskEntity });

            // Every configured entry whose potion Guid equals RecipeId is applied. If several
            // match, the last one wins for the copied fields, but each match queues its own
            // PlayAnimation action. If none match, State is left unchanged and no action is queued
            // here.
            foreach (var animation in GameManager.Config.customers.customerDrinkAnimations.animations)
            {
                if (animation.potion.Id.Guid == drink.RecipeId)
                {
                    drink.DrinkAnimation = animation.drinkAnimation;
                    drink.WalkAnimation = animation.walkOffAnimation;
                    drink.WalkSpeedMultiplier = animation.walkSpeedMultiplier;
                    drink.DisappearAfterAnimation = animation.disappearAfterAnimation;

                    var item = InventoryUnit.MakeItem(drink.ProductId, 1);
                    actions.Add(new NPC.Action
                    {
                        Type = NPC.ActionType.PlayAnimation,
                        Text = drink.DrinkAnimation,
                        Item = item
                    });
                    drink.State = CustomerTaskDrinkPotion.TaskState.Drink;
                }
            }            

            // Added whether or not an animation matched, which moves the task into the finish
            // query after playback.
            ecb.AddComponent<NPCTask.Initialized>(taskEntity);
        }
    }

    //======================================================
    [BurstCompile]
    struct CancelJob
    {
        public EntityCommandBuffer ecb;

        internal void Execute(Entity taskEntity,
        in NPCTask task)
        {
            // Removing Cancel keeps the entity from matching the cancel query again on later
            // frames.
            ecb.RemoveComponent<NPCTask.Cancel>(taskEntity);
            NPCTask.FinishTask(ecb, taskEntity, task.Owner, true, true);

        }
    }

    //======================================================
    // Finish
    [BurstCompile]
    struct FinishJob
    {
        public EntityCommandBuffer ecb;

        internal void Execute(Entity taskEntity,
        ref CustomerTaskDrinkPotion drink,
        in DynamicBuffer<NPC.Action> actions,
        in NPCTask task)
        {
            // The task waits until its action buffer is empty, for example while the queued drink
            // animation action is still present.
            if (actions.Length > 0) return;

            var task_exit = new CustomerTaskExitShop
            {
                State = CustomerTaskExitShop.ExitState.MovingToEntrance,
                Entrance = drink.Entrance,
                ExitRight = drink.ExitRight,
                ExitTriggerChecked = true,
                NoBubbles = true
            };

            // A customer that disappears after the animation skips walking to the entrance and
            // starts directly in the Exiting state.
            if (drink.DisappearAfterAnimation)
            {
                task_exit.State = CustomerTaskExitShop.ExitState.Exiting;
            }

            // Creates the exit task for the owner. This drink task entity is not removed here.
            NPC.CreateTask(ecb, task.Owner, default, task_exit);

            // A move modifier is added only when a walk animation is set or the speed differs from
            // 1. An empty animation with a multiplier of 1 adds nothing. A multiplier of 0.5 adds
            // a modifier even with an empty walk animation.
            if (!drink.WalkAnimation.IsEmpty || drink.WalkSpeedMultiplier != 1f)
            {
                ecb.AddComponent<NPCMoveModifier>(task.Owner, new NPCMoveModifier
                {
                    WalkAnimation = drink.WalkAnimation,
                    MoveSpeedMultiplier = drink.WalkSpeedMultiplier
                });
            }
            
        }
    }

}
