/*
 * Keeps a static list of appearance variants for each prefab Guid and writes a chosen one into an
 * entity's ConstructionData, MonoPrefab and AnimationAnchor through the default world's
 * EntityManager. An unknown Guid gives a null list and zero variants.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;

// Keeps the appearance variants of each entity prefab (registered at conversion) and puts one on an entity.
public static class PrefabVariantManager
{
    private static readonly Dictionary<Guid, List<MonoPrefabVariantEntry>> _variants = new Dictionary<Guid, List<MonoPrefabVariantEntry>>();

    public static void RegisterVariants(Guid prefabId, List<MonoPrefabVariantEntry> variants)
    {
        // The caller's list object itself is kept, not a copy, and registering the same id again
        // replaces the earlier list.
        _variants[prefabId] = variants;
    }

    public static List<MonoPrefabVariantEntry> GetVariants(Guid prefabId)
    {
        return _variants.TryGetValue(prefabId, out var variants) ? variants : null;
    }

    public static int NumVariants(Guid prefabId)
    {
        var variants = GetVariants(prefabId);
        return variants == null ? 0 : variants.Count;
    }

    public static void CopyVariantData(ref ConstructionData data, int variantIndex)
    {
        var variants = GetVariants(data.Id);
        // An unknown prefab or an out-of-range index leaves data untouched; with 3 variants, an
        // index of 3 or -1 returns at once.
        if (variants == null || variantIndex < 0 || variantIndex >= variants.Count)
            return;
        var variant = variants[variantIndex];
        data.VariantId = variant.variantId.Guid;
        if (variant.previewSprite != null)
            data.PreviewSpriteName = variant.previewSprite.SubObjectName;
    }

    public static void ApplyVariant(Entity entity, Guid prefabId, Guid variantId)
    {
        var variants = GetVariants(prefabId);
        if (variants == null)
            return;
        // If no entry has this variant Guid, the entity is left unchanged.
        var variant = variants.Find(v => v.variantId.Guid == variantId);
        if (variant != null)
            ApplyVariant(entity, variant);
    }

    public static void ApplyVariant(Entity entity, MonoPrefabVariantEntry variant)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var data = manager.GetComponentData<ConstructionData>(entity);
        var variants = GetVariants(data.Id);
        // The index is looked up in the list for the entity's own ConstructionData.Id; if the
        // variant is not in it, IndexOf gives -1 and nothing is copied, but VariantId is still set
        // below.
        if (variants != null)
            CopyVariantData(ref data, variants.IndexOf(variant));
        data.VariantId = variant.variantId.Guid;
        manager.SetComponentData(entity, data);

        if (manager.HasComponent<MonoPrefab>(entity))
        {
            var monoPrefab = manager.GetComponentData<MonoPrefab>(entity);
            monoPrefab.AssetId = variant.prefabId;
            monoPrefab.VariantId = variant.variantId.Guid;
            manager.SetComponentData(entity, monoPrefab);
        }

        // Offsets are written only for animated variants on entities that already have
        // AnimationAnchor, and all three are replaced together.
        if (variant.useAnimations && manager.HasComponent<AnimationAnchor>(entity))
        {
            manager.SetComponentData(entity, new AnimationAnchor
            {
                AnchorOffset = variant.animationAnchorOffset,
                Anchor1Offset = variant.animationAnchor1Offset,
                Anchor2Offset = variant.animationAnchor2Offset
            });
        }
    }
}
