/*
 * Turns a bird GameObject into an entity that carries Bird and Translation, along with the
 * components the animation side reads: a MonoPrefab asset id, a debug name, an "Idle" animation,
 * the default skin and a flip marker. The asset id is the file name, without extension, of the
 * first Addressables location found for monoPrefab's runtime key, or null if no locator resolves
 * it.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using Unity.Entities;
using Unity.Transforms;

public class BirdAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public AssetReference monoPrefab;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponent<Bird>(entity);
        dstManager.AddComponent<Translation>(entity);

        // Find assetId based on the RuntimeKey
        string assetId = null;
        foreach (var locator in Addressables.ResourceLocators)
        {
            if (locator.Locate(monoPrefab.RuntimeKey, null, out var locations))
            {
                // Only the first location from the first locator that knows the key is used. An
                // internal id ending in House_Bird.prefab gives House_Bird.
                assetId = System.IO.Path.GetFileNameWithoutExtension(locations[0].InternalId);
                break;
            }
        }
        dstManager.AddComponentData<MonoPrefab>(entity, new MonoPrefab()
        {
            AssetId = assetId,
        });

        dstManager.AddComponentData<DebugName>(entity, new DebugName() { Value = name });
        dstManager.AddComponentData<AnimationState>(entity, new AnimationState()
        {
            Animation = "Idle",
        });
        dstManager.AddComponentData<AnimationSkin>(entity, new AnimationSkin()
        {
            DefaultSkinName = "default",
            FixedSortingGroup = true,
        });
        dstManager.AddComponent<AnimationUpdateFlip>(entity);
    }
}
