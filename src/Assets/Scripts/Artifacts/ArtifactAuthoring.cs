/*
 * Authoring component whose conversion adds an Artifact component to the entity made from this
 * GameObject.
 */
using System;
using Unity.Entities;
using UnityEngine;

public class ArtifactAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponent<Artifact>(entity);
    }
}
