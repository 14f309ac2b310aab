/*
 * Converts an NPC GameObject into an entity by adding its position, a prefab asset id, empty
 * action, path, inventory and stat buffers, state, stamina, animation and skin data, and a status
 * icon. Only NPCs of the Customer type also get CustomerReaction. The prefab id is the bare file
 * name found through the Addressables resource locators.
 */
using System.IO;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class NPCAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public enum NPCType
    {
        Worker,
        Customer,
        Monster,
        Bot,
    }

    public NPCType npcType;
    /// <summary>
    /// Its runtime key is resolved in Convert to the file name stored as MonoPrefab.AssetId.
    /// </summary>
    public UnityEngine.AddressableAssets.AssetReference monoPrefab;

    public bool useCarrySkin;
    public string defaultAnimation;
    public string defaultSkin;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponent<Translation>(entity);

        // Get the resource path from the Addressables system
        string resourcePath = null;
        // The first locator that resolves the key wins, and the directory and extension are
        // stripped from its first location, so "Assets/NPC/Worker.prefab" becomes "Worker"; if no
        // locator resolves the key, AssetId stays null.
        foreach (var locator in Addressables.ResourceLocators)
        {
            if (locator.Locate(monoPrefab.RuntimeKey, null, out var locations))
            {
                resourcePath = Path.GetFileNameWithoutExtension(locations[0].InternalId);
                break;
            }
        }

        dstManager.AddComponentData(entity, new MonoPrefab
        {
            AssetId = resourcePath
        });

        dstManager.AddComponent<NPC.CurrentActionTarget>(entity);
        dstManager.AddComponent<NPC.Idle>(entity);
        dstManager.AddBuffer<Inventory.InventoryEntities>(entity);

        // Add NPC State and Stats
        dstManager.AddComponentData(entity, new NPC.State
        {
            Name = name
        });
        dstManager.AddComponent<NPC.Stamina>(entity);

        // Add NPC Actions
        dstManager.AddBuffer<NPC.Action>(entity);
        dstManager.AddBuffer<PathNode>(entity);

        dstManager.AddBuffer<Stats.NPCStatModifier>(entity);
        
        // DebugName and NPC.State both take the GameObject's name.
        dstManager.AddComponentData(entity, new DebugName
        {
            Value = name
        });


        // A null or empty default animation falls back to "Idle".
        dstManager.AddComponentData(entity, new AnimationState()
        {
            Animation = string.IsNullOrEmpty(defaultAnimation) ? "Idle" : defaultAnimation
        });
        // A null skin name is stored as an empty string, and the carry-skin setting is copied as
        // is.
        dstManager.AddComponentData(entity, new AnimationSkin
        {
            DefaultSkinName = string.IsNullOrEmpty(defaultSkin) ? "" : defaultSkin,
            UseCarrySkin = useCarrySkin
        });

        dstManager.AddComponent<NPCStatusIcon>(entity);
        // Only the Customer type differs in its components here.
        if (npcType == NPCType.Customer)
        {
            dstManager.AddComponent<CustomerReaction>(entity);
        }
    }
}
