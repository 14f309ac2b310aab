/*
 * Exposes a serialized StaticDataId's Guid as the prefab id read during conversion.
 */
using System;

using UnityEngine;

public class EntityPrefabId : MonoBehaviour
{
    [SerializeField] StaticDataId _staticDataId;

    public Guid Id => _staticDataId.Guid;
}
