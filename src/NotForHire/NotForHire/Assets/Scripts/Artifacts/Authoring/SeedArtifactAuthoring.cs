/*
 * Converts a seed into an artifact entity that records the ingredient it yields and carries
 * construction-menu preview data, while being marked as not buildable.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;

[RequireComponent(typeof(EntityPrefabId))]
public class SeedArtifactAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public IngredientAsset resultIngredient;
    public string previewSpriteAtlasName;
    public AssetReferenceSprite previewSprite;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponentData(entity, new Artifact());
        // Stores only the ingredient asset's Guid, so resultIngredient must be assigned.
        dstManager.AddComponentData(entity, new SeedArtifact {ResultIngredient = resultIngredient.Id.Guid});
        // NotBuildable is set and no cost, size or workload is given, so those fields keep their
        // defaults.
        dstManager.AddComponentData(entity, new ConstructionData
        {
            Id = GetComponent<EntityPrefabId>().Id,
            Group = ConstructionDataGroup.Artifacts,
            NotBuildable = true,
            PreviewSpriteAtlasId = previewSpriteAtlasName,
            PreviewSpriteName = previewSprite.SubObjectName
        });
    }
}
