/*
 * Gives a hub entity its bot count and an empty active-bot buffer, which InitializeDeliveryBotHub
 * later fills with spawned bots.
 */
using Unity.Entities;
using UnityEngine;

public class DeliveryBotHubAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public int numBots;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponentData(entity, new DeliveryBotHub
        {
            NumBots = numBots
        });
        dstManager.AddBuffer<DeliveryBotHub.ActiveBot>(entity);
    }
}
