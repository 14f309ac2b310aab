/*
 * Loads the preload asset groups through Addressables at startup, then instantiates prefabs on
 * demand and tracks each spawned GameObject against the ECS entity it stands for. Initialize must
 * finish before any lookup or spawn call, because it creates every dictionary those calls read. It
 * also steps the callbacks queued with RegisterInitializer alongside its own loads. SpawnPrefab
 * hands out increasing integer indices, which the despawn and lookup methods use as keys, while a
 * second map lets GetEntity go from a GameObject back to its entity.
 */
using Unity.Entities;
using UnityEngine.AddressableAssets;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using System;
using DG.Tweening;
using Spine.Unity;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.ResourceLocations;
using Object = UnityEngine.Object;

public class AssetManager
{
	// MonoPrefab
	Dictionary<string, GameObject> _monoPrefabs;
	/// <summary>
	/// Per-instance record kept in _activePrefabs; bottleSprite and throwSprite are null when the
	/// instance has no child of that name, or the child has no SpriteRenderer.
	/// </summary>
	public class SpawnedObject
	{
		public GameObject gameObject;
		public SkeletonAnimation skeletonAnimation;
		public SpriteRenderer bottleSprite;
		public SpriteRenderer throwSprite;
		public Entity entity;
		public Tweener tweener;
	}
	/// <summary>
	/// Keyed by the spawn index returned from SpawnPrefab.
	/// </summary>
	Dictionary<int, SpawnedObject> _activePrefabs;
	/// <summary>
	/// Reverse map from spawned instance to entity, kept in step with _activePrefabs by spawning
	/// and despawning.
	/// </summary>
	Dictionary<GameObject, Entity> _objectEntityMap;
	public Dictionary<System.Guid, int> PrefabInstanceIds { get; set; }

	AsyncOperationHandle _cachedPreloads;
	AsyncOperationHandle _cachedSprites;

	Dictionary<string, Object> _preloads;
	Dictionary<string, Sprite> _preloadSprites;
	
	/// <summary>
	/// Static, so the counter is shared by all AssetManager instances; Initialize resets it to 1,
	/// so valid indices start at 1 and -1 stays free to mean a failed spawn.
	/// </summary>
	static int _spawnIndex = 0;


	public Dictionary<RoomType, int> RoomTypeIds { get; set; }
	public Dictionary<string, List<string>> AnimationExpansionCache { get; set; }

	List<Func<IEnumerator>> _initializers = new List<Func<IEnumerator>>();
	/// <summary>
	/// Callbacks must be registered before Initialize runs; each is invoked once there and its
	/// coroutine is stepped together with the asset loads.
	/// </summary>
	public void RegisterInitializer(Func<IEnumerator> initCallback)
	{
		_initializers.Add(initCallback);
	}

	/// <summary>
	/// Coroutine that the caller must run to the end before calling GetPrefab, GetAsset, GetSprite
	/// or SpawnPrefab, since those read the dictionaries created here.
	/// </summary>
	public IEnumerator Initialize()
	{
		Debug.Log("AssetManager.Initialize");

		_monoPrefabs = new Dictionary<string, GameObject>();
		_preloads = new Dictionary<string, Object>();
		_preloadSprites = new Dictionary<string, Sprite>();

		_activePrefabs = new Dictionary<int, SpawnedObject>();
		_objectEntityMap = new Dictionary<GameObject, Entity>();

		AnimationExpansionCache = new Dictionary<string, List<string>>();
		PrefabInstanceIds = new Dictionary<Guid, int>();
		RoomTypeIds = new Dictionary<RoomType, int>();
		_spawnIndex = 1;
		
		// Start initial operations in parallel
		var initOps = new List<IEnumerator>();
		
		// Load MonoPrefabs in parallel
		var monoPrefabsOp = Addressables.LoadAssetsAsync<GameObject>(
			new List<string> { "Preload", "MonoPrefab" }, 
			obj => _monoPrefabs.Add(obj.name, obj), 
			Addressables.MergeMode.Intersection);
		
		// Load EntityConversion resources
		var convertObjects = new List<ConvertObject>();
		// Locations are resolved first so that each conversion asset can be loaded on its own and
		// tagged with its DLC index.
		var locationOp = Addressables.LoadResourceLocationsAsync(
			new List<string> { "Preload", "EntityConversion" }, 
			Addressables.MergeMode.Intersection);
		
		// Wait for location op first
		yield return locationOp.WaitForCompletion();
		
		// Start all entity loads in parallel
		foreach (var loc in locationOp.Result)
		{
			var convert = new ConvertObject();
			// -1 means no DLC is required; otherwise the first i from 0 whose "DLC{i}" text occurs
			// in the primary key is used, e.g. with three packages a key containing "DLC2" fails
			// checks 0 and 1 and gets 2.
			convert.requiredDLC = -1;
			for (int i = 0; i < GameManager.Config.numberOfDLCPackages; i++)
			{
				if (loc.PrimaryKey.Contains($"DLC{i}"))
				{
					convert.requiredDLC = i;
					break;
				}
			}
			
			convertObjects.Add(convert);
			var op = Addressables.LoadAssetAsync<GameObject>(loc);
			// The record is added now and its obj is filled in when the load completes, so the
			// list is only complete after the wait loop below.
			op.Completed += (result) => convert.obj = result.Result;
			initOps.Add(op);
		}
		
		// Start Preloads in parallel
		_cachedPreloads = Addressables.LoadAssetsAsync<Object>(
			new List<string> { "Preload", "Other" }, 
			obj => _preloads.Add(obj.name, obj), 
			Addressables.MergeMode.Intersection);
		
		_cachedSprites = Addressables.LoadAssetsAsync<Sprite>(
			new List<string> { "Preload", "Sprite" }, 
			obj => _preloadSprites.Add(obj.name, obj), 
			Addressables.MergeMode.Intersection);
		
		// Add all major operations to the list
		initOps.Add(monoPrefabsOp);
		initOps.Add(_cachedPreloads);
		initOps.Add(_cachedSprites);
			
		// Start all registered initializers in parallel
		foreach (var callback in _initializers)
		{
			// Null routines are skipped, so a callback may opt out by returning null.
			IEnumerator routine = callback();
			if (routine != null)
			{
				initOps.Add(routine);
			}
		}
		
		// Wait for all operations to complete
		while (initOps.Count > 0)
		{
			// Steps every pending operation once per frame, going backwards so that RemoveAt does
			// not skip the next item; an operation leaves the list when MoveNext returns false.
			for (int i = initOps.Count - 1; i >= 0; i--)
			{
				if (!initOps[i].MoveNext())
				{
					initOps.RemoveAt(i);
				}
			}
			yield return null;
		}
		
		// Create entity converter
		var go = new GameObject("EntityConverter");
		// Hidden and not saved with the scene, so the helper object stays out of the hierarchy.
		go.hideFlags = HideFlags.HideAndDontSave;
		var entityConverter = go.AddComponent<EntityPrefabConverter>();			
		entityConverter.ConvertObjects(convertObjects);
		
		var cte = go.AddComponent<ConvertToEntity>();
		// ConvertAndDestroy removes the helper GameObject once conversion has run.
		cte.ConversionMode = ConvertToEntity.Mode.ConvertAndDestroy;
		
		yield return null; // Allow converter to run
		
		// Initialize entity manager
		EntityPrefabManager.Initialize();
	}


	/// <summary>
	/// Returns null for unknown keys, unlike GetAsset and GetSprite, which index directly and throw
	/// KeyNotFoundException on a missing key.
	/// </summary>
	public GameObject GetPrefab(string assetKey)
	{
		if (_monoPrefabs.ContainsKey(assetKey)) {
			return _monoPrefabs[assetKey];
		}

		return null;
	}

	public T GetAsset<T>(string key) where T : Object
	{
		// The cast throws InvalidCastException if the stored asset is not a T.
		return (T)_preloads[key];
	}

	public Sprite GetSprite(string key)
	{
		return _preloadSprites[key];
	}

	void OnMonoPrefabLoad(GameObject obj)
	{
		_monoPrefabs.Add(obj.name, obj);
	}
	void OnPreloadLoad(Object obj)
	{
		_preloads.Add(obj.name, obj);
	}

	void OnSpriteLoad(Sprite obj)
	{
		_preloadSprites.Add(obj.name, obj);
	}

    /// <summary>
    /// Returns the new spawn index, or -1 when no prefab is registered under assetId.
    /// </summary>
    public int SpawnPrefab(string assetId, Entity entity)
    {
	    int spawnIndex = -1;
	    GameObject prefab = GetPrefab(assetId);
	    if (prefab == null)
	    {
		    return spawnIndex;
	    }

        GameObject go = GameObject.Instantiate(prefab);
        if (go != null)
        {
	        // Post-increment: the first spawn after Initialize gets 1 and leaves the counter at 2.
	        spawnIndex = _spawnIndex++;
	        SpawnedObject d = new SpawnedObject()
	        {
		        gameObject = go,
		        entity = entity,
		        skeletonAnimation = go.GetComponent<SkeletonAnimation>(),
		        bottleSprite = go.transform.Find("BottleFollower")?.GetComponent<SpriteRenderer>(),
		        throwSprite = go.transform.Find("ThrowFollower")?.GetComponent<SpriteRenderer>(),
	        };

	        _activePrefabs.Add(spawnIndex, d);
	        _objectEntityMap.Add(go, entity);
	        // Entities carrying NPC.State get every extra NPC prefab of the current house scene as
	        // a child; WaitForCompletion blocks on each one, so the method returns with those
	        // children in place.
	        if (World.DefaultGameObjectInjectionWorld.EntityManager.HasComponent<NPC.State>(entity)
	            && GameManager.HouseSceneManager.Scene.extraNPCPrefabs != null
	            && GameManager.HouseSceneManager.Scene.extraNPCPrefabs.Length > 0)
	        {
		        foreach (var npcPrefab in GameManager.HouseSceneManager.Scene.extraNPCPrefabs)
		        {
			        var op = Addressables.InstantiateAsync(npcPrefab, go.transform);
			        op.WaitForCompletion();
		        }
	        }
        }

        return spawnIndex;
    }

    /// <summary>
    /// Unknown indices are ignored. Audio is stopped and unregistered and scene-prefab children are
    /// released before Destroy, while the GameObject reference is still usable.
    /// </summary>
    public void DespawnPrefab(int index)
    {
        if (_activePrefabs.ContainsKey(index))
        {
	        GameObject go = _activePrefabs[index].gameObject;
	        AudioManager.StopAudio(go);
	        AudioManager.Unregister(go);
	        CleanupScenePrefabs(go);
	        GameObject.Destroy(go);
	        _objectEntityMap.Remove(go);
            _activePrefabs.Remove(index);
        }
    }

    public void DespawnAll()
    {
	    // Nothing is removed from _activePrefabs inside the loop, because changing it during
	    // foreach would break the enumerator; it is cleared afterwards.
	    foreach (var d in _activePrefabs.Values)
	    {
		    GameObject go = d.gameObject;
		    AudioManager.StopAudio(go);
		    AudioManager.Unregister(go);
		    CleanupScenePrefabs(go);
		    GameObject.Destroy(go);
		    _objectEntityMap.Remove(go);
	    }
	    _activePrefabs.Clear();
    }

    public void CleanupScenePrefabs(GameObject obj)
    {
	    // Only direct children are checked; those tagged "Scene Prefab" are handed to
	    // Addressables.ReleaseInstance.
	    foreach (var child in obj.transform)
	    {
		    var tr = (Transform)child;
		    if (tr.gameObject.CompareTag("Scene Prefab"))
		    {
			    Addressables.ReleaseInstance(tr.gameObject);
		    }
	    }
    }

    /// <summary>
    /// Pairs a loaded conversion prefab with the DLC index it requires, or -1 for none.
    /// </summary>
    public class ConvertObject
    {
	    public GameObject obj;
	    public int requiredDLC;
    }
    
    /// <summary>
    /// Null for unknown or already despawned indices.
    /// </summary>
    public SpawnedObject GetSpawnedObject(int index)
    {
        if (_activePrefabs.ContainsKey(index))
        {
            return _activePrefabs[index];
        }

        return null;
    }

    /// <summary>
    /// Entity.Null for objects that were not spawned through SpawnPrefab or have been despawned.
    /// </summary>
    public Entity GetEntity(GameObject obj)
    {
	    if (_objectEntityMap.ContainsKey(obj))
	    {
		    return _objectEntityMap[obj];
	    }

	    return Entity.Null;
    }

    /// <summary>
    /// Unlike DespawnAll, destroys instances without stopping audio or releasing scene-prefab
    /// children, and clears the reverse map in one step.
    /// </summary>
    public void DestroyAll()
    {
        foreach(KeyValuePair<int, SpawnedObject> d in _activePrefabs)
        {
            GameObject.Destroy(d.Value.gameObject);
        }

        _activePrefabs.Clear();
        _objectEntityMap.Clear();
    }
}
