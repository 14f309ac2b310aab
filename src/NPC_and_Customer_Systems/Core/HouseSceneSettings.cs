/*
 * Serializable settings for one house scene: its id, visual prefabs, ambience, entrance blocking
 * and customer spawning data.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

[System.Serializable]
public class HouseSceneSettings
{
    /// <summary>
    /// Matched exactly by HouseSceneManager.SetScene, so each themed variant needs its own entry
    /// with a "/theme" suffix.
    /// </summary>
    public string sceneId;
    public BoundsInt constructionBounds;
    public Rect cameraWorldBounds;
    public AssetReference[] prefabs;
    public string audioBackgroundAmbienceState;
    public AssetReference[] extraNPCPrefabs;
    
    /// <summary>
    /// Read by House.UpdateEntrances; true suppresses the entrance on that side.
    /// </summary>
    public bool blockLeftEntrance;
    public bool blockRightEntrance;

    [Header("Customers")]
    public int customerSpawnXPosition;
    public int purchaseStaminaCost;
    public float customerSpawnMultiplier;
    public float customerSpawnClampFactor;
    [System.Serializable]
    public class CustomerSpawns
    {
        public CustomerGroupAsset customerGroup;
        public CustomerSpawnSettings spawnSettings;
    }
    public CustomerSpawns[] customerSpawns;
    public CustomerProfile bulkCustomerProfile;
    public CustomerProfile regularCustomerProfile;
    public CustomerProfile premiumCustomerProfile;
}
