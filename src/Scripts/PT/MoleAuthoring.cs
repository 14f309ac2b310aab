/*
 * Converts an authored mole GameObject into an entity that carries Mole, Translation, a MonoPrefab
 * id, a debug name, an "Idle" animation and the "Mole" skin. The MonoPrefab id is the
 * extension-less file name of the first location found for monoPrefab's addressable key.
 */
using System.Collections.Generic;
using System.IO;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.ResourceLocations;

public class MoleAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public AssetReference monoPrefab;
    
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponent<Mole>(entity);
        dstManager.AddComponent<Translation>(entity);

        string assetId = null;
        
        // The search stops at the first locator that resolves the key and uses its first location.
        // If no locator resolves it, AssetId stays null.
        foreach(IResourceLocator locator in Addressables.ResourceLocators)
        {
            IList<IResourceLocation> locs;
            if(locator.Locate(monoPrefab.RuntimeKey, null, out locs))
            {
                // For example, an InternalId of "Assets/Mole.prefab" yields "Mole".
                assetId = Path.GetFileNameWithoutExtension(locs[0].InternalId);
                break;
            }
        }
        
        dstManager.AddComponentData(entity, new MonoPrefab { AssetId = assetId } );

        dstManager.AddComponentData(entity, new DebugName() { Value = name });

        dstManager.AddComponentData(entity, new AnimationState() { Animation = "Idle" } );
        dstManager.AddComponentData(entity, new AnimationSkin() { DefaultSkinName = "Mole", FixedSortingGroup = true } );
    }
}
