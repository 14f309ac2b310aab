/*
 * Runs each NPC task's play-animation action as a small state machine over several frames. In None
 * it reads the owner's facing, resolves the optional item to an entity and emits one
 * AnimationChange event, then moves to Playing. In Playing it waits until the owner's
 * AnimationSystemState reports completion. In Finishing it swaps the action component for Finished
 * and Idle tags and drops the front action. Structural changes go through the
 * end-of-game-simulation command buffer, and the system is ordered after NPCTaskNextAction.
 */
using System;
using Unity.Collections;
using Unity.Entities;

[UpdateAfter(typeof(NPCTaskNextAction))]
[UpdateInGroup(typeof(NPCSystemGroup))]
public partial class NPCPlayAnimationAction : SystemBase
{
    private EntityQuery _query;
    private EntityCommandBufferSystem _endSimulationEcbSystem;

    protected override void OnCreate()
    {
        // Recorded commands play back in this command buffer system, so component changes and
        // events appear only after it runs.
        _endSimulationEcbSystem = World.GetExistingSystem<EndGameSimulationCommandBufferSystem>();
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var emptyGuid = Guid.Empty;
        var inventoryDB = InventoryDatabase.GetDatabase();
            
        var ecb = _endSimulationEcbSystem.CreateCommandBuffer();
        Entities
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((Entity taskEntity, 
                ref NPCActionPlayAnimation play, 
                ref DynamicBuffer<NPC.Action> actions,
                in NPCTask task) =>
            {
                switch (play.State)
                {
                    // Any other state, including Finished, leaves the action untouched.
                    default:
                        return;
                    case NPCActionPlayAnimation.AnimationState.None:
                        // A read-only lookup of the owner's current animation, used here only to
                        // keep its horizontal flip.
                        var animationState = GetComponentDataFromEntity<AnimationState>(true)[task.Owner];

                        var bottle = Entity.Null;
                        // An empty item id leaves bottle as Entity.Null, so no attachment is sent.
                        if (play.Item.ItemId != emptyGuid)
                            bottle = inventoryDB[play.Item.ItemId].entity;

                        // For example, Flags with only Loop set gives Animation|ForceUpdate, while
                        // no flags set gives Animation|ForceUpdate|NoLoop.
                        var flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.ForceUpdate;
                        if ((play.Flags & NPCActionPlayAnimation.AnimationFlags.Loop) == 0)
                            flags |= AnimationUpdateFlags.NoLoop;
                        if ((play.Flags & NPCActionPlayAnimation.AnimationFlags.FadeOut) != 0)
                            flags |= AnimationUpdateFlags.FadeOut;
                        var flip = animationState.HorizontalFlip;

                        // The flag decides where the bottle goes: ThrowAttachment plus the sprite
                        // attachment name, or else BottleAttachment.
                        if ((play.Flags & NPCActionPlayAnimation.AnimationFlags.UseThrowAttachment) != 0)
                        {
                           GameEvent.Create(ecb, new AnimationChange
                            {
                                Entity = task.Owner,
                                Flags = flags,
                                HorizontalFlip = flip,
                                StartAnimation = play.StartAnimationName,
                                Animation = play.AnimationName,
                                ThrowAttachment = bottle,
                                SpriteAttachment = play.SpriteAttachmentName,
                            }, true);
                        }
                        else
                        {
                            GameEvent.Create(ecb, new AnimationChange
                            {
                                Entity = task.Owner,
                                Flags = flags,
                                HorizontalFlip = flip,
                                StartAnimation = play.StartAnimationName,
                                Animation = play.AnimationName,
                                BottleAttachment = bottle,
                            }, true);
                        }
                        
                        // Moving to Playing right after the event is created means each action
                        // emits its animation change only once.
                        play.State = NPCActionPlayAnimation.AnimationState.Playing;
                        break;
                    case NPCActionPlayAnimation.AnimationState.Playing:
                        // The HasComponent check keeps an owner without AnimationSystemState
                        // waiting in Playing instead of failing on the lookup.
                        if (GetComponentDataFromEntity<AnimationSystemState>(true).HasComponent(task.Owner) 
                            && GetComponentDataFromEntity<AnimationSystemState>(true)[task.Owner].IsComplete)
                            play.State = NPCActionPlayAnimation.AnimationState.Finishing;
                        break;
                    // Finishing takes one frame of its own after completion before the cleanup
                    // below.
                    case NPCActionPlayAnimation.AnimationState.Finishing:
                        play.State = NPCActionPlayAnimation.AnimationState.Finished;
                        // These component changes are deferred through the buffer, while the
                        // RemoveAt below changes the action list at once.
                        ecb.RemoveComponent<NPCActionPlayAnimation>(taskEntity);
                        ecb.AddComponent<NPCActionPlayAnimation.Finished>(taskEntity);
                        ecb.AddComponent<NPCTask.Idle>(taskEntity);
                        // Drops the front entry of the action list.
                        actions.RemoveAt(0);
                        break;
                }
            })
            .Schedule();

        // Makes the command buffer system wait for this scheduled job before playing back its
        // commands.
        _endSimulationEcbSystem.AddJobHandleForProducer(Dependency);
    }
}
