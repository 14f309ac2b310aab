/*
 * Bakes a list of inspector stat modifiers onto the converted entity, sorting each entry into one
 * of three dynamic buffers: global room-content modifiers, timed NPC modifiers, or local
 * room-content modifiers. Each buffer is added only when the first entry of its kind appears, so
 * an empty or single-kind list leaves the other buffer types off the entity.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

#region StatModifierAuthoring
public class StatModifierAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    [HelpBox("IsGlobal currently only works with Appeal, MoveSpeed, NumCustomersAdditionalBaseline, NumCustomers and MoodChange",
        HelpBoxMessageType.Warning)]
    public ModifierEntry[] modifiers;

    /// <summary>
    /// Inspector row whose fields are read according to the branch Convert picks, so PrefabFilter
    /// and OnlyAdjacentContent are ignored for global entries and BaseRecipe and Category for local
    /// ones.
    /// </summary>
    [Serializable]
    public class ModifierEntry
    {
        public StatType Stat;
        public float Value;
        public bool IsGlobal;
        public bool IsStackable;
        [Tooltip("Only currently used for crew quarters mood boosts")]
        public bool NPCMod;
        [Tooltip("Only apply this stat to instances of this prefab")]
        public AssetReference PrefabFilter;
        public RecipeAsset BaseRecipe;
        public PotionCategory Category;
        public bool OnlyAdjacentContent;
        
        [Tooltip("Only for NPC mods")]
        public float DurationHours;

        [Tooltip("Only for NPC mods")]
        public string SourceName;
    }

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        // Default buffers report IsCreated as false, which is what triggers the lazy AddBuffer
        // calls below.
        DynamicBuffer<RoomContent.StatModifier> statModifierBuffer = default;
        DynamicBuffer<RoomContent.GlobalStatModifier> globalStatModifierBuffer = default;
        DynamicBuffer<Stats.NPCStatModifier> npcStatModifierBuffer = default;

        for (var i = 0; i < modifiers.Length; i++)
        {
            var modifier = modifiers[i];

            // IsGlobal is checked first, so an entry flagged both global and NPCMod only lands in
            // the global buffer.
            if (modifier.IsGlobal)
            {
                if (!globalStatModifierBuffer.IsCreated)
                {
                    globalStatModifierBuffer = dstManager.AddBuffer<RoomContent.GlobalStatModifier>(entity);
                }

                // With no BaseRecipe assigned, the stored recipe id stays Guid.Empty.
                var recipeId = Guid.Empty;
                if (modifier.BaseRecipe != null)
                {
                    var typedGuid = modifier.BaseRecipe.Id;
                    recipeId = typedGuid.Guid;
                }
                
                globalStatModifierBuffer.Add(new RoomContent.GlobalStatModifier
                {
                    Stat = modifier.Stat,
                    Value = modifier.Value,
                    IsStackable = modifier.IsStackable,
                    BaseRecipeId = recipeId,
                    Category = modifier.Category
                });
            }
            else if (modifier.NPCMod)
            {
                if (!npcStatModifierBuffer.IsCreated)
                {
                    npcStatModifierBuffer = dstManager.AddBuffer<Stats.NPCStatModifier>(entity);
                }
                    
                // EndTime turns DurationHours into seconds; with 60 seconds per game hour, a
                // 2-hour boost gives 120.
                npcStatModifierBuffer.Add(new Stats.NPCStatModifier
                {
                    Type = modifier.Stat,
                    Value = modifier.Value,
                    EndTime = modifier.DurationHours * GameManager.Config.time.secondsPerGameHour,
                    SourceName = modifier.SourceName
                });
            }
            else
            {
                if (!statModifierBuffer.IsCreated)
                {
                    statModifierBuffer = dstManager.AddBuffer<RoomContent.StatModifier>(entity);
                }

                Guid prefabFilter = Guid.Empty;

                // The referenced prefab is loaded synchronously with WaitForCompletion, its
                // EntityPrefabId read, then the loaded asset released; an invalid key leaves the
                // filter as Guid.Empty.
                if (modifier.PrefabFilter.RuntimeKeyIsValid())
                {
                    var handle = Addressables.LoadAssetAsync<GameObject>(modifier.PrefabFilter);
                    var obj = handle.WaitForCompletion();
                    
                    prefabFilter = obj.GetComponent<EntityPrefabId>().Id;
                    
                    Addressables.Release(obj);
                }

                statModifierBuffer.Add(new RoomContent.StatModifier
                {
                    Stat = modifier.Stat,
                    Value = modifier.Value,
                    IsStackable = modifier.IsStackable,
                    PrefabFilter = prefabFilter,
                    OnlyAdjacent = modifier.OnlyAdjacentContent,
                });
            }
        }
    }
}
#endregion
