/*
 * Coroutine that plays an end-game artifact sequence. It finds the first GrowingArtifact entity
 * whose spawned object's name starts with artifactName. It then pauses time, blocks the UI and
 * save/load, moves the camera to the entity, and plays a teleport animation under a five-second
 * camera shake. Afterwards it lifts every block, resumes time, runs the optional Lua script and
 * removes this component. Each flag set along the way is cleared on the path that returns after
 * it.
 */
using System.Collections;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class EndGameSequence : MonoBehaviour
{
    public IEnumerator PlayArtifact(string artifactName, string luaScript)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery query = manager.CreateEntityQuery(typeof(GrowingArtifact));

        // The Temp array is disposed before the first yield, because the loop breaks at the first
        // prefix match.
        NativeArray<Entity> artifactEntities = query.ToEntityArray(Allocator.Temp);
        Entity artifactEntity = Entity.Null;
        foreach (Entity entity in artifactEntities)
        {
            int spawnIndex = manager.GetComponentData<MonoPrefabState>(entity).SpawnIndex;
            if (GameManager.AssetManager.GetSpawnedObject(spawnIndex).gameObject.name.StartsWith(artifactName))
            {
                artifactEntity = entity;
                break;
            }
        }
        artifactEntities.Dispose();
        if (artifactEntity == Entity.Null)
        {
            Debug.LogError("Artifact entity not found: " + artifactName);
            yield break;
        }
        // KeepTimescale is removed on both exit paths below, once the sequence finishes or is
        // abandoned.
        manager.AddComponent<AnimationState.KeepTimescale>(artifactEntity);
        GameTimeSystem timeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
        timeSystem.PauseGame(true, 0);
        GameManager.UIManager.BlockTimeControl = true;
        yield return null;
        Tweener tweener = GameManager.UIManager.targetCamera.MoveToEntity(artifactEntity, 5, 3, 0, 0);
        // If there is no tweener, only the steps already taken are undone, and the sequence ends
        // without the animation, the Lua script or Destroy.
        if (tweener == null)
        {
            GameManager.UIManager.BlockTimeControl = false;
            manager.RemoveComponent<AnimationState.KeepTimescale>(artifactEntity);
            timeSystem.Resume(0);
            yield break;
        }
        // These blocks are set only after a tweener exists, so the early exit above does not need
        // to clear them.
        GameManager.UIManager.BlockEntityPanels = true;
        GameManager.UIManager.BlockPopups = true;
        GameManager.SaveManager.EnableSaveLoad = false;
        yield return tweener.WaitForCompletion();
        GameEvent.Create(new AnimationChange
        {
            Entity = artifactEntity,
            Flags = AnimationUpdateFlags.Animation,
            StartAnimation = "Teleport",
            Animation = "Empty"
        }, true);
        // The shake lasts five seconds, matching the wait on the next line.
        Camera.main.DOShakePosition(5, 0.1f).SetEase(Ease.OutCirc);
        yield return new WaitForSeconds(5);
        GameManager.UIManager.BlockEntityPanels = false;
        GameManager.UIManager.BlockPopups = false;
        GameManager.UIManager.BlockTimeControl = false;
        GameManager.SaveManager.EnableSaveLoad = true;
        manager.RemoveComponent<AnimationState.KeepTimescale>(artifactEntity);
        timeSystem.Resume(0);
        if (!string.IsNullOrEmpty(luaScript))
        {
            Lua.Run(luaScript);
        }
        // Only this component is destroyed, not its GameObject, and only on the success path.
        Destroy(this);
    }
}
