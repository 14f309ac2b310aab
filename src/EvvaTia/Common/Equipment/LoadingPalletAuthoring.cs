/*
 * Marks a converted entity as a loading pallet and gives it an empty buffer of connected machines,
 * which the pallet systems iterate to move items.
 */
using Spine.Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.ResourceLocations;
using Unity.Collections;
using Unity.Entities;

public class LoadingPalletAuthoring: MonoBehaviour, IConvertGameObjectToEntity
{
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponent<LoadingPallet>(entity);
        
        dstManager.AddComponent<HasMachineConnections>(entity);
        dstManager.AddBuffer<ConnectedMachine>(entity);
    }
}
