/*
 * Tags the converted entity as both an artifact and a Moonlight City spirit, with no data set on
 * either component.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.Serialization;

public class MoonlightCitySpiritAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponent<Artifact>(entity);
        dstManager.AddComponent<MoonlightCitySpirit>(entity);
    }
}
