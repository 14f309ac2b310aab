/*
 * Defines the soul mirror artifact, which makes a clone of the worker assigned to it and keeps
 * that clone tied to the mirror. SetClone is the entry point: it dismisses any earlier clone,
 * builds a new one through CloneWorker, switches the mirror's animation on or off, and stores the
 * original and the clone in the SoulMirror component. Three systems work alongside it. One replays
 * the "On" animation once per mirror whose clone still carries the Clone tag. One removes the
 * State tag once the mirror component is gone. One dismisses the clone when the mirror is removed
 * rather than moved to another room.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

public partial struct SoulMirror : IComponentData
{
    /// <summary>
    /// Tag on cloned workers. SetMirrorAnimation checks for it to tell whether the stored clone is
    /// still present.
    /// </summary>
    public struct Clone : IComponentData
    {
    }

    /// <summary>
    /// System-state tag marking a mirror whose animation has already been restored. As a
    /// system-state component it outlives the entity's destruction until CleanupMirrorState removes
    /// it.
    /// </summary>
    public struct State : ISystemStateComponentData
    {
    }

    /// <summary>
    /// The worker the clone was made from. SetClone compares against it to skip repeated calls.
    /// </summary>
    public Entity OriginalWorker;
    public Entity ClonedWorker;
    /// <summary>
    /// Name of the original worker at cloning time, cleared when the clone is dismissed.
    /// </summary>
    public FixedString64 ClonedWorkerName;

    /// <summary>
    /// Pass Entity.Null as worker to remove the clone and turn the mirror off. Calling again with
    /// the current original, including Null twice, changes nothing.
    /// </summary>
    public static void SetClone(Entity mirrorEntity, Entity worker)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var mirror = entityManager.GetComponentData<SoulMirror>(mirrorEntity);
        {
            if (mirror.OriginalWorker == worker)
            {
                return;
            }

            // An earlier clone is dismissed before a new one is made, so the mirror never keeps
            // two clones.
            if (mirror.ClonedWorker != Entity.Null && entityManager.Exists(mirror.ClonedWorker))
            {
                Worker.DismissWorker(mirror.ClonedWorker);
                mirror.ClonedWorker = Entity.Null;
                mirror.ClonedWorkerName = "";
            }

            if (worker != Entity.Null)
            {
                var workerStateComponentData = entityManager.GetComponentData<NPC.State>(worker);
                mirror.ClonedWorkerName = workerStateComponentData.Name;

                var clonedWorker = CloneWorker(mirrorEntity, worker);
                mirror.ClonedWorker = clonedWorker;

                // Copies the original's AnimationState onto the clone with only the animation
                // changed, so the clone starts on the emerge animation.
                var workerAnimationState = entityManager.GetComponentData<AnimationState>(worker);
                workerAnimationState.Animation = "Bubble Buddy Emerge";
                entityManager.SetComponentData(clonedWorker, workerAnimationState);

                GameEvent.Create<AnimationChange>(
                    new AnimationChange
                    {
                        Entity = mirrorEntity,
                        Flags = AnimationUpdateFlags.Animation,
                        StartAnimation = "Start",
                        Animation = "On"
                    }, true);

                // Queues a task on the clone with the emerge animation as its start animation and
                // "Idle" as its main animation.
                NPC.CreateTask<NPCTaskPlayAnimation>(entityManager, clonedWorker, Entity.Null, new NPCTaskPlayAnimation
                {
                    StartAnimationName = "Bubble Buddy Emerge",
                    AnimationName = "Idle",
                });
            }
            else
            {
                GameEvent.Create<AnimationChange>(
                    new AnimationChange
                    {
                        Entity = mirrorEntity,
                        Flags = AnimationUpdateFlags.Animation,
                        Animation = "Off"
                    }, true);
            }

            // mirror is a copy of the component, so none of the changes above take effect until it
            // is written back here.
            mirror.OriginalWorker = worker;
            entityManager.SetComponentData(mirrorEntity, mirror);
        }
    }
    
    /// <summary>
    /// Returns a new worker at the mirror's position, tagged with Clone, whose state, stamina,
    /// skills and traits are copied from originalWorker.
    /// </summary>
    public static Entity CloneWorker(Entity mirrorEntity, Entity originalWorker)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var mirrorTranslation = entityManager.GetComponentData<Translation>(mirrorEntity).Value;

        var originalStateComponentData = entityManager.GetComponentData<NPC.State>(originalWorker);
        var originalWorkerState = entityManager.GetComponentData<Worker.State>(originalWorker);
        var originalStamina = entityManager.GetComponentData<NPC.Stamina>(originalWorker);
        var adjustedName = Worker.GetLocalizedName(originalStateComponentData.Name.ToString());
        var artifactText = Localize.FormatText("Artifact/SoulMirror/ClonedName", adjustedName);

        var cloneWorker = Worker.InstantiateWorker("Worker_MirrorClone", mirrorTranslation, artifactText, "Bubble Buddy", Worker.SkillType.Greasing);
        
        // instantiating sets the clone to the initial level, so set this one to the original workers level
        // to skip Level Up reactions
        originalWorkerState.Experience = Worker.GetMinXPForLevel(originalWorkerState.Level);
        // originalWorkerState is a struct copy, so setting experience and wage here changes only
        // what is written to the clone. The original worker keeps its own values.
        originalWorkerState.Wage = 0;

        var cloneStamina = entityManager.GetComponentData<NPC.Stamina>(cloneWorker);
        cloneStamina.UnmodifiedMaxStamina = originalStamina.UnmodifiedMaxStamina;
        cloneStamina.MaxStamina = originalStamina.MaxStamina;
        cloneStamina.CurrentStamina = originalStamina.CurrentStamina;

        entityManager.SetComponentData(cloneWorker, originalWorkerState);
        entityManager.SetComponentData(cloneWorker, cloneStamina);

        // copy over the skill state
        var skills = entityManager.GetBuffer<Worker.Skill>(originalWorker);
        var newSkills = entityManager.GetBuffer<Worker.Skill>(cloneWorker);
        newSkills.CopyFrom(skills);

        // copy over traits
        var traits = entityManager.GetBuffer<WorkerTraitEntry>(originalWorker);
        var newTraits = entityManager.GetBuffer<WorkerTraitEntry>(cloneWorker);
        newTraits.CopyFrom(traits);
        
        // Mark as clone
        entityManager.AddComponent<Clone>(cloneWorker);

        return cloneWorker;
    }

    [UpdateInGroup(typeof(PresentationSystemGroup))]
    public class SetMirrorAnimation : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate()
        {
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            // Clone tags are checked inside the loop, but State is added through the buffer, so
            // the structural change waits until Playback after iteration.
            var ecb = new EntityCommandBuffer(Allocator.Temp);

            Entities
                .WithName("Set_SoulMirror_Animation")
                .WithNone<State>()
                .WithStoreEntityQueryInField(ref _query)
                .ForEach((Entity entity, in SoulMirror mirror) =>
                {
                    // Only mirrors whose clone still has the Clone tag go back to "On". A mirror
                    // without a clone keeps its current animation.
                    if (mirror.ClonedWorker != Entity.Null)
                    {
                        if (HasComponent<Clone>(mirror.ClonedWorker))
                        {
                            GameEvent.Create<AnimationChange>(
                                ecb,
                                new AnimationChange
                                {
                                    Entity = entity,
                                    Flags = AnimationUpdateFlags.Animation,
                                    Animation = "On"
                                }, true);
                        }
                    }

                    // State is added for every matched mirror, so each mirror is handled once and
                    // later frames skip it through WithNone<State>.
                    ecb.AddComponent<State>(entity);
                }).Run();

            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }

    [UpdateInGroup(typeof(PresentationSystemGroup))]
    public class CleanupMirrorState : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate()
        {
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            var ecb = new EntityCommandBuffer(Allocator.Temp);

            // Matches entities that kept State after losing SoulMirror, such as a destroyed mirror
            // held only by the system-state tag. Removing the tag lets such an entity be freed.
            Entities
                .WithName("CleanupSoulMirror")
                .WithAll<State>()
                .WithNone<SoulMirror>()
                .WithStoreEntityQueryInField(ref _query)
                .ForEach((Entity entity) =>
                {
                    ecb.RemoveComponent<State>(entity);
                }).Run();

            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
    
    [UpdateInGroup(typeof(GameSimulationGroup))]
    [UpdateBefore(typeof(CleanupRemovedRoomContent))]
    public class CleanupRemovedSoulMirror : SystemBase
    {
        private EntityQuery _query;
        private EntityQuery _cloneQuery;

        protected override void OnCreate()
        {
            _query = GetEntityQuery(ComponentType.ReadOnly<SoulMirror>(), ComponentType.ReadOnly<RoomContent.Removed>());

            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            // All three arrays come from the same query, so index i refers to the same entity in
            // each.
            var entityNativeArray = _query.ToEntityArray(Allocator.Temp);
            var soulMirrorArray = _query.ToComponentDataArray<SoulMirror>(Allocator.Temp);
            var removedComponents = _query.ToComponentDataArray<RoomContent.Removed>(Allocator.Temp);
            for (int i = 0; i < soulMirrorArray.Length; ++i)
            {
                var soulMirror = soulMirrorArray[i];
                // A null MovedToRoom means the mirror was removed without going to another room,
                // so its clone is dismissed. A mirror moved to a new room keeps its clone.
                if (removedComponents[i].MovedToRoom == Entity.Null && soulMirror.ClonedWorker != Entity.Null)
                {
                    if (EntityManager.Exists(soulMirror.ClonedWorker))
                    {
                        Worker.DismissWorker(soulMirrorArray[i].ClonedWorker);
                        soulMirror.ClonedWorker = Entity.Null;
                        
                        // soulMirror is a copy taken from the array, so it is written back to
                        // store the cleared clone reference.
                        SetComponent(entityNativeArray[i], soulMirror);
                    }
                }
            }
        }
    }
}

/// <summary>
/// Conversion only tags the entity. The SoulMirror fields stay empty until SetClone assigns a
/// worker.
/// </summary>
public class SoulMirrorAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponent<Artifact>(entity);
        dstManager.AddComponent<SoulMirror>(entity);
    }
}
