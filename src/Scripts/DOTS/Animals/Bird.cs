/*
 * Drives each bird entity through a timed state machine: a bird either crosses the scene once
 * (Flyby) or approaches along a curve, lands on a perch, idles, takes off toward an off-screen
 * point and is destroyed when that flight ends. The static helpers on the component create the
 * entity from a prefab, build the curved landing path and test a path against room tiles. Each
 * frame the system reads game time, moves Translation along the stored path, and queues animation
 * events and destruction into a command buffer that is played back once the job has completed.
 * FlightStartTime, FlightEndTime and FlightDuration change meaning from state to state: in Idle,
 * FlightStartTime holds the time to take off.
 */
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;
using Unity.Collections;
using Spine.Unity;

public struct Bird : IComponentData
{
    /// <summary>
    /// A landing bird is created in None, and its first update moves it to Approaching; a flyby
    /// bird is created in Flyby and never leaves that state.
    /// </summary>
    public enum BirdState
    {
        None,
        Flyby,
        Approaching,
        Landing,
        Idle,
        PreTakeoff,
        Takeoff,
        Leaving,
        Done,
    }

    public BirdState State;
    /// <summary>
    /// Room entity found under the landing point when the bird was spawned, or Entity.Null if none
    /// was found.
    /// </summary>
    public Entity Room;

    public float FlightDuration;
    /// <summary>
    /// In Idle this is the scheduled takeoff time. In PreTakeoff, Takeoff and Leaving it is the
    /// moment the exit flight starts to move.
    /// </summary>
    public float FlightStartTime;
    public float FlightEndTime;

    /// <summary>
    /// Once set it is never cleared. It makes an approaching or landing bird turn back, and an idle
    /// bird take off at once.
    /// </summary>
    public bool CancelFlight;

    public int TakeoffDirection;

    /// <summary>
    /// For a landing flight, start is the off-screen spawn point and end is the perch. At takeoff,
    /// start is replaced by the exit point and end stays the perch, so the outgoing states move
    /// from end toward start.
    /// </summary>
    public BezierCurve FlightPath;

    /// <summary>
    /// Works through the default world's EntityManager, so the entity exists as soon as this
    /// returns. It is named after its prefab for debugging, placed at the path start, and gets the
    /// given Bird data and a looping "Fly" animation.
    /// </summary>
    public static Entity Instantiate(Bird bird, bool flyby)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var prefab = EntityPrefabManager.GetPrefab(flyby ? "House_Bird_Flyby" : "House_Bird");
        var entity = entityManager.Instantiate(prefab);

        var prefabName = entityManager.GetComponentData<EntityPrefab>(entity).PrefabName;
        entityManager.SetComponentData<DebugName>(entity, new DebugName() { Value = prefabName });

        var translation = entityManager.GetComponentData<Translation>(entity);
        translation.Value = bird.FlightPath.start;
        entityManager.SetComponentData<Translation>(entity, translation);

        entityManager.AddComponentData<Bird>(entity, bird);
        entityManager.AddComponentData<AnimationState>(entity, new AnimationState()
        {
            Animation = "Fly",
        });
        return entity;
    }

    /// <summary>
    /// The control point sits short of the end on the side the bird comes from, shifted by random
    /// offsets within the configured range. For example, a start x of -40, an end x of 10 and an x
    /// offset of 3 give dir 1 and ctrl.x 7. When start.x equals end.x, dir is 0 and ctrl.x equals
    /// end.x.
    /// </summary>
    public static BezierCurve GetFlightPath(float3 start, float3 end)
    {
        var path = new BezierCurve
        {
            start = start,
            end = end,
        };

        float dir = math.sign(end.x - start.x);

        UnityEngine.Vector2 offsetMin = GameManager.Config.animals.birdWaypointOffsetMin;
        UnityEngine.Vector2 offsetMax = GameManager.Config.animals.birdWaypointOffsetMax;
        path.ctrl = new float3(
            end.x - UnityEngine.Random.Range(offsetMin.x, offsetMax.x) * dir,
            end.y + UnityEngine.Random.Range(offsetMin.y, offsetMax.y),
            0.0f);

        return path;
    }

    /// <summary>
    /// Takes 16 samples at 1-t for t = 0, 0.0625 … 0.9375, so it walks from the end (1.0) back to
    /// 0.0625 and never tests the exact start point. It returns false at the first sample whose
    /// tile holds a room. lerp chooses straight-line sampling over the eased interpolation.
    /// </summary>
    public static bool CheckFlightPath(BezierCurve path, bool lerp, NativeKeyValueArrays<Entity, Room> rooms)
    {
        float t = 0.0f;

        while (t < 1.0f)
        {
            var position = lerp ? path.Lerp(1.0f - t) : path.InterpolateOutQuad(1.0f - t);
            if (House.RoomAtTilePosition(House.WorldToTile(position), rooms) != Entity.Null)
                return false;

            t += 0.0625f;
        }
        return true;
    }
}

[UpdateInGroup(typeof(NPCSystemGroup))]
public partial class BirdBehaviour : SystemBase
{
    /// <summary>
    /// Filled by WithStoreEntityQueryInField below. RequireForUpdate uses it so that the system
    /// only runs while bird entities exist.
    /// </summary>
    private EntityQuery _query;
    private RoomGraph _roomGraphSystem;
    /// <summary>
    /// Lengths of the Spine "Landing" and "Takeoff" animations. They stay zero until
    /// OnGameInitialized has run.
    /// </summary>
    private float _landingDuration;
    private float _takeoffDuration;
    /// <summary>
    /// Lies between 0.2 and about 0.312, which is 0.2 plus the length of a vector of at most (0.05,
    /// 0.1). It scales how fast a flyby bird's vertical wobble changes.
    /// </summary>
    private float _noiseMult;

    Unity.Mathematics.Random _random;

    protected override void OnCreate()
    {
        // The handler unsubscribes itself, so the durations are loaded only once.
        GameManager.Instance.OnInitialized += OnGameInitialized;

        _roomGraphSystem = World.GetExistingSystem<RoomGraph>();

        _random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(1, int.MaxValue));
        _noiseMult = 0.2f + new UnityEngine.Vector2(_random.NextFloat(0.0f, 0.05f), _random.NextFloat(0.0f, 0.1f)).magnitude;

        RequireSingletonForUpdate<GameInitialized>();
        RequireForUpdate(_query);
    }

    private void OnGameInitialized()
    {
        GameManager.Instance.OnInitialized -= OnGameInitialized;

        // WaitForCompletion blocks until the prefab has loaded. Only its skeleton data is used, to
        // read the animation lengths.
        var anim = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<UnityEngine.GameObject>("Assets/Prefabs/Mono/Environment/House_Bird.prefab").WaitForCompletion().GetComponent<SkeletonAnimation>();
        _landingDuration = anim.Skeleton.Data.FindAnimation("Landing").Duration;
        _takeoffDuration = anim.Skeleton.Data.FindAnimation("Takeoff").Duration;
    }

    protected override void OnUpdate()
    {
        float gameTime = GetSingleton<GameTime>().Time;

        // The TempJob arrays are freed by WithDeallocateOnJobCompletion once the job finishes, so
        // they are not disposed here.
        var rooms = _roomGraphSystem.Rooms.GetKeyValueArrays(Allocator.TempJob); // read-only
        var ecb = new EntityCommandBuffer(Allocator.TempJob);

        // Values the lambda needs are copied into locals, because an Entities.ForEach job cannot
        // read fields of the system.
        var noiseMult = _noiseMult;
        var landingDuration = _landingDuration;

        // The job works on its own copy of the generator, so draws made inside it are lost.
        // Drawing a fresh seed from _random every frame keeps results from repeating; the range
        // starts at 1 because a zero seed is not allowed.
        var random = new Unity.Mathematics.Random((uint)_random.NextInt(1, int.MaxValue));
        var minIdle = GameManager.Config.animals.minBirdIdleTime;
        var maxIdle = GameManager.Config.animals.maxBirdIdleTime;
        var preTakeoffDuration = GameManager.Config.animals.birdPreTakeoffDuration;
        // Index 0 is the left exit x and index 1 the right one, each 4 times the largest camera
        // size from x = 0.
        var startX = new float2(-GameManager.Config.camera.cameraSizeMax * 4, GameManager.Config.camera.cameraSizeMax * 4);
        var takeoffSpeed = GameManager.Config.animals.birdSpeed;
        var speedRange = GameManager.Config.animals.birdSpeedRandomRange;
        var takeoffDuration = _takeoffDuration;

        Entities
            .WithName("BirdBehaviour")
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((Entity entity, ref Bird bird, ref Translation translation,
                in AnimationState animationState,
                in AnimationSystemState animationSystemState) =>
            {
                // Fraction of the current flight already flown, capped at 1. For example, a start
                // of 10, a duration of 4 and a game time of 12 give t = 0.5. It is not capped
                // below 0, but it only moves the bird in states whose start time has already
                // passed.
                float t = math.min((gameTime - bird.FlightStartTime) / bird.FlightDuration, 1.0f);

                var position = translation.Value;

                // Cancel flight if it goes out-of-bounds
                if (bird.State != Bird.BirdState.Flyby)
                {
                    // Flyby birds are exempt. Any other bird whose current tile lies inside a room
                    // has its flight cancelled.
                    if (House.RoomAtTilePosition(House.WorldToTile(position), rooms) != Entity.Null)
                    {
                        bird.CancelFlight = true;
                    }

                    if (bird.CancelFlight)
                    {
                        // FlightStartTime is the scheduled takeoff time here, so moving it just
                        // into the past makes the Idle case below start a takeoff in this same
                        // frame.
                        if (bird.State == Bird.BirdState.Idle)
                        {
                            // Skip Leaving state if there is no need to land
                            bird.FlightStartTime = gameTime - 0.01f;
                        }
                        else if (bird.State == Bird.BirdState.Approaching || bird.State == Bird.BirdState.Landing)
                        {
                            // The bird turns back from where it is. Leaving eases from the path
                            // end toward the original spawn point over the original duration, and
                            // the return skips the switch for this frame.
                            bird.FlightPath.end = position;
                            bird.FlightStartTime = gameTime;
                            bird.FlightEndTime = bird.FlightStartTime + bird.FlightDuration;
                            bird.State = Bird.BirdState.Leaving;
                            GameEvent.Create(ecb, new AnimationChange()
                            {
                                Entity = entity,
                                Flags = AnimationUpdateFlags.Animation,
                                Animation = "Fly",
                            });
                            return;
                        }
                    }
                }

                switch (bird.State)
                {
                    case Bird.BirdState.None:
                    {
                        ecb.AddComponent<AnimationState>(entity, new AnimationState()
                        {
                            Animation = "Fly",
                        });
                        // The bird starts moving along its curve from the next update.
                        bird.State = Bird.BirdState.Approaching;
                        break;
                    }
                    case Bird.BirdState.Flyby:
                    {
                        // The break skips the position update for a bird whose destruction has
                        // only been queued.
                        if (gameTime > bird.FlightEndTime)
                        {
                            ecb.DestroyEntity(entity);
                            break;
                        }

                        float3 pos = bird.FlightPath.Lerp(t);
                        // Perlin noise adds a vertical wobble. entity.Index shifts its phase so
                        // that birds flying at the same time do not move in step.
                        pos.y += noise.cnoise(new float2((entity.Index + gameTime) * noiseMult, 0));
                        translation.Value = pos;
                        break;
                    }
                    case Bird.BirdState.Approaching:
                    {
                        translation.Value = bird.FlightPath.Interpolate(t);

                        // The landing animation starts landingDuration seconds before arrival so
                        // that it ends on the perch. With an arrival at 20 and a duration of 0.8,
                        // it starts after 19.2.
                        if (gameTime > bird.FlightEndTime - landingDuration)
                        {
                            bird.State = Bird.BirdState.Landing;
                            GameEvent.Create(ecb, new AnimationChange()
                            {
                                Entity = entity,
                                Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.NoLoop,
                                Animation = "Landing",
                            });
                        }
                        break;
                    }
                    case Bird.BirdState.Landing:
                    {
                        translation.Value = bird.FlightPath.Interpolate(t);

                        if (gameTime > bird.FlightEndTime)
                        {
                            bird.State = Bird.BirdState.Idle;
                            GameEvent.Create(ecb, new AnimationChange()
                            {
                                Entity = entity,
                                Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.NoLoop,
                                Animation = "Idle*",
                            });
                            // FlightStartTime is reused as the takeoff time, a random idle period
                            // from now.
                            bird.FlightStartTime = gameTime + random.NextFloat(minIdle, maxIdle);
                        }
                        break;
                    }
                    case Bird.BirdState.Idle:
                    {
                        if (gameTime > bird.FlightStartTime)
                        {
                            bird.State = Bird.BirdState.PreTakeoff;
                            bird.FlightStartTime = gameTime + preTakeoffDuration;

                            // side is 0 or 1, since the upper bound is exclusive. The exit point
                            // is raised above the perch by sin(angle) times the horizontal
                            // distance: at 30° and a distance of 40 that is 20 units, and the
                            // angle lies between 11.25° and 45°.
                            int side = random.NextInt(0, 2);
                            float angle = random.NextFloat(11.25f * math.TORADIANS, 45.0f * math.TORADIANS);
                            float dx = math.abs(bird.FlightPath.end.x - startX[side]);
                            float offsetY = math.sin(angle) * dx;

                            var pos = new float3(startX[side], bird.FlightPath.end.y + offsetY, 0.0f);
                            var flightPath = new BezierCurve
                            {
                                start = pos,
                                end = bird.FlightPath.end,
                            };

                            // If the flight path is out-of-bounds, try the other side
                            if (!Bird.CheckFlightPath(flightPath, true, rooms))
                            {
                                // The other side is used without being checked again, and it keeps
                                // the offsetY computed for the first side.
                                pos = new float3(startX[1 - side], bird.FlightPath.end.y + offsetY, 0.0f);
                                flightPath = new BezierCurve
                                {
                                    start = pos,
                                    end = bird.FlightPath.end,
                                };
                            }
                            bird.FlightPath = flightPath;

                            var speed = takeoffSpeed + random.NextFloat(-speedRange, speedRange);
                            // The duration is the straight-line distance divided by a speed
                            // randomised by up to ±speedRange.
                            bird.FlightDuration = math.distance(bird.FlightPath.start, bird.FlightPath.end) / speed;
                            bird.FlightEndTime = bird.FlightStartTime + bird.FlightDuration;

                            // The sprite is mirrored when the exit point lies left of the bird.
                            // "Takeoff" plays first and then "Fly".
                            GameEvent.Create(ecb, new AnimationChange()
                            {
                                Entity = entity,
                                Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.ForceUpdate,
                                HorizontalFlip = pos.x < translation.Value.x,
                                StartAnimation = "Takeoff",
                                Animation = "Fly",
                            });
                        }
                        else if (animationSystemState.IsComplete)
                        {
                            // Each time the non-looping idle animation ends, it is started again,
                            // keeping the current flip.
                            GameEvent.Create(ecb, new AnimationChange()
                            {
                                Entity = entity,
                                Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.ForceUpdate | AnimationUpdateFlags.NoLoop,
                                HorizontalFlip = animationState.HorizontalFlip,
                                Animation = "Idle*",
                            });
                        }
                        break;
                    }
                    case Bird.BirdState.PreTakeoff:
                    {
                        if (gameTime > bird.FlightStartTime)
                        {
                            bird.State = Bird.BirdState.Takeoff;
                        }
                        break;
                    }
                    case Bird.BirdState.Takeoff:
                    {
                        position.x = Easing.InSine(t, bird.FlightPath.end.x, bird.FlightPath.start.x);
                        position.y = Easing.InSine(t, bird.FlightPath.end.y, bird.FlightPath.start.y);
                        translation.Value = position;

                        // Only Leaving destroys the bird at FlightEndTime, so Takeoff must hand
                        // over to it. Both states move the bird in the same way.
                        if (gameTime > bird.FlightStartTime + preTakeoffDuration + takeoffDuration)
                        {
                            bird.State = Bird.BirdState.Leaving;
                        }
                        break;
                    }
                    case Bird.BirdState.Leaving:
                    {
                        position.x = Easing.InSine(t, bird.FlightPath.end.x, bird.FlightPath.start.x);
                        position.y = Easing.InSine(t, bird.FlightPath.end.y, bird.FlightPath.start.y);
                        translation.Value = position;

                        if (gameTime > bird.FlightEndTime)
                        {
                            ecb.DestroyEntity(entity);
                        }
                        break;
                    }
                }
            })
            .WithReadOnly(rooms)
            .WithDeallocateOnJobCompletion(rooms)
            .WithBurst()
            .Schedule();
        // The job has to finish before the command buffer can be played back and disposed on the
        // main thread in this frame.
        CompleteDependency();

        ecb.Playback(EntityManager);
        ecb.Dispose();
    }
}
