/*
 * Swaps the house's scenery between configured scenes and makes the active scene's settings
 * available to gameplay code. A scene id is a base name with an optional "/theme" suffix, and a
 * theme change rewrites that suffix and reloads the scene. SetScene looks up the settings and
 * releases everything the previous scene spawned. It then instantiates the new scene's prefabs
 * asynchronously and attaches any extra NPC prefabs to each spawned NPC object. Only the current
 * id is written to save data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

public class HouseSceneManager : MonoBehaviour, ISaveDataOwner
{
    /// <summary>
    /// Null means no scene is loaded; the public getter reports that as "Default", while SetScene
    /// compares against the raw field.
    /// </summary>
    string _currentSceneId = default;
    public string CurrentSceneId
    {
        get => _currentSceneId ?? "Default";
        private set => _currentSceneId = value;
    }

    public HouseSceneSettings Scene => _currentScene;

    List<GameObject> _instantiatedPrefabs = new List<GameObject>();
    /// <summary>
    /// Starts as empty settings, so Scene is never null before the first load.
    /// </summary>
    HouseSceneSettings _currentScene = new HouseSceneSettings();

    void Start()
    {
        GameManager.SaveManager.AddSaveDataOwner(this);
        
        GameManager.Instance.OnInitialized += OnGameInitialized;
    }

    public void WriteSaveData(SaveData data)
    {
        data.SceneId = CurrentSceneId;
    }

    public void ReadSaveData(SaveData data)
    {
    }

    /// <summary>
    /// The handler unsubscribes itself, so theme listening is attached once, and only after game
    /// initialization.
    /// </summary>
    void OnGameInitialized()
    {
        GameManager.Instance.OnInitialized -= OnGameInitialized;
        GameManager.Settings.AddListener("Video/Graphics Theme", OnGraphicsThemeChanged);
    }

    /// <summary>
    /// Ignored while the game isn't running. Otherwise it replaces any theme suffix on the current
    /// id: with id "Base/Dark", theme "Light" gives "Base/Light", and theme "Default" or an empty
    /// theme gives "Base".
    /// </summary>
    void OnGraphicsThemeChanged(object themeSetting)
    {
        if (!GameManager.IsGameRunning)
            return;
        
        var theme = (string)themeSetting;
        var sceneId = CurrentSceneId;
        var themeIndex = sceneId.IndexOf('/');
        if (themeIndex != -1)
            sceneId = sceneId.Substring(0, themeIndex);
        if (!string.IsNullOrEmpty(theme) && theme != "Default")
            sceneId += $"/{theme}";

        LoadScene(sceneId);
    }
    
    public void UnloadScene()
    {
        // Releases the scene prefabs, then every child tagged "Scene Prefab" under the spawned
        // object of each NPC that has a MonoPrefabState. Clearing the id afterwards lets the next
        // SetScene load any id, even the same one again.
        foreach (var go in _instantiatedPrefabs)
            Addressables.ReleaseInstance(go);
        _instantiatedPrefabs.Clear();

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = entityManager.CreateEntityQuery(typeof(NPC.State), typeof(MonoPrefabState));
        var prefabs = query.ToComponentDataArray<MonoPrefabState>(Allocator.TempJob);
        foreach (var p in prefabs)
        {
            var spawnedObject = GameManager.AssetManager.GetSpawnedObject(p.SpawnIndex);
            foreach (Transform c in spawnedObject.gameObject.transform)
            {
                if (!c.gameObject.CompareTag("Scene Prefab"))
                    continue;
                Addressables.ReleaseInstance(c.gameObject);
            }
        }
        query.Dispose();
        prefabs.Dispose();
        
        CurrentSceneId = null;
    }

    public void LoadScene(string sceneId)
    {
        // Returns at once; callers that need to wait should yield SetLoadedScene or SetScene
        // instead.
        StartCoroutine(SetScene(sceneId));
    }

    public IEnumerator SetLoadedScene(string sceneId)
    {
        // Applies the current theme setting to the given id, using the same suffix rules as
        // OnGraphicsThemeChanged, before loading.
        var theme = (string)GameManager.Settings.GetValue("Video/Graphics Theme");
        var themeIndex = sceneId.IndexOf('/');
        if (themeIndex != -1)
            sceneId = sceneId.Substring(0, themeIndex);
        if (!string.IsNullOrEmpty(theme) && theme != "Default")
            sceneId += $"/{theme}";

        yield return SetScene(sceneId);
    }

    public IEnumerator SetScene(string sceneId)
    {
        if (string.IsNullOrEmpty(sceneId))
            sceneId = "Default";
        // An unknown id is logged and replaced with "Default", so a "Default" entry is expected in
        // the config.
        var sceneSettings = Array.Find(GameManager.Config.scenes.sceneSettings, s => s.sceneId == sceneId);
        if (sceneSettings == null)
        {
            Debug.LogError($"Scene config not found: {sceneId}");
            sceneId = "Default";
            sceneSettings = Array.Find(GameManager.Config.scenes.sceneSettings, s => s.sceneId == sceneId);
        }
        
        // Ambience is set even when the scene is unchanged and the method stops just below.
        AudioManager.SetAmbience(sceneSettings.audioBackgroundAmbienceState);
        
        if (sceneId == _currentSceneId)
            yield break;

        UnloadScene();

        CurrentSceneId = sceneId;
        // The settings switch before the prefabs finish loading, so Scene and its entrance flags
        // reflect the new scene at once.
        _currentScene = sceneSettings;

        var handles = new List<AsyncOperationHandle>();
        foreach (var prefab in sceneSettings.prefabs)
        {
            var op = Addressables.InstantiateAsync(prefab);
            // Instances join _instantiatedPrefabs only as each load completes, and that list is
            // what UnloadScene later releases.
            op.Completed += result =>
            {
                if (!result.IsValid())
                    Debug.LogError($"Error loading scene prefab {prefab.RuntimeKey}");
                else
                    _instantiatedPrefabs.Add(result.Result);
            };
            handles.Add(op);
        }

        if (sceneSettings.extraNPCPrefabs is {Length: > 0})
        {
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var query = entityManager.CreateEntityQuery(typeof(NPC.State), typeof(MonoPrefabState));
            var prefabs = query.ToComponentDataArray<MonoPrefabState>(Allocator.TempJob);
            foreach (var p in prefabs)
            {
                var go = GameManager.AssetManager.GetSpawnedObject(p.SpawnIndex).gameObject;
                foreach (var prefab in sceneSettings.extraNPCPrefabs)
                {
                    // Extra NPC prefabs load synchronously, one instance per NPC per prefab, as
                    // children of each NPC's object.
                    var op = Addressables.InstantiateAsync(prefab, go.transform);
                    op.WaitForCompletion();
                }
            }
            query.Dispose();
            prefabs.Dispose();
        }

        // The coroutine finishes only when every scene prefab load is done.
        while (handles.Any(h => !h.IsDone))
            yield return null;
    }
}
