/*
 * Keeps each ECS entity that carries a MonoPrefab paired with a GameObject instance held by
 * GameManager.AssetManager. The spawn system creates the instance and records its spawn index in a
 * MonoPrefabState. The despawn system releases the instance once MonoPrefab is gone but the state
 * remains. The copy system pushes the entity's Translation onto the instance every presentation
 * frame. MonoPrefabState is the shared link: having it means "spawned", and its SpawnIndex is the
 * handle all three systems pass to the asset manager.
 */
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(NPCSystemGroup))]
public class SpawnMonoPrefabsSystem : SystemBase
{
  private EntityQuery _query;

  protected override void OnCreate()
  {
    RequireForUpdate(_query);
  }

  protected override void OnUpdate()
  {
    // Components can't be added during the ForEach, so the additions are buffered and played back
    // after Run finishes.
    var ecb = new EntityCommandBuffer(Allocator.TempJob);

    Entities
    .WithNone<MonoPrefabState>()
    .WithStoreEntityQueryInField(ref _query)
    .ForEach((Entity entity, in MonoPrefab monoPrefab) =>
    {
      int index = GameManager.AssetManager.SpawnPrefab(monoPrefab.AssetId.ToString(), entity);
      // A result of -1 means no instance was made. No state is added, so the entity matches again
      // and the spawn is retried next update.
      if (index != -1)
      {
        ecb.AddComponent(entity, new MonoPrefabState
        {
          SpawnIndex = index,
        });

        // check for flip
        if (HasComponent<RoomContent>(entity) && GetComponent<RoomContent>(entity).IsMirrored)
        {
          // With an AnimationState present, the flip is stored on that component through the
          // buffer instead of on the renderer.
          if (HasComponent<AnimationState>(entity))
          {
            var animationState = GetComponent<AnimationState>(entity);
            animationState.HorizontalFlip = true;
            ecb.SetComponent(entity, animationState);
          }
          else
          {
            // slow path to flip sprite
            var spriteRenderer = GameManager.AssetManager.GetSpawnedObject(index).gameObject.GetComponent<SpriteRenderer>();
            if (spriteRenderer != null)
            {
              spriteRenderer.flipX = true;
            }
          }
        }
      }
    })
    .WithoutBurst()
    .Run();

    ecb.Playback(EntityManager);
    ecb.Dispose();
  }
}

[UpdateInGroup(typeof(PresentationSystemGroup))]
[UpdateBefore(typeof(EndFrameCommandBufferSystem))]
[UpdateAfter(typeof(LateUpdateGroup))]
public class DespawnMonoPrefabsSystem : SystemBase
{
  private EndFrameCommandBufferSystem _ecbSystem;

  protected override void OnCreate()
  {
    _ecbSystem = World.GetExistingSystem<EndFrameCommandBufferSystem>();
  }

  protected override void OnUpdate()
  {
    var ecb = new EntityCommandBuffer(Allocator.TempJob);

    // Matches entities whose MonoPrefab was removed while the instance still exists. Removing the
    // state stops the same index from being despawned twice. If MonoPrefab is added back later,
    // the spawn system creates a new instance.
    Entities
    .WithNone<MonoPrefab>()
    .ForEach((Entity entity, ref MonoPrefabState state) =>
    {
      GameManager.AssetManager.DespawnPrefab(state.SpawnIndex);
      ecb.RemoveComponent<MonoPrefabState>(entity);
    })
    .WithoutBurst()
    .Run();

    ecb.Playback(EntityManager);
    ecb.Dispose();
  }
}

[UpdateInGroup(typeof(PresentationSystemGroup))]
[UpdateBefore(typeof(UIUpdateGroup))]
public class CopyMonoPrefabTransformsSystem : SystemBase
{
  /// <summary>
  /// World-unit shift applied only to the GameObject. For example, an entity at y = 2.0 puts its
  /// instance at y = 1.925.
  /// </summary>
  private const float yOffset = -0.075f;

  protected override void OnUpdate()
  {
    Entities
    .WithoutBurst()
    .ForEach((in MonoPrefabState state, in Translation translation) =>
    {
      var transform = GameManager.AssetManager.GetSpawnedObject(state.SpawnIndex);
      // Skips indices that resolve to no object, leaving nothing to move.
      if (transform != null)
      {
        transform.gameObject.transform.position = new Vector3(translation.Value.x, translation.Value.y + yOffset, translation.Value.z);
      }
    })
    .Run();
  }
}
