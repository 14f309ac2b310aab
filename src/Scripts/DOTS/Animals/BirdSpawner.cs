/*
 * Spawns at most one bird per update, running before the bird behaviour, while fewer than maxBirds
 * exist and the spawn time stored in the AnimalState singleton has passed. A spawn is either a
 * flyby between the two off-screen points, or a landing bird aimed at the roof found under a
 * random x within the construction bounds, whose curved approach is checked against room tiles
 * from one side and then the other. Every successful spawn records the time and schedules the next
 * one.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections;
using UnityEngine;

[UpdateInGroup(typeof(NPCSystemGroup))]
[UpdateBefore(typeof(BirdBehaviour))]
public partial class BirdSpawner : SystemBase
{
    private EntityQuery _birdQuery;
    private RoomGraph _roomGraphSystem;

    protected override void OnCreate()
    {
        RequireSingletonForUpdate<GameInitialized>();

        _roomGraphSystem = World.GetExistingSystem<RoomGraph>();

        _birdQuery = GetEntityQuery(ComponentType.ReadOnly<Bird>());
    }

    protected override void OnUpdate()
    {
        if (_birdQuery.CalculateEntityCount() >= GameManager.Config.animals.maxBirds)
            return;

        float gameTime = GetSingleton<GameTime>().Time;

        var config = GameManager.Config.animals;
        var animalState = GetSingleton<AnimalState>();
        // Zero means nothing is scheduled yet, so the first eligible update only picks a spawn
        // time.
        if (animalState.NextBirdSpawnTime == 0.0f)
        {
            animalState.NextBirdSpawnTime = gameTime + UnityEngine.Random.Range(config.minBirdSpawnInterval, config.maxBirdSpawnInterval);
            SetSingleton<AnimalState>(animalState);
            return;
        }

        if (gameTime < animalState.NextBirdSpawnTime)
            return;

        // Bird spawn points on the left and right
        var cameraConfig = GameManager.Config.camera;
        var worldBounds = GameManager.HouseSceneManager.Scene.cameraWorldBounds;
        // Index 0 is left of the camera bounds and index 1 right of them, each pushed out by 4
        // times the largest camera size.
        var startX = new float[] { worldBounds.min.x - cameraConfig.cameraSizeMax * 4, worldBounds.max.x + cameraConfig.cameraSizeMax * 4 };

        var bounds = GameManager.HouseSceneManager.Scene.constructionBounds;
        int side = UnityEngine.Random.Range(0, 2);

        if (UnityEngine.Random.value < GameManager.Config.animals.birdFlyByChance)
        {
            // The bird enters at a height between 10 and 8 above the top of the construction
            // bounds, and leaves on the opposite side within 4 units of that height.
            float3 start = new float3(startX[side], UnityEngine.Random.Range(10f, bounds.yMax + 8f), 0.0f);
            float3 end = new float3(startX[1 - side], start.y + UnityEngine.Random.Range(-4f, 4f), 0.0f);
            var speed = config.birdSpeed + UnityEngine.Random.Range(-config.birdSpeedRandomRange, config.birdSpeedRandomRange);
            var flightDuration = math.distance(start, end) / speed;
            var flightPath = new BezierCurve
            {
                start = start,
                end = end,
            };

            Bird.Instantiate(new Bird()
            {
                State = Bird.BirdState.Flyby,
                FlightStartTime = gameTime,
                FlightEndTime = gameTime + flightDuration,
                FlightDuration = flightDuration,
                FlightPath = flightPath,
            }, true);
        }
        else
        {
            var rooms = _roomGraphSystem.Rooms.GetKeyValueArrays(Allocator.Temp); // read-only
            // The integer overload is used, so the upper bound is exclusive and seedX is a tile
            // column from min.x to max.x - 1.
            int seedX = UnityEngine.Random.Range(bounds.min.x, bounds.max.x);
            var room = House.FindClosestRoomY(seedX, true, _roomGraphSystem.Rooms, out int seedY);

            float3 end;
            // With a finished room and a non-negative seedY, the bird perches at the centre of
            // that column, one tile above seedY, raised by the ceiling offset of the tile below.
            // In any other case it lands at y = 0.
            if (room != Entity.Null && !HasComponent<UnderConstruction>(room) && seedY >= 0)
            {
                end = new float3(seedX + 0.5f, seedY + 1, 0.0f);
                end.y += GameManager.ExteriorWallManager.GetCeilingOffset(new Vector3Int(Mathf.FloorToInt(end.x), Mathf.FloorToInt(end.y) - 1));
            }
            else
            {
                end = new float3(seedX + 0.5f, 0, 0.0f);
            }

            // The start is higher than the perch by sin(angle) times the horizontal distance, with
            // the angle between 0° and 30°. At 30° and a distance of 50 it is 25 units higher.
            float angle = UnityEngine.Random.Range(0.0f, 30.0f * math.TORADIANS);
            float dx = math.abs(end.x - startX[side]);
            float offsetY = math.sin(angle) * dx;

            var start = new float3(startX[side], end.y + offsetY, 0.0f);
            var flightPath = Bird.GetFlightPath(start, end);

            // If the flight path is out-of-bounds, try the other side
            if (!Bird.CheckFlightPath(flightPath, false, rooms))
            {
                start = new float3(startX[1 - side], end.y + offsetY, 0.0f);
                flightPath = Bird.GetFlightPath(start, end);

                // If there is still no valid path, skip the spawn
                if (!Bird.CheckFlightPath(flightPath, false, rooms))
                    return;
            }

            var speed = config.birdSpeed + UnityEngine.Random.Range(-config.birdSpeedRandomRange, config.birdSpeedRandomRange);
            var flightDuration = math.distance(start, end) / speed;

            // State is left at its default None, which the behaviour turns into Approaching.
            Bird.Instantiate(new Bird()
            {
                Room = room,
                FlightStartTime = gameTime,
                FlightEndTime = gameTime + flightDuration,
                FlightDuration = flightDuration,
                FlightPath = flightPath,
            }, false);
        }

        animalState.LastBirdSpawnTime = gameTime;
        animalState.NextBirdSpawnTime = gameTime + UnityEngine.Random.Range(config.minBirdSpawnInterval, config.maxBirdSpawnInterval);
        SetSingleton<AnimalState>(animalState);
    }
}
