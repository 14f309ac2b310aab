/*
 * Adds one ShopCabinetModifiers component to the converted entity, copying the three inspector
 * fields; priceMultiplier defaults to 1 and the other two to false and zero.
 */
using Unity.Entities;
using UnityEngine;

public class ShopCabinetModifiersAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public float priceMultiplier = 1f;
    public bool alwaysCheckCabinet;
    public float premiumPotionAppealBonus;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponentData(entity, new Storage.ShopCabinetModifiers
        {
            PriceMultiplier = priceMultiplier,
            AlwaysCheckCabinet = alwaysCheckCabinet,
            PremiumPotionAppealBonus = premiumPotionAppealBonus
        });
    }
}
