/*
 * Marks a converted entity with HasMachineConnections and gives it an empty ConnectedMachine
 * buffer for UpdateMachineConnections to fill.
 */
using Unity.Entities;
using UnityEngine;
using Unity.Transforms;

public class MachineConnectionsAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponent<HasMachineConnections>(entity);
        dstManager.AddBuffer<ConnectedMachine>(entity);
    }
}
