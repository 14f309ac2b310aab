/*
 * Moles move through a three-stage lifecycle: they appear, idle for a random span, then disappear
 * and are destroyed. Mole.Instantiate places a copy of the "House_Mole" entity prefab at a
 * position, and MoleBehaviour treats a mole in the None state as new. Animation changes are
 * requested by writing GameEvent entries into a command buffer. AnimationSystemState.IsComplete
 * gates the idle and leaving stages, so a mole only moves on once its current clip has finished.
 */
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

public struct Mole : IComponentData
{
    public enum MoleState { None, Idle, Leaving }
    public MoleState State;
    public float EndTime;

    public static Entity Instantiate(float3 pos)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        var prefab = EntityPrefabManager.GetPrefab("House_Mole");
        var entity = em.Instantiate(prefab);

        // The prefab name is copied into DebugName so each spawned copy is labelled by its source
        // prefab.
        var prefabName = em.GetComponentData<EntityPrefab>(entity);
        em.SetComponentData(entity, new DebugName() { Value = prefabName.PrefabName });

        var translation = em.GetComponentData<Translation>(entity);
        translation.Value = pos;
        em.SetComponentData(entity, translation);

        em.AddComponent<Mole>(entity);

        // The animation name starts empty, and MoleBehaviour requests the first clip ("Appear")
        // when it handles the None state.
        em.AddComponentData(entity, new AnimationState() { Animation = "" });

        return entity;
    }
}

[UpdateInGroup(typeof(NPCSystemGroup))]
public class MoleBehaviour : SystemBase
{
    /// <summary>
    /// WithStoreEntityQueryInField fills this from the ForEach below, so RequireForUpdate skips the
    /// system whenever no entity has all of that lambda's components.
    /// </summary>
    private EntityQuery _query;
    private Unity.Mathematics.Random _random;

    protected override void OnCreate()
    {
        // The seed range starts at 1 because Unity.Mathematics.Random rejects a zero seed.
        _random.InitState((uint)UnityEngine.Random.Range(1, int.MaxValue));

        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        // Event entities and destruction go through a command buffer because structural changes
        // cannot be made while Run iterates the entities.
        var ecb = EntityManager.World.GetExistingSystem<EntityCommandBufferSystem>().CreateCommandBuffer();
        var gameTime = GetSingleton<GameTime>().Time;
        // The lambda captures this local copy rather than the instance field.
        var random = _random;
        var maxDuration = 3f;

        Entities
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((Entity entity, ref Mole mole, ref Translation translation, in AnimationState animationState, in AnimationSystemState animationSystemState) =>
            {
                switch(mole.State)
                {
                    case Mole.MoleState.None:

                        GameEvent.Create(ecb, new AnimationChange()
                        {
                            Entity = entity,
                            Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.NoLoop,
                            Animation = "Appear"
                        });

                        // For example, with gameTime 10 and maxDuration 3, EndTime falls between
                        // 10 and 13.
                        mole.EndTime = gameTime + random.NextFloat(0, maxDuration);
                        mole.State = Mole.MoleState.Idle;
                        break;

                    case Mole.MoleState.Idle:
                        // The deadline is only checked when a clip finishes, so a mole can stay
                        // past EndTime by up to one idle clip's length.
                        if(animationSystemState.IsComplete)
                        {
                            if(gameTime > mole.EndTime)
                            {
                                mole.State = Mole.MoleState.Leaving;

                                GameEvent.Create(ecb, new AnimationChange()
                                {
                                    Entity = entity,
                                    Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.NoLoop,
                                    Animation = "Disappear"
                                });
                            }
                            else
                            {
                                // ForceUpdate restarts an idle clip with the current flip kept, so
                                // the mole keeps looping idle clips one at a time until EndTime
                                // passes.
                                GameEvent.Create(ecb, new AnimationChange()
                                {
                                    Entity = entity,
                                    Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.ForceUpdate | AnimationUpdateFlags.NoLoop,
                                    HorizontalFlip = animationState.HorizontalFlip,
                                    Animation = "Idle*"
                                });
                            }
                        }
                        break;

                    case Mole.MoleState.Leaving:
                        // The mole is destroyed only after "Disappear" has completed, and the
                        // destruction is deferred to when the buffer plays back.
                        if(animationSystemState.IsComplete)
                        {
                            ecb.DestroyEntity(entity);
                        }
                        break;

                    default:
                        break;
                }
            }).Run();
    }
}
