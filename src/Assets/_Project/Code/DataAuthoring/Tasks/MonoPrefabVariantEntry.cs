using System;
using Unity.Mathematics;
using UnityEngine.AddressableAssets;

// One appearance variant of a room content prefab: another mono prefab (and preview sprite) under the same entity prefab.
[Serializable]
public class MonoPrefabVariantEntry
{
    public StaticDataId variantId;
    public AssetReference monoPrefab;
    public AssetReferenceSprite previewSprite;
    public bool useAnimations;
    public bool updateSprite;

    // filled in at conversion
    public string prefabId;
    public float3 animationAnchorOffset;
    public float3 animationAnchor1Offset;
    public float3 animationAnchor2Offset;
}
