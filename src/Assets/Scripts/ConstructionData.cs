/*
 * Describes a buildable item as an ECS component: ids for the item and its variant, its group and
 * content type, the room types it allows, cost, grid size, preview sprite and offsets, placement
 * flags, a research unlock id, workload and build level.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Properties;
using UnityEngine;

public struct ConstructionData : IComponentData
{
    [DontCreateProperty]
    public Guid Id;
    [DontCreateProperty]
    public Guid VariantId;
    public ConstructionDataGroup Group;
    public RoomContentType ContentType;
    public RoomType AllowedRoomTypes;
    public int Cost;
    public Vector2Int Size;
    [DontCreateProperty]
    public FixedString128 PreviewSpriteAtlasId;
    [DontCreateProperty]
    public FixedString128 PreviewSpriteName;
    public float2 PreviewOffset;
    public float2 PlacementOffset;
    public bool WallPlacementAllowed;
    public bool InstantBuild;
    public Guid ResearchUnlockId;
    public int Workload;
    public int BuildLevel;
    public bool NotBuildable;
}

/// <summary>
/// Groups for buildable items; None (0) is the value of an unset struct.
/// </summary>
public enum ConstructionDataGroup
{
    None = 0,
    Production = 1,
    Shop = 2,
    Decor = 3,
    Office = 4,
    CrewQuarters = 5,
    Research = 6,
    Artifacts = 7,
    Room = 8,
    ProductionUtility = 9,
    ProcessingEquipment = 10,
}
