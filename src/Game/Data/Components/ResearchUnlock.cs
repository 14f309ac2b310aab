/*
 * Plain struct, not an ECS component, whose managed string and array fields describe what a
 * research unlocks: prefab ids, custom icon and description keys, and an ingredient group id.
 */
using System;
using System.Xml.Serialization;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct ResearchUnlock
{
    public Guid EntityPrefabId;
    public string CustomIconAtlasId;
    public string CustomIconName;
    public string CustomDescriptionKey;
    public bool HidePrefabName;
    public Guid[] EntityPrefabIds;
    public Guid IngredientGroupId;
}
