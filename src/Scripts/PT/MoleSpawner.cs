/*
 * Spawns one mole at a time at random intervals, placing it in a random column somewhere below any
 * room found there. The spawn schedule lives in the AnimalState singleton. The system runs before
 * MoleBehaviour, so a mole created by the immediate EntityManager call in Mole.Instantiate is
 * handled in the same frame.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateBefore(typeof(MoleBehaviour))]
[UpdateInGroup(typeof(NPCSystemGroup))]
public class MoleSpawner : SystemBase
{
    EntityQuery _moleQuery;
    RoomGraph _roomGraphSystem;

    protected override void OnCreate()
    {
        // We shouldn't render any NPCs until the game has started
        RequireSingletonForUpdate<GameInitialized>();

        _roomGraphSystem = World.GetExistingSystem<RoomGraph>();
        _moleQuery = GetEntityQuery(ComponentType.ReadOnly(typeof(Mole)));
    }

    protected override void OnUpdate()
    {
        if(!GameManager.IsGameRunning ||
            _moleQuery.CalculateEntityCount() >= GameManager.Config.animals.maxMoles)
        {
            return;
        }

        var gameTime = GetSingleton<GameTime>().Time;
        var cfgAnimals = GameManager.Config.animals;
        var animalState = GetSingleton<AnimalState>();

        // A NextMoleSpawnTime of zero means nothing is scheduled yet, so the first pass only
        // schedules a spawn and returns.
        if(animalState.NextMoleSpawnTime == 0)
        {
            animalState.NextMoleSpawnTime = gameTime + UnityEngine.Random.Range(cfgAnimals.minMoleSpawnInterval, cfgAnimals.maxMoleSpawnInterval);
            SetSingleton(animalState);
            return;
        }
        else if(gameTime < animalState.NextMoleSpawnTime)
        {
            return;
        }

        var bounds = GameManager.HouseSceneManager.Scene.constructionBounds;
        // The integer Range excludes bounds.max.x.
        var tileX = UnityEngine.Random.Range(bounds.min.x, bounds.max.x);

        float tileY = -2;

        var roomEntity = House.FindClosestRoomY(tileX, false, _roomGraphSystem.Rooms, out var _);

        // This early return does not reschedule the spawn, so the attempt is retried on the next
        // update.
        if(roomEntity != Entity.Null && !HasComponent<Room>(roomEntity))
        {
            return;
        }
        
        if(roomEntity != Entity.Null)
        {
            var room = GetComponent<Room>(roomEntity);
            // For example, a room with min y 0 gives min(-1, -2) = -2, and one with min y -5 gives
            // -6. This keeps the mole at least one tile below the room.
            tileY = math.min(room.Bounds.min.y - 1, -2);
        }

        // If there is no depth left between the construction floor and tileY, nothing spawns, and
        // the unchanged schedule means it retries every frame.
        if(tileY <= bounds.min.y)
        {
            return;
        }
        
        // Adding 0.5 centres the mole in its tile. For example, with bounds.min.y -10 and tileY
        // -2, the float Range picks y between -10 and -2.
        _ = Mole.Instantiate(new float3(tileX + 0.5f, UnityEngine.Random.Range(bounds.min.y, tileY), 0));

        animalState.LastMoleSpawnTime = gameTime;
        animalState.NextMoleSpawnTime = gameTime + UnityEngine.Random.Range(cfgAnimals.minMoleSpawnInterval, cfgAnimals.maxMoleSpawnInterval);
        SetSingleton(animalState);
    }
}
