/*
 * Defines the room component a scene entity carries, with tag components and per-room worker
 * buffers, and static helpers that work on rooms through the default world's EntityManager.
 * CreateRoom builds a room entity with the component and buffers that AddContent and
 * CalculateAppealBonus later read. AddContent registers content entities in the room's content
 * buffer, sets the room's type from the first content that implies one, and gives each content a
 * RoomContent link back to the room. The remaining helpers derive room type, visit cost, appeal,
 * width limits and size bonuses from the room's fields, configuration and research state.
 */
using System;
using BovineLabs.Event.Systems;
using BovineLabs.Event.Containers;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections;
using Unity.Properties;
using UnityEngine;

public struct Room : IComponentData
{
    /// <summary>
    /// Empty tag components; they carry no data and mark a room entity by their presence alone.
    /// </summary>
    public struct Added : IComponentData
    {
    }

    public struct Moved : IComponentData
    {
    }

    public struct Removed : IComponentData
    {
    }

    public struct AssignedWorker : IBufferElementData
    {
        public Entity Worker;
    }

    public struct RestingWorker : IBufferElementData
    {
        public Entity Worker;
        public Entity Bedroom;
    }

    public RoomType Type;
    public bool     IsStaircase;

    [DontCreateProperty]
    public FixedString64 NameKey;

    [DontCreateProperty]
    public FixedString64 BaseStyleId;

    [DontCreateProperty]
    public FixedString64 RoomLookId;

    [DontCreateProperty]
    public FixedString64 FloorStyleId;

    [DontCreateProperty]
    public FixedString64 CeilingStyleId;

    [DontCreateProperty]
    public FixedString64 WallStyleId;

    [DontCreateProperty]
    public FixedString64 BackgroundId;

    public BoundsInt Bounds;
    public Vector2Int MinSize;
    public Vector2Int MaxSize;
    public bool AllowCustomers;
    
    public Entity           ProductionLine;
        
    
    
    public float            Rating;
    public float            StaminaModifier;

    
    /// <summary>
    /// True only when the lowest tile row is -2 or below; a room whose yMin is -1 or 0 counts as
    /// above ground.
    /// </summary>
    public bool IsUnderground()
    {
        return Bounds.yMin < -1;
    }

    /// <summary>
    /// Width minus one minus Rating, clamped at zero, then truncated by the int cast: a 6-wide room
    /// rated 2.5 gives 6 - 1 - 2.5 = 2.5, returned as 2, while a 3-wide room rated 4 gives -2,
    /// clamped to 0.
    /// </summary>
    public int GetCustomerVisitCost()
    {
        return (int)math.max(Bounds.size.x - 1 - Rating, 0);
    }

    /// <summary>
    /// Starts from the room's Appeal modifier over its content buffer, then subtracts the
    /// Unmannerly modifier of each worker from the AssignOrders worker query whose current room is
    /// this one. The room needs a RoomContentEntry buffer, as CreateRoom provides, and both systems
    /// must exist in the default world.
    /// </summary>
    static public float CalculateAppealBonus(Entity roomEntity)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        float result = 0;

        DynamicBuffer<RoomContentEntry> contents = entityManager.GetBuffer<RoomContentEntry>(roomEntity);
        RecalculateRoomStats.LookupData  lookup  = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RecalculateRoomStats>()
                                                          .GetStatLookupData();
        result += Stats.GetModifier(lookup, contents, StatType.Appeal);

        // Check the workers in the room which may have traits that affect the room 
        EntityQuery      workersQuery   = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        // Both arrays come from the same query, so index i refers to the same worker in each; both
        // are disposed before returning.
        NativeArray<Entity>    workerEntities = workersQuery.ToEntityArray(Allocator.TempJob);
        NativeArray<NPC.State> workerStates  = workersQuery.ToComponentDataArray<NPC.State>(Allocator.TempJob);

        for (int i = 0; i < workerEntities.Length; i++)
                {
                    if (workerStates[i].CurrentRoom == roomEntity)
                    {
                        DynamicBuffer<WorkerTraitEntry> workerTraits       = entityManager.GetBuffer<WorkerTraitEntry>(workerEntities[i]);
                        float                           modifierValue;
                        float                           secondaryValue;
                        if (WorkerTraits.GetValues(in workerTraits, WorkerTrait.Unmannerly, out modifierValue, out secondaryValue))
                        {                            
                            result -= modifierValue;
                        }
                    }
                } 
        
        workerEntities.Dispose();

        workerStates.Dispose();
            
        return result;
    }


    /// <summary>
    /// Adds the passed Room value, the RoomUpdated tag and empty edge, content, assigned-worker and
    /// resting-worker buffers, so later lookups of these buffers by type find them.
    /// </summary>
    static public Entity CreateRoom(Room room)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        Entity roomEntity = entityManager.CreateEntity();
        
        entityManager.AddComponentData(roomEntity, room);
        entityManager.AddComponentData(roomEntity, new DebugName() {Value = "Room"});
        entityManager.AddComponent<RoomUpdated>(roomEntity);
        entityManager.AddBuffer<RoomGraphEdge>(roomEntity);
        entityManager.AddBuffer<RoomContentEntry>(roomEntity);
        entityManager.AddBuffer<AssignedWorker>(roomEntity);
        entityManager.AddBuffer<RestingWorker>(roomEntity);
        
        return roomEntity;
    }

    /// <summary>
    /// ConstructionData is read before the null-room check, so the content entity needs it even on
    /// that path, where it only supplies the name for the error log and nothing is changed.
    /// </summary>
    static public void AddContent(EntityManager manager, Entity roomEntity, Entity contentEntity, Vector3 tilePosition, RoomContentType contentType = RoomContentType.None)
    {
        Debug.Log($"*** ADDCONTENT {roomEntity} {contentEntity} {contentType}");
        ConstructionData constructionData = manager.GetComponentData<ConstructionData>(contentEntity);

        if (roomEntity != Entity.Null)
        {
            Room       room     = manager.GetComponentData<Room>(roomEntity);
            DynamicBuffer<RoomContentEntry> contents = manager.GetBuffer<RoomContentEntry>(roomEntity);

            // Adding the same content entity twice keeps a single entry, though the rest of the
            // method still runs.
            bool match = false;
            
            foreach (RoomContentEntry contentEntry in contents)
            {
                if (contentEntry.Value == contentEntity)
                {
                    match = true;
                    break;
                }
            }

            if (!match)
            {
                contents.Add(new RoomContentEntry() {ContentType = contentType, Value = contentEntity});
            }

            // The type is set only while it is still None, so the first content that maps to a
            // type decides it and later contents never change it.
            if (room.Type == RoomType.None)
            {
                room.Type = GetRoomType(contentType);
                int id    = 0;
                // A type found here also gives the room a fresh PrefabInstanceId for that type,
                // replacing any id already present.
                if (room.Type != RoomType.None)
                {
                    id = EntityPrefabManager.GetNextInstanceId(room.Type);
                    
                    if (manager.HasComponent<PrefabInstanceId>(roomEntity))
                    {
                        manager.SetComponentData(roomEntity, new PrefabInstanceId() {Id = id});
                    }
                    else
                    {
                        manager.AddComponentData(roomEntity, new PrefabInstanceId() {Id = id});
                    }
                }
                // Written back whenever the type was None on entry, even if it stays None;
                // RoomGraph.State is removed in that same case only.
                manager.SetComponentData(roomEntity, room);

                manager.RemoveComponent<RoomGraph.State>(roomEntity);
            }
        }
        else
        {
            Debug.LogError("Room null in AddContent: " + constructionData.PreviewSpriteName);

            return;
        }
        
        // Bounds are centred half the content's size from its tile corner: tilePosition (10,0,0)
        // with size (2,3) gives centre (11,1.5,0) and size (2,3,1).
        manager.AddComponentData(contentEntity,
                             new RoomContent()
                             {
                                 Room = roomEntity,
                                 WorldBounds =
                                     new Bounds(tilePosition + new Vector3(constructionData.Size.x / 2f, constructionData.Size.y / 2f),
                                                new Vector3(constructionData.Size.x, constructionData.Size.y, 1))
                             });
    }

    /// <summary>
    /// Returns the first non-None type in buffer order; an empty buffer, or one with no typed
    /// content, gives None.
    /// </summary>
    public static RoomType GetRoomType(in DynamicBuffer<RoomContentEntry> contents)
    {
        foreach (RoomContentEntry contentEntry in contents)
        {
            RoomType type = GetRoomType(contentEntry.ContentType);
            if (type != RoomType.None)
                return type;
        }
        return RoomType.None;
    }

    /// <summary>
    /// The bit tests run before the switch, so any value carrying an Equipment, PlantHarvesting or
    /// MushroomHarvesting bit returns Production there; the switch matches exact values only, so
    /// other combined flags fall through to None.
    /// </summary>
    public static RoomType GetRoomType(RoomContentType contentType)
    {
        if ((contentType & RoomContentType.Equipment) != 0 || (contentType & RoomContentType.PlantHarvesting) != 0 || (contentType & RoomContentType.MushroomHarvesting) != 0)
        {
            return RoomType.Production;
        }
        
        switch (contentType)
        {
            case RoomContentType.PlantHarvesting:
                return RoomType.Arboretum;
            case RoomContentType.MushroomHarvesting:
                return RoomType.Dungeon;
            case RoomContentType.Shop:
            case RoomContentType.ShopCabinet:
            case RoomContentType.ShopAttraction:
                return RoomType.Shop;
            case RoomContentType.CrewQuarters:
                return RoomType.CrewQuarters;
            case RoomContentType.Alchemy:
                return RoomType.AlchemyLab;
            case RoomContentType.Marketing:
                return RoomType.Marketing;
            case RoomContentType.Sales:
                return RoomType.Sales;
            case RoomContentType.Equipment:
            {
                return RoomType.Production;
            }
        }
        return RoomType.None;
    }
    public static int GetMaxRoomWidth()
    {
        // Whether the research item AdvancedConstruction is unlocked decides which of the two
        // configured width limits applies.
        Database.ResearchItem record = Database.GetItem<Database.ResearchItem>("AdvancedConstruction");

        if (!GameManager.Research.IsItemUnlocked(record.Id))
        {
            return GameManager.Config.construction.maxRoomWidth;
        }
        else
        {
            return GameManager.Config.construction.maxRoomWidthWithResearch;
        }
    }
    
    /// <summary>
    /// Walks the tiers from last to first, taking each tier's bonus while width is at most its
    /// maxWidth and stopping at the first tier it exceeds. With maxWidth 4, 8, 12 and bonuses 3, 2,
    /// 1, width 6 takes 1, then 2, then stops at 4, giving 2; width 13 stops at once and gives 0,
    /// as does an empty array.
    /// </summary>
    public static int GetRoomSizeBonus(int width)
    {
        var modifiers = GameManager.Config.construction.roomSizeModifiers;
        var size = 0;
        for (int i = modifiers.Length - 1; i >= 0; --i)
        {
            if (width > modifiers[i].maxWidth)
            {
                break;   
            }

            size = modifiers[i].roomRatingBonus;
        }
        return size;
    }
}
