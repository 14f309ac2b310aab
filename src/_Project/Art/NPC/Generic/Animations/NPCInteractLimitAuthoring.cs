/*
 * Gives the converted entity only an empty NPCInteraction.Reserved buffer, without any animation
 * data.
 */
using Unity.Entities;
using UnityEngine;

public class NPCInteractLimitAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
  public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
  {
    dstManager.AddBuffer<NPCInteraction.Reserved>(entity);
  }
}
