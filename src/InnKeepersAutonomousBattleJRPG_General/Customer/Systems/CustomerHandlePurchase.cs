/*
 * Moves customers through the queue at a cash register and through their purchase, as an ECS
 * system that runs in the NPC group after the customer action planner. A first pass reacts to each
 * purchase event by giving every queued customer a new spot behind that register. The spots are
 * half a unit apart and are kept inside the shop room. A second pass steps each initialized
 * purchase task through its states: joining the queue, walking, waiting, buying and finishing.
 * Every write to other entities goes through a command buffer from the NPC command buffer system,
 * so it takes effect only when that buffer plays back.
 */
using BovineLabs.Event.Systems;
using static Shop;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[UpdateAfter(typeof(Customer.CustomerActionPlanner))]
[UpdateInGroup(typeof(NPCSystemGroup))]
public class CustomerHandlePurchase : SystemBase
{
    protected override void OnUpdate()
    {
        // Nothing runs until a GameTime singleton exists.
        if (!HasSingleton<GameTime>())
            return;

        var deltaTime = World.Time.DeltaTime;

        // Gap along x between neighbouring queue spots; the first spot sits 0.5 left of the
        // register.
        var queueOffset = 0.5f;

        // The seed is drawn from 1 upward because Unity.Mathematics.Random does not accept a zero
        // seed.
        var random = new Random((uint)UnityEngine.Random.Range(1, int.MaxValue));

        var ecbSystem = World.GetOrCreateSystem<NPCCommandBufferSystem>();
        var ecb = ecbSystem.CreateCommandBuffer();

        //the NPC is buying something
        Entities
            .WithNone<NPCTask.Cancel>()
            .ForEach((Entity entity, in PurchaseEvent purchase) =>
            {
                // The register entity holds the queue buffer, its own position and the link to its
                // room.
                var queue = GetBuffer<CustomerQueueEntry>(purchase.CashRegister);
                var queuePosition = GetComponent<Translation>(purchase.CashRegister).Value;
                queuePosition.x -= 0.5f;
                var shopRoom = GetComponent<RoomContent>(purchase.CashRegister).Room;
                var shopBounds = GetComponent<Room>(shopRoom).Bounds;
                // No spot may lie closer than one unit to the room's left edge.
                float minWalkX = shopBounds.xMin + 1;

                // Example: register at x=5 and room xMin=3. The spots are 4.5, then 4.0, then 3.5
                // clamped to 4, so every later customer also stands at 4.
                for (var i = 0; i < queue.Length; i++)
                {
                    var purchaseAction = GetComponent<CustomerActionPurchase>(queue[i].PurchaseTask);
                    purchaseAction.State = CustomerActionPurchase.ActionState.MoveInQueue;
                    purchaseAction.TargetPosition = queuePosition;

                    // Only customers not already pausing get a new random pause of under 0.5s, so
                    // the queue starts moving again in a staggered way.
                    if (purchaseAction.AnimationTimer <= 0f)
                    {
                        purchaseAction.AnimationTimer = random.NextFloat(0.5f);
                    }

                    // Written through the buffer, so the second pass below still reads the old
                    // values in this update.
                    ecb.SetComponent(queue[i].PurchaseTask, purchaseAction);
                    queuePosition.x -= queueOffset;
                    queuePosition.x = math.max(queuePosition.x, minWalkX);
                }
            }).Run();

        //Runs whenever there is a customer purchasing something
        Entities
            .WithAll<NPCTask.Initialized>()
            .WithNone<NPCTask.Cancel>()
            .ForEach((Entity taskEntity,
                ref CustomerActionPurchase purchase,
                ref DynamicBuffer<NPC.Action> actions,
                in NPCTask task) =>
            {
                var queue = GetBuffer<CustomerQueueEntry>(purchase.CashRegister);
                var shopRoom = GetComponent<RoomContent>(purchase.CashRegister).Room;
                var shopBounds = GetComponent<Room>(shopRoom).Bounds;
                float minWalkX = shopBounds.xMin + 1;

                var customerState = GetComponent<Customer.State>(task.Owner);

                switch (purchase.State)
                {
                    // A new task adds itself to the end of the queue. Example: register x=5 and
                    // queue length 3 after adding, so the target is 5 - (0.5 + 0.5*2) = 3.5 before
                    // the clamp.
                    case CustomerActionPurchase.ActionState.None:
                        queue.Add(new CustomerQueueEntry()
                        {
                            Customer = task.Owner,
                            PurchaseTask = taskEntity
                        });

                        var target = GetComponent<Translation>(purchase.CashRegister).Value;
                        target.x -= 0.5f + (queueOffset * (queue.Length-1));
                        target.x = math.max(target.x, minWalkX);

                        purchase.State = CustomerActionPurchase.ActionState.MoveInQueue;
                        purchase.AnimationTimer = 0f;
                        purchase.TargetPosition = target;
                        // The first walk uses speed 3; when the queue moves on, the speed is drawn
                        // from 1 to 2.
                        purchase.MoveSpeed = 3;

                        GameEvent.Create(ecb, new AnimationChange
                        {
                            Entity = task.Owner,
                            Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.AdjustSortingGroup,
                            Animation = "Walk",
                            Value = 100f
                        }, true);
                        break;
                    case CustomerActionPurchase.ActionState.MoveInQueue:
                        // A positive timer is a pause. It counts down, and the customer does not
                        // move during it. Once the timer goes below zero, a new speed is picked
                        // and a walk or panic animation is sent. Movement resumes on the next
                        // update.
                        if (purchase.AnimationTimer > 0f)
                        {
                            purchase.AnimationTimer -= deltaTime;
                            if (purchase.AnimationTimer < 0f)
                            {
                                purchase.MoveSpeed = random.NextFloat(1f, 2f);

                                FixedString64 animation = "Walk";

                                if ((customerState.Mood &
                                     Customer.Mood.Shock) != 0)
                                {
                                    animation = "Panic Run*";
                                }

                                GameEvent.Create(ecb, new AnimationChange
                                {
                                    Entity = task.Owner,
                                    Flags = AnimationUpdateFlags.Animation,
                                    Animation = animation
                                }, true);
                            }
                            break;
                        }

                        var translation = GetComponent<Translation>(task.Owner);

                        // Customers move only along x toward the target.
                        var direction = purchase.TargetPosition.x - translation.Value.x;

                        translation.Value.x += math.sign(direction) * purchase.MoveSpeed * deltaTime;

                        var newDirection = purchase.TargetPosition.x - translation.Value.x;

                        ecb.SetComponent(task.Owner, translation);

                        // The customer keeps walking while more than 0.1 away and while the step
                        // did not cross the target. Otherwise they have arrived, but the position
                        // is not snapped, so it may pass the target by up to one step.
                        if (math.abs(direction) >= 0.1f && math.sign(direction) == math.sign(newDirection))
                            break;

                        purchase.MoveSpeed = 0f;
                        purchase.State = CustomerActionPurchase.ActionState.WaitingInQueue;

                        // A shocked customer always panics; otherwise there is an even chance of
                        // the idle pose or the waiting-in-line animation.
                        FixedString64 newAnimation = "Idle";
                        if ((customerState.Mood & Customer.Mood.Shock) != 0)
                        {
                            newAnimation = "Panic Waiting in line";
                        }
                        else if (random.NextFloat() < 0.5f)
                        {
                            newAnimation = "Waiting in line*";
                        }

                        GameEvent.Create(ecb, new AnimationChange
                        {
                            Entity = task.Owner,
                            Flags = AnimationUpdateFlags.ForceUpdate,
                            Animation = newAnimation,
                            HorizontalFlip = false
                        }, true);
                        break;
                    // This state is set outside this system. The buying animation is sent once,
                    // and the state goes straight back to waiting.
                    case CustomerActionPurchase.ActionState.Purchase:
                        //show the NPC making the purchase (they are at the front of the queue)
                        GameEvent.Create(ecb, new AnimationChange
                        {
                            Entity = task.Owner,
                            Flags = AnimationUpdateFlags.ForceUpdate,
                            Animation = "Buying*",
                            HorizontalFlip = false
                        }, true);
                        purchase.State = CustomerActionPurchase.ActionState.WaitingInQueue;
                        break;
                    // The mood is replaced outright. Shock stays if it was set, MadeAPurchase is
                    // added, and Happy is added only without Shock.
                    case CustomerActionPurchase.ActionState.Done:

                        //Complete this task
                        if ((customerState.Mood & Customer.Mood.Shock) != 0)
                        {
                            customerState.Mood = Customer.Mood.MadeAPurchase | Customer.Mood.Shock;
                        }
                        else
                        {
                            customerState.Mood = Customer.Mood.Happy | Customer.Mood.MadeAPurchase;
                        }

                        ecb.SetComponent(task.Owner, customerState);
                        // The task loses its purchase data and is marked Idle.
                        ecb.RemoveComponent<CustomerActionPurchase>(taskEntity);
                        ecb.AddComponent<NPCTask.Idle>(taskEntity);

                        // Drops the first entry of the NPC's action buffer.
                        actions.RemoveAt(0);

                        //Add a new task to exit the shop
                        NPC.CreateTask(ecb, task.Owner, Entity.Null, new CustomerTaskExitShop
                        {
                            State = CustomerTaskExitShop.ExitState.Starting
                        });

                        break;
                }
            }).Schedule();

        // Registers the scheduled job so the command buffer system waits for it before playback.
        ecbSystem.AddJobHandleForProducer(Dependency);
    }
}
