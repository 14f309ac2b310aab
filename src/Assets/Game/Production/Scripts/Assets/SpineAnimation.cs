/*
 * Drives Spine skeleton animation for ECS entities that are backed by spawned GameObjects.
 * Requests arrive as AnimationChange events: they are raised when an entity's object first
 * appears, when a worker's profession changes and when a walking NPC needs a different walk cycle.
 * UpdateAnimations sorts and applies these events to the skeleton's skin, track 0 animation,
 * alpha, facing, held sprites and sorting group. Other systems handle the per-frame work: facing
 * from horizontal movement, completion of one-shot animations, and time scale on game speed
 * changes. UpdateAnimations owns a per-spawn-index skin cache that SyncAnimationSystemState also
 * fills and clears, and SyncAnimationSystemState hands out sorting orders from a pool of free
 * values.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BovineLabs.Event;
using BovineLabs.Event.Systems;
using Spine;
using Spine.Unity;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using static Worker;
using Skin = Spine.Skin;

/// <summary>
/// Groups the static name-resolution helpers with the ECS systems that call them; the helpers read
/// skeleton data directly and keep no state of their own apart from the asset manager's expansion
/// cache.
/// </summary>
public class SpineAnimation
{
    /// <summary>
    /// Speed is checked first and mood only decides at slow speeds. With speed above
    /// minRunAnimationSpeed the result is "Walk Run" whatever the mood. At slow speed, a mood of
    /// -70 gives "Walk Angry" and a mood of 60 gives "Walk Happy". The chosen name is then passed
    /// through CheckPrefix.
    /// </summary>
    public static string GetWalkAnimationName(Entity entity, SkeletonData data, float speed)
    {
        string prefix = null;
        // Reads the default world's EntityManager rather than one passed in, so callers must use
        // the same world and call from the main thread, as UpdateWalkAnimation does with
        // WithoutBurst and Run.
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (entityManager.HasComponent<AnimationNamePrefix>(entity))
        {
            var animationNamePrefix = entityManager.GetComponentData<AnimationNamePrefix>(entity);
            // Without an AnimationNamePrefix component the prefix stays null, and CheckPrefix then
            // compares the bare name.
            prefix = animationNamePrefix.Prefix.ToString();
        }

        var anim = "Walk";
        if (speed > GameManager.Config.animation.minRunAnimationSpeed)
        {
            anim = "Walk Run";
        }
        else if (speed > GameManager.Config.animation.minWalkFastAnimationSpeed)
        {
            anim = "Walk Fast";
        }
        else if (entityManager.HasComponent<State>(entity))
        {
            var state = entityManager.GetComponentData<State>(entity);
            // The thresholds are asymmetric: strictly below -60 is angry and 60 or more is happy.
            // A mood of exactly -60, or anything between, keeps plain "Walk".
            if (state.Mood < -60)
            {
                anim = "Walk Angry";
            }
            else if (state.Mood >= 60)
            {
                anim = "Walk Happy";
            }
        }

        return CheckPrefix(anim, prefix, data);
    }

    /// <summary>
    /// Returns the prefixed name only if the skeleton has an animation with exactly that name;
    /// otherwise it returns the unprefixed name without checking that it exists. For example,
    /// prefix "P" and "Walk" give "PWalk" if present, else "Walk". Each call scans every animation
    /// linearly.
    /// </summary>
    public static string CheckPrefix(string anim, string prefix, SkeletonData data)
    {
        // A null prefix concatenates as an empty string, so name equals anim in that case.
        var name = prefix + anim;
        foreach (var animation in data.Animations)
        {
            if (animation.Name == name)
            {
                return name;
            }
        }

        return anim;
    }

    /// <summary>
    /// Tries the prefixed pattern first and falls back to the bare pattern. If neither expands, it
    /// returns the raw anim text, so the result is only null when anim itself is null. An empty
    /// prefix is not null, so it takes the second path and looks up the same name twice.
    /// </summary>
    public static string ExpandAnimationWithPrefix(string anim, SkeletonData skeletonData, string prefix = null)
    {
        string result = null;
        if (prefix == null)
        {
            result = ExpandAnimation(anim, skeletonData);
            return result ?? anim;
        }

        result = ExpandAnimation(prefix + anim, skeletonData);

        if (result == null)
        {
            result = ExpandAnimation(anim, skeletonData);
        }

        return result ?? anim;
    }

    /// <summary>
    /// A '*' makes the text before it a name prefix, and a random matching animation is returned on
    /// each call. For example, "Idle*" with animations "Idle A", "Idle B" and "Walk" yields "Idle
    /// A" or "Idle B". Without '*', the name is returned only on an exact match, otherwise null.
    /// </summary>
    public static string ExpandAnimation(string anim, SkeletonData skeletonData)
    {
        var animationCache = GameManager.AssetManager.AnimationExpansionCache;
        // The key pairs the skeleton data hash with the pattern, so the same pattern on different
        // skeletons keeps separate match lists.
        var key = skeletonData.Hash + ":" + anim;
        if (!animationCache.TryGetValue(key, out var result))
        {
            result = new List<string>();
            var index = anim.IndexOf('*');
            // Exact names return before the cache is filled, so they are searched afresh on every
            // call and never stored.
            if (index == -1)
            {
                var foundAnim = skeletonData.Animations.Find(a => a.Name == anim);
                return foundAnim == null ? null : anim;
            }

            // Everything from the first '*' onward is dropped, so "A*B" matches every animation
            // starting with "A".
            anim = anim.Substring(0, index);
            foreach (var a in skeletonData.Animations)
            {
                if (a.Name.StartsWith(anim))
                {
                    result.Add(a.Name);
                }
            }

            // An empty list is cached as well, so a pattern with no matches returns null later
            // without rescanning.
            animationCache.Add(key, result);
        }

        if ((result?.Count ?? 0) > 0)
        {
            // Random.Range with int bounds excludes the upper bound, giving an index from 0 to
            // Count-1.
            return result[UnityEngine.Random.Range(0, result.Count)];
        }

        return null;
    }

    //-------------------------------------------------------------------------
    [UpdateInGroup(typeof(GameSimulationGroup))]
    [UpdateAfter(typeof(PlanningSystemGroup))]
    public class ResetAnimationSystemState : SystemBase
    {
        protected override void OnCreate()
        {
            // The system does not update until a GameInitialized singleton exists.
            RequireSingletonForUpdate<GameInitialized>();
        }

        /// <summary>
        /// Clears IsComplete on every entity each frame after planning. The flag therefore stays
        /// true only until this system runs again, unless TrackAnimationCompletion sets it once
        /// more.
        /// </summary>
        protected override void OnUpdate()
        {
            Entities
                .WithAll<AnimationSystemState>()
                .ForEach((ref AnimationSystemState state) =>
                {
                    state.IsComplete = false;
                })
                .Run();
        }
    }

    //-------------------------------------------------------------------------
    [UpdateInGroup(typeof(GameSimulationGroup))]
    [UpdateAfter(typeof(SpawnMonoPrefabsSystem))]
    public class SyncAnimationSystemState : SystemBase
    {
        /// <summary>
        /// A stack of sorting orders that are free to hand out, with the next one taken from the
        /// end. The code refills it whenever it empties, so a pop always finds a value. It is
        /// persistent and released in OnDestroy.
        /// </summary>
        private NativeList<int> _freeSortingOrders;

        protected override void OnCreate()
        {
            _freeSortingOrders = new NativeList<int>(256, Allocator.Persistent);
            // Seeding with 1 makes the first object order 1, then 2, 3 and so on as each pop
            // refills with the taken value plus one.
            _freeSortingOrders.Add(1);

            RequireSingletonForUpdate<GameInitialized>();
        }

        protected override void OnDestroy()
        {
            _freeSortingOrders.Dispose();
        }

        protected override void OnUpdate()
        {
            var speed = GetSingleton<GameTime>().CurrentGameSpeed;
            var ecb = World.GetExistingSystem<EndFrameCommandBufferSystem>().CreateCommandBuffer();
            // This is the same Dictionary instance that UpdateAnimations reads, shared by
            // reference, so entries written here are visible there.
            var skinCache = World.GetExistingSystem<UpdateAnimations>().SkinCache;
            // The local copy of the NativeList struct lets the lambdas capture it while still
            // sharing the underlying buffer, so Add and RemoveAt affect the field's list.
            var allocator = this._freeSortingOrders;

            // First pass: entities with animation data but no AnimationSystemState yet. If the
            // spawned object does not exist yet, nothing is added and the entity is tried again on
            // a later update.
            Entities
                .WithoutBurst()
                .WithAll<
                    AnimationState,
                    AnimationSkin,
                    MonoPrefabState>()
                .WithNone<AnimationSystemState>()
                .ForEach((Entity entity, in AnimationState animState, in AnimationSkin animSkin,
                    in MonoPrefabState prefabState) =>
                {
                    var obj = GameManager.AssetManager.GetSpawnedObject(prefabState.SpawnIndex);
                    if (obj != null)
                    {
                        var state = new AnimationSystemState() { PrefabSpawnIndex = prefabState.SpawnIndex };
                        // Initialize and ForceUpdate make UpdateAnimations apply skin, animation,
                        // alpha and facing regardless of what it last applied.
                        var flags = animState.Flags | AnimationUpdateFlags.Initialize | AnimationUpdateFlags.ForceUpdate;
                        if (animState.DisableSortingGroup)
                        {
                            flags |= AnimationUpdateFlags.DisableSortingGroup;
                        }

                        GameEvent.Create(ecb, new AnimationChange
                        {
                            Entity = entity,
                            Flags = flags,
                            Animation = animState.Animation,
                            IsCarrying = animSkin.IsCarrying,
                            HorizontalFlip = animState.HorizontalFlip
                        });

                        // New objects start at the current game speed here because
                        // UpdateAnimationTimeScale only acts on frames where the speed changed.
                        obj.skeletonAnimation.AnimationState.TimeScale = speed;

                        // Objects with a fixed sorting group keep the prefab's order and take
                        // nothing from the pool.
                        if (!animSkin.FixedSortingGroup)
                        {
                            var sortingGroup = obj.gameObject.GetComponent<UnityEngine.Rendering.SortingGroup>();
                            // Pops from the end. For example, with the pool at [3] and order 1
                            // freed, the pool becomes [3,1], so the next object gets 1 and the one
                            // after gets 3.
                            sortingGroup.sortingOrder = allocator[allocator.Length - 1];
                            allocator.RemoveAt(allocator.Length - 1);

                            // After taking the last free value, pushes the next higher order so
                            // the pool is never left empty.
                            if (allocator.Length == 0)
                            {
                                allocator.Add(sortingGroup.sortingOrder + 1);
                            }

                            // SortingOrder is the value returned to the pool on teardown and the
                            // base for AdjustSortingGroup; the two Default fields are what
                            // RestoreSorting puts back.
                            state.SortingOrder = sortingGroup.sortingOrder;
                            state.DefaultSortingGroup = sortingGroup.sortingLayerName;
                            state.DefaultSortingOrder = sortingGroup.sortingOrder;
                        }

                        ecb.AddComponent(entity, state);

                        // Entities with State get their skins through the ProfessionChanged event,
                        // which UpdateWorkerSkins turns into a RebuildSkin request. All other
                        // entities fill their cache entry here.
                        if (HasComponent<State>(entity))
                        {
                            GameEvent.Create(ecb, new Worker.ProfessionChanged { Worker = entity });
                        }
                        else
                        {
                            // Background NPCs do not get the profession change event, so build the skins import
                            // immediately.
                            var cachedSkin = new CachedSkin();
                            var data = obj.skeletonAnimation.Skeleton.Data;
                            FixedString64 defaultSkinName = animSkin.DefaultSkinName;
                            // An empty default skin name falls back to the skin named "Template".
                            cachedSkin.DefaultSkin =
                                data.FindSkin(defaultSkinName.Length > 0 ? defaultSkinName.ToString() : "Template");

                            if (animSkin.UseCarrySkin)
                            {
                                cachedSkin.CarryBarrelSkin = new Skin($"{defaultSkinName}_Carry");
                                cachedSkin.CarryBarrelSkin.AddSkin(cachedSkin.DefaultSkin);
                                cachedSkin.CarryBarrelSkin.AddSkin(data.FindSkin("Carry Barrel"));

                                cachedSkin.CarryCrateSkin = new Skin("Carry Crate");
                                cachedSkin.CarryCrateSkin.CopySkin(cachedSkin.DefaultSkin);
                                cachedSkin.CarryCrateSkin.AddSkin(data.FindSkin("Carry Crate"));
                            }

                            // Keyed by spawn index, replacing any earlier entry for that index.
                            skinCache[prefabState.SpawnIndex] = cachedSkin;
                        }
                    }
                })
                .Run();

            // Teardown pass: an entity that lost AnimationState but still has AnimationSystemState
            // returns its sorting order to the pool, loses the state component and has its cached
            // skins dropped.
            Entities
                .WithoutBurst()
                .WithAll<AnimationSystemState>()
                .WithNone<AnimationState>()
                .ForEach((Entity entity, in AnimationSystemState systemState) =>
                {
                    // The freed order goes to the end of the pool, so the next allocation reuses
                    // it before any higher value.
                    allocator.Add(systemState.SortingOrder);
                    ecb.RemoveComponent<AnimationSystemState>(entity);
                    skinCache.Remove(systemState.PrefabSpawnIndex);
                })
                .Run();
        }
    }

    //-------------------------------------------------------------------------
    [UpdateAfter(typeof(NPCSystemGroup))]
    [UpdateInGroup(typeof(GameSimulationGroup))]
    public class TrackAnimationFlip : SystemBase
    {
        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
        }

        protected override void OnUpdate()
        {
            Entities
                .WithAny<NPC.State, AnimationUpdateFlip>()
                .ForEach((Entity entity, ref AnimationState animState, in Translation translation,
                    in MonoPrefabState prefabState) =>
                {
                    // Moves under 1e-05 return before PreviousPosition is updated, so slow drift
                    // accumulates until it crosses the threshold. For example, 0.000004 per frame
                    // registers on the third frame at 0.000012.
                    if (math.abs(translation.Value.x - animState.PreviousPosition.x) < 1e-05f)
                    {
                        return;
                    }

                    // math.sign gives -1, 0 or 1. PreviousPosition is updated before the
                    // NPCLocalPosition check, so such entities keep tracking position but never
                    // change facing here.
                    var travelDirection = math.sign(translation.Value.x - animState.PreviousPosition.x);
                    animState.PreviousPosition = translation.Value;

                    if (travelDirection == 0 || HasComponent<RoomBuilder.NPCLocalPosition>(entity))
                    {
                        return;
                    }

                    // Moving toward negative x sets the flip and moving toward positive x clears
                    // it; the skeleton itself is changed later by UpdateAnimationFlip.
                    animState.HorizontalFlip = travelDirection < 0;
                })
                .Schedule();
        }
    }

    //-------------------------------------------------------------------------
    [UpdateInGroup(typeof(PostSimulationGroup))]
    public class UpdateAnimationFlip : SystemBase
    {
        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
        }

        protected override void OnUpdate()
        {
            Entities
                .WithoutBurst()
                .WithAny<NPC.State, AnimationUpdateFlip>()
                .ForEach((Entity entity, ref AnimationState animState, ref AnimationSystemState systemState,
                    in Translation translation, in MonoPrefabState prefabState) =>
                {
                    // Touches the skeleton only when the wanted flip differs from the last one
                    // applied, which avoids a transform update on every entity each frame.
                    if (animState.HorizontalFlip != systemState.HorizontalFlip)
                    {
                        systemState.HorizontalFlip = animState.HorizontalFlip;
                        var obj = GameManager.AssetManager.GetSpawnedObject(prefabState.SpawnIndex);
                        if (obj != null)
                        {
                            // A ScaleX of -1 mirrors the skeleton horizontally, and
                            // UpdateWorldTransform makes the bones reflect that at once rather
                            // than on the next skeleton update.
                            obj.skeletonAnimation.Skeleton.ScaleX = systemState.HorizontalFlip ? -1 : 1;
                            obj.skeletonAnimation.Skeleton.UpdateWorldTransform();
                        }
                    }
                })
                .Run();
        }
    }

    //-------------------------------------------------------------------------
    [UpdateInGroup(typeof(AnimationSystemGroup))]
    [UpdateBefore(typeof(UpdateAnimations))]
    public class UpdateWorkerSkins : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate()
        {
            // The system updates only when there are entities in the ProfessionChanged query that
            // the ForEach below stores in this field.
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            var ecb = World.GetExistingSystem<EndFrameCommandBufferSystem>().CreateCommandBuffer();

            Entities
                .WithoutBurst()
                .WithStoreEntityQueryInField(ref _query)
                .ForEach((in Worker.ProfessionChanged change) =>
                {
                    // Edits a copy of AnimationSkin and writes it back through the command buffer,
                    // so the new names land only when that buffer plays back.
                    var animSkin = GetComponent<AnimationSkin>(change.Worker);
                    var profession = GetComponent<State>(change.Worker).Profession;

                    // The comparisons are case-insensitive through ToLower. A witch default skin
                    // with a generic uniform name gets one fixed special skin. Otherwise, an empty
                    // or generic uniform name is replaced by a profession-specific skin, while
                    // other explicit names and professions not in the switch keep their current
                    // value.
                    if (animSkin.DefaultSkinName.ToString().ToLower().Contains("witch") &&
                        animSkin.UniformSkinName.ToString().ToLower().Contains("uniform"))
                    {
                        animSkin.UniformSkinName = "Special Trailer Witch Rose";
                    }
                    else if (string.IsNullOrEmpty(animSkin.UniformSkinName.ToString()) ||
                             animSkin.UniformSkinName.ToString().ToLower().Contains("uniform"))
                    {
                        switch (profession)
                        {
                            case SkillType.Administration:
                                animSkin.UniformSkinName = "Manager Sand";
                                break;
                            case SkillType.Alchemy:
                                animSkin.UniformSkinName = "Alchemist Sand";
                                break;
                            case SkillType.Greasing:
                                animSkin.UniformSkinName = "Greaser Sand";
                                break;
                            case SkillType.Machinery:
                                animSkin.UniformSkinName = "Operator Sand";
                                break;
                            case SkillType.Sales:
                                animSkin.UniformSkinName = "Clerk Sand";
                                break;
                            case SkillType.Gardening:
                                animSkin.UniformSkinName = "Gardener Sand";
                                break;
                        }
                    }

                    // Every profession change removes any decor skin.
                    animSkin.DecorSkinName.Clear();
                    ecb.SetComponent(change.Worker, animSkin);
                    // RebuildSkin makes UpdateAnimations rebuild the cached skins from the new
                    // uniform name before applying them; the Skin flag alone would only re-apply
                    // the existing cache.
                    GameEvent.Create(ecb, new AnimationChange
                    {
                        Entity = change.Worker,
                        Flags = AnimationUpdateFlags.Skin | AnimationUpdateFlags.RebuildSkin
                    });
                })
                .Run();
        }

        /// <summary>
        /// Turns each '*' into ".*" and matches without anchors, so "Hat*" matches both "Hat A" and
        /// "Red Hat B". One part can add several names, and an empty part adds a null placeholder,
        /// so result positions need not line up with parts. Other regex characters in a part keep
        /// their regex meaning.
        /// </summary>
        private static List<string> GetMatchingSkins(SkeletonData skeletonData, string[] parts)
        {
            var result = new List<string>();
            foreach (var skinNameToMatch in parts)
            {
                if (string.IsNullOrEmpty(skinNameToMatch))
                {
                    result.Add(null);
                    continue;
                }

                var regex = new Regex(skinNameToMatch.Replace("*", ".*"));
                foreach (var skin in skeletonData.Skins)
                {
                    if (regex.Match(skin.Name).Success)
                    {
                        result.Add(skin.Name);
                    }
                }
            }

            return result;
        }
    }

    //-------------------------------------------------------------------------
    [UpdateInGroup(typeof(AnimationSystemGroup))]
    public class UpdateAnimations : SystemBase
    {
        private EndFrameCommandBufferSystem _ecbSystem;
        /// <summary>
        /// Cached skins keyed by spawn index; SkinCache exposes this same dictionary to
        /// SyncAnimationSystemState, which both adds and removes entries.
        /// </summary>
        private Dictionary<int, CachedSkin> _skins = new Dictionary<int, CachedSkin>();
        private EntityQuery _changeQuery;

        public Dictionary<int, CachedSkin> SkinCache => _skins;

        /// <summary>
        /// Builds a fresh CachedSkin and replaces the cache entry for spawnIndex. The default skin
        /// is copied into a new skin; workers then get their uniform layered on unless their skin
        /// is marked special use, and delivery bots always get theirs. Carry variants are derived
        /// from that composed default.
        /// </summary>
        private void RebuildSkin(Entity entity, AssetManager.SpawnedObject obj, int spawnIndex)
        {
            var cachedSkin = new CachedSkin();
            var data = obj.skeletonAnimation.Skeleton.Data;

            var animSkin = GetComponent<AnimationSkin>(entity);
            FixedString64 defaultSkinName = animSkin.DefaultSkinName;
            var defaultSkinObj = data.FindSkin(defaultSkinName.Length > 0 ? defaultSkinName.ToString() : "Template");
            // If the named default skin is missing from the skeleton and its name contains
            // "witch", a fixed special skin is used instead.
            if (defaultSkinObj == null && defaultSkinName.ToString().ToLower().Contains("witch"))
            {
                defaultSkinObj = data.FindSkin("Special Trailer Witch Rose");
            }
            
            // Copying into a new skin lets the uniform be added without changing the skeleton
            // data's own skin object.
            cachedSkin.DefaultSkin = new Skin("Default");
            cachedSkin.DefaultSkin.CopySkin(defaultSkinObj);

            if (HasComponent<State>(entity))
            {
                var skins = Database.GetItems<Database.WorkerSkin>();
                var specialUse = false;
                // The worker skin list is searched linearly by name and the first match decides.
                // No match leaves specialUse false, so the uniform is applied.
                foreach (var skin in skins)
                {
                    if (skin.Name == defaultSkinObj.Name)
                    {
                        specialUse = skin.SpecialUse;
                        break;
                    }
                }

                if (!specialUse)
                {
                    var uniformSkin = data.FindSkin(animSkin.UniformSkinName.ToString());
                    if (uniformSkin != null)
                    {
                        cachedSkin.DefaultSkin.AddSkin(uniformSkin);
                    }
                }
            }
            else if (HasComponent<DeliveryBot>(entity))
            {
                var uniformSkin = data.FindSkin(animSkin.UniformSkinName.ToString());
                if (uniformSkin != null)
                {
                    cachedSkin.DefaultSkin.AddSkin(uniformSkin);
                }
            }

            // Both carry variants start from the composed default, uniform included, and then add
            // the carry attachments on top.
            if (animSkin.UseCarrySkin)
            {
                cachedSkin.CarryBarrelSkin = new Skin("Carry Barrel");
                cachedSkin.CarryBarrelSkin.CopySkin(cachedSkin.DefaultSkin);
                cachedSkin.CarryBarrelSkin.AddSkin(data.FindSkin("Carry Barrel"));

                cachedSkin.CarryCrateSkin = new Skin("Carry Crate");
                cachedSkin.CarryCrateSkin.CopySkin(cachedSkin.DefaultSkin);
                cachedSkin.CarryCrateSkin.AddSkin(data.FindSkin("Carry Crate"));
            }

            _skins[spawnIndex] = cachedSkin;
        }

        protected override void OnCreate()
        {
            _changeQuery = GetEntityQuery(ComponentType.ReadOnly<AnimationChange>());
            _ecbSystem = World.GetExistingSystem<EndFrameCommandBufferSystem>();
            RequireSingletonForUpdate<GameInitialized>();
            // The system runs only while AnimationChange events exist, and only after the game is
            // initialized.
            RequireForUpdate(_changeQuery);
        }

        /// <summary>
        /// Takes a snapshot of all pending change events and applies them one after another.
        /// Components are read per change and written back directly with SetComponent, so a later
        /// event for the same entity sees what an earlier one set.
        /// </summary>
        protected override void OnUpdate()
        {
            // Initializations first, animations that play once last
            var changes = new List<AnimationChange>(_changeQuery.ToComponentDataArray<AnimationChange>(Allocator.Temp));
            // List.Sort is not stable, so events of equal rank have no guaranteed relative order.
            changes.Sort(new ChangeComparer());

            foreach (var change in changes)
            {
                var entity = change.Entity;
                // Entities without a prefab, or not yet synced by SyncAnimationSystemState, are
                // skipped for this update.
                if (!HasComponent<MonoPrefabState>(entity) || !HasComponent<AnimationSystemState>(entity))
                {
                    continue;
                }

                var spawnIndex = GetComponent<MonoPrefabState>(entity).SpawnIndex;
                var obj = GameManager.AssetManager.GetSpawnedObject(spawnIndex);
                if (obj == null || obj.skeletonAnimation == null)
                {
                    continue;
                }

                var skeleton = obj.skeletonAnimation.Skeleton;
                var systemState = GetComponent<AnimationSystemState>(entity);
                var flags = change.Flags;
                var initialize = (flags & AnimationUpdateFlags.Initialize) != 0;
                var forceUpdate = (flags & AnimationUpdateFlags.ForceUpdate) != 0;

                // Skin: default, carrying, decor
                if ((flags & AnimationUpdateFlags.RebuildSkin) != 0)
                {
                    RebuildSkin(entity, obj, spawnIndex);
                }

                // The skin pass runs on Initialize, Skin or RebuildSkin.
                if (HasComponent<AnimationSkin>(entity) && (initialize || (flags & (AnimationUpdateFlags.Skin | AnimationUpdateFlags.RebuildSkin)) != 0))
                {
                    var animSkin = GetComponent<AnimationSkin>(entity);
                    // Only a Skin-only change takes IsCarrying from the event; rebuilds and
                    // initializations keep the stored value.
                    if ((flags & AnimationUpdateFlags.Skin) != 0 && (flags & AnimationUpdateFlags.RebuildSkin) == 0)
                    {
                        animSkin.IsCarrying = change.IsCarrying;
                    }

                    Skin skin = null;
                    // Cached skins are preferred. Without a cache entry, the raw default skin is
                    // found by name; an empty name leaves skin null and the skeleton's skin
                    // unchanged.
                    if (_skins.TryGetValue(spawnIndex, out var cachedSkin))
                    {
                        skin = cachedSkin.DefaultSkin;
                        if (animSkin.UseCarrySkin && animSkin.IsCarrying)
                        {
                            // Chooses crate or barrel from the first unit in the inventory,
                            // through IsCarryingCrate.
                            skin = IsCarryingCrate(entity) ? cachedSkin.CarryCrateSkin : cachedSkin.CarryBarrelSkin;
                        }
                    }
                    else if (!animSkin.DefaultSkinName.IsEmpty)
                    {
                        skin = skeleton.Data.FindSkin(animSkin.DefaultSkinName.ToString());
                    }

                    // A combined skin named "<skin> <decor>" is built anew on each pass. DecorSet
                    // becomes true only when the decor skin exists, and nothing here resets it to
                    // false.
                    if (skin != null && !animSkin.DecorSkinName.IsEmpty)
                    {
                        var decorSkin = skeleton.Data.FindSkin(animSkin.DecorSkinName.ToString());
                        if (decorSkin != null)
                        {
                            var combined = new Skin(skin.Name + " " + decorSkin.Name);
                            combined.CopySkin(skin);
                            combined.AddSkin(decorSkin);
                            skin = combined;
                            animSkin.DecorSet = true;
                        }
                    }

                    if (skin != null)
                    {
                        skeleton.SetSkin(skin);
                        // Resetting slots to setup pose makes the slot attachments switch to the
                        // new skin's attachments immediately.
                        skeleton.SetSlotsToSetupPose();
                    }

                    systemState.IsCarrying = animSkin.IsCarrying;
                    SetComponent(entity, animSkin);
                }

                // Animation
                if ((initialize || (flags & AnimationUpdateFlags.Animation) != 0) && !change.Animation.IsEmpty &&
                    (initialize || forceUpdate || !change.StartAnimation.IsEmpty || systemState.Animation != change.Animation))
                {
                    string prefix = null;
                    if (HasComponent<AnimationNamePrefix>(entity))
                    {
                        prefix = GetComponent<AnimationNamePrefix>(entity).Prefix.ToString();
                    }

                    // NoLoop plays the animation once, which TrackAnimationCompletion can later
                    // report as complete.
                    var loop = (flags & AnimationUpdateFlags.NoLoop) == 0;
                    var animation = ExpandAnimationWithPrefix(change.Animation.ToString(), skeleton.Data, prefix);
                    var animationState = obj.skeletonAnimation.AnimationState;
                    if (!change.StartAnimation.IsEmpty)
                    {
                        var startAnimation = ExpandAnimationWithPrefix(change.StartAnimation.ToString(), skeleton.Data, prefix);
                        // The start animation plays once. Because the main animation is queued
                        // with delay 0, Spine begins it when the start animation ends.
                        animationState.SetAnimation(0, startAnimation, false);
                        animationState.AddAnimation(0, animation, loop, 0);
                    }
                    else
                    {
                        animationState.SetAnimation(0, animation, loop);
                    }

                    // Stores the unexpanded name such as a "*" pattern. A later event with the
                    // same pattern therefore counts as unchanged and does not pick a new random
                    // variant.
                    systemState.Animation = change.Animation;
                    systemState.IsComplete = false;

                    if (HasComponent<AnimationState>(entity))
                    {
                        var animState = GetComponent<AnimationState>(entity);
                        animState.Animation = change.Animation;
                        // Initialize and ForceUpdate are stripped so that these one-time flags are
                        // not kept in AnimationState.
                        animState.Flags = flags & ~(AnimationUpdateFlags.Initialize | AnimationUpdateFlags.ForceUpdate);
                        SetComponent(entity, animState);
                    }
                }

                // FadeOut wins if both fade flags are set. Alpha changes instantly, and an
                // initialize makes the skeleton visible unless it also fades out.
                if ((flags & AnimationUpdateFlags.FadeOut) != 0)
                {
                    skeleton.A = 0f;
                }
                else if ((flags & AnimationUpdateFlags.FadeIn) != 0 || initialize)
                {
                    skeleton.A = 1f;
                }

                // Facing
                if (initialize || forceUpdate)
                {
                    systemState.HorizontalFlip = change.HorizontalFlip;
                    skeleton.ScaleX = change.HorizontalFlip ? -1 : 1;
                    if (HasComponent<AnimationState>(entity))
                    {
                        var animState = GetComponent<AnimationState>(entity);
                        animState.HorizontalFlip = change.HorizontalFlip;
                        SetComponent(entity, animState);
                    }
                    skeleton.UpdateWorldTransform();
                }

                // Held and thrown items
                if ((flags & (AnimationUpdateFlags.Animation | AnimationUpdateFlags.SetAttachments)) != 0)
                {
                    UpdatePotionAttachment(obj.bottleSprite, change.BottleAttachment, default);
                    UpdatePotionAttachment(obj.throwSprite, change.ThrowAttachment, change.SpriteAttachment);
                }

                // Sorting
                var sortingGroup = obj.gameObject.GetComponent<SortingGroup>();
                if (sortingGroup != null)
                {
                    if ((flags & AnimationUpdateFlags.DisableSortingGroup) != 0)
                    {
                        sortingGroup.enabled = false;
                        systemState.DisableSortingGroup = true;
                    }
                    else if ((flags & AnimationUpdateFlags.EnableSortingGroup) != 0)
                    {
                        sortingGroup.enabled = true;
                        systemState.DisableSortingGroup = false;
                    }

                    if ((flags & AnimationUpdateFlags.SetSorting) != 0)
                    {
                        sortingGroup.sortingLayerName = change.SortingGroup.ToString();
                        sortingGroup.sortingOrder = change.SortingOrder;
                    }
                    else if ((flags & AnimationUpdateFlags.RestoreSorting) != 0)
                    {
                        sortingGroup.sortingLayerName = systemState.DefaultSortingGroup.ToString();
                        sortingGroup.sortingOrder = systemState.DefaultSortingOrder;
                    }
                    else if ((flags & AnimationUpdateFlags.AdjustSortingGroup) != 0)
                    {
                        // The cast to int drops any fractional part: SortingOrder 5 with Value 2.7
                        // gives order 7.
                        sortingGroup.sortingOrder = systemState.SortingOrder + (int)change.Value;
                    }
                }

                // Written back once per change so the next change for this entity reads the
                // updated state.
                SetComponent(entity, systemState);
            }
        }

        // A carrier with a crate in its pockets carries a crate, else a barrel
        private bool IsCarryingCrate(Entity entity)
        {
            // Without NPC.State, an inventory entity or an InventoryUnit buffer, the result is
            // false, so a barrel is shown.
            if (!HasComponent<NPC.State>(entity))
            {
                return false;
            }

            var inventory = GetComponent<NPC.State>(entity).Inventory;
            if (inventory == Entity.Null || !EntityManager.HasComponent<InventoryUnit>(inventory))
            {
                return false;
            }

            var items = GetBuffer<InventoryUnit>(inventory);
            // Only the first inventory unit decides; an empty buffer counts as a barrel.
            return items.Length > 0 && items[0].IsCrate;
        }

        /// <summary>
        /// A potion entity takes precedence over a sprite name. With neither, the sprite object is
        /// hidden and its sprite cleared, and a null renderer is ignored.
        /// </summary>
        private void UpdatePotionAttachment(SpriteRenderer sprite, Entity potion, FixedString64 spriteAttachmentName)
        {
            if (sprite != null)
            {
                if (potion != Entity.Null)
                {
                    sprite.gameObject.SetActive(true);
                    sprite.sprite =
                        GameManager.UIManager.bottleIconManager.GetBottleSprite(potion, true);
                }
                else if (!spriteAttachmentName.IsEmpty)
                {
                    sprite.gameObject.SetActive(true);
                    sprite.sprite = GameManager.AssetManager.GetSprite(spriteAttachmentName.ToString());
                }
                else
                {
                    sprite.gameObject.SetActive(false);
                    sprite.sprite = null;
                }
            }
        }

        private struct ChangeComparer : IComparer<AnimationChange>
        {
            public int Compare(AnimationChange a, AnimationChange b)
            {
                // Comparing b to a puts events with Initialize first. The masked values are either
                // 0 or the flag value, so each test only separates set from unset.
                var result = (b.Flags & AnimationUpdateFlags.Initialize)
                    .CompareTo(a.Flags & AnimationUpdateFlags.Initialize);
                if (result != 0)
                {
                    return result;
                }

                // Compared a to b, so events with NoLoop sort last and their one-shot animation is
                // applied after any looping one for the same entity.
                return (a.Flags & AnimationUpdateFlags.NoLoop).CompareTo(b.Flags & AnimationUpdateFlags.NoLoop);
            }
        }
    }
    
    //-------------------------------------------------------------------------
    [UpdateInGroup(typeof(AnimationSystemGroup))]
    [UpdateAfter(typeof(UpdateAnimations))]
    public class TrackAnimationCompletion : SystemBase
    {
        protected override void OnUpdate()
        {
            // Flag the entities whose animation that plays once has come to its end (reset by ResetAnimationSystemState)
            Entities
                .WithoutBurst()
                .ForEach((Entity entity, ref AnimationSystemState systemState, in MonoPrefabState prefabState) =>
                {
                    var obj = GameManager.AssetManager.GetSpawnedObject(prefabState.SpawnIndex);
                    if (obj == null || obj.skeletonAnimation == null)
                    {
                        return;
                    }

                    // Only track 0 is checked. An entry counts as complete when it does not loop,
                    // has nothing queued after it and has reached its duration; a start animation
                    // with a main animation queued never counts.
                    var entry = obj.skeletonAnimation.AnimationState.GetCurrent(0);
                    if (entry != null && !entry.Loop && entry.Next == null && entry.TrackTime >= entry.Animation.Duration)
                    {
                        systemState.IsComplete = true;
                    }
                })
                .Run();
        }
    }

    //-------------------------------------------------------------------------
    [UpdateAfter(typeof(UpdateAnimations))]
    [UpdateInGroup(typeof(AnimationSystemGroup))]
    public class UpdateAnimationTimeScale : SystemBase
    {
        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
        }

        protected override void OnUpdate()
        {
            var gameTime = GetSingleton<GameTime>();
            // Time scales are only pushed on frames where the speed changed, which is why
            // SyncAnimationSystemState sets the scale for newly spawned objects itself.
            if (!gameTime.WasSpeedChanged)
            {
                return;
            }

            // Pausing sets the time scale to 0. Entities with KeepTimescale keep whatever scale
            // they already have.
            var speed = gameTime.IsPaused ? 0 : gameTime.CurrentGameSpeed;
            Entities
                .WithoutBurst()
                .WithAll<AnimationState, MonoPrefabState>()
                .WithNone<AnimationState.KeepTimescale>()
                .ForEach((in AnimationState animState, in MonoPrefabState prefabState) =>
                {
                    var obj = GameManager.AssetManager.GetSpawnedObject(prefabState.SpawnIndex);
                    if (obj != null)
                    {
                        obj.skeletonAnimation.AnimationState.TimeScale = speed;
                    }
                })
                .Run();
        }
    }

    //-------------------------------------------------------------------------
    [UpdateInGroup(typeof(AnimationSystemGroup))]
    [UpdateBefore(typeof(UpdateAnimations))]
    public class UpdateWalkAnimation : SystemBase
    {
        private EntityQuery _query;

        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();
            // The system updates only when there are entities in the move-task query that the
            // ForEach below stores in this field.
            RequireForUpdate(_query);
        }

        protected override void OnUpdate()
        {
            var ecb = World.GetExistingSystem<EndFrameCommandBufferSystem>().CreateCommandBuffer();

            Entities
                .WithName("Update_Walk_Animation")
                .WithoutBurst()
                .WithStoreEntityQueryInField(ref _query)
                .WithAll<NPCActionMove.Initialized>()
                .WithNone<NPCTask.Cancel, NPCTask.Finished>()
                .ForEach((Entity taskEntity, in NPCActionMove move, in NPCTask task, in MonoPrefabState prefabState) =>
                {
                    // The task owner must be a worker (State), a customer or a delivery bot, and
                    // the move must be in the Walking state.
                    if ((!HasComponent<State>(task.Owner) && !HasComponent<Customer.State>(task.Owner) &&
                         !HasComponent<DeliveryBot>(task.Owner)) || move.MoveState != NPCMovingState.Walking)
                    {
                        return;
                    }

                    var animSkin = GetComponent<AnimationSkin>(task.Owner);
                    // Carriers using carry skins keep their current animation and get no walk
                    // change from this system.
                    if (animSkin.UseCarrySkin && animSkin.IsCarrying)
                    {
                        return;
                    }

                    string anim;
                    // A move modifier's walk animation is used as given; otherwise the name comes
                    // from speed and mood.
                    if (HasComponent<NPCMoveModifier>(task.Owner))
                    {
                        var modifier = GetComponent<NPCMoveModifier>(task.Owner);
                        anim = modifier.WalkAnimation.ToString();
                    }
                    else
                    {
                        // The skeleton data comes from the object behind the task entity's own
                        // MonoPrefabState.
                        var obj = GameManager.AssetManager.GetSpawnedObject(prefabState.SpawnIndex);
                        if (obj == null)
                        {
                            return;
                        }

                        anim = GetWalkAnimationName(task.Owner, obj.skeletonAnimation.Skeleton.Data,
                            move.NormalMoveSpeed);
                    }

                    var animState = GetComponent<AnimationState>(task.Owner);
                    // An event is raised only when the name differs from the owner's
                    // AnimationState. UpdateAnimations stores that same name, so a steady walk
                    // raises no further events.
                    if (animState.Animation.ToString() != anim)
                    {
                        GameEvent.Create(ecb, new AnimationChange
                        {
                            Entity = task.Owner,
                            Flags = AnimationUpdateFlags.Animation,
                            Animation = anim
                        });
                    }
                })
                .Run();
        }
    }

    /// <summary>
    /// The skins built for one spawned object. The carry skins stay null unless UseCarrySkin was
    /// set when the entry was built.
    /// </summary>
    public struct CachedSkin
    {
        public Skin DefaultSkin;
        public Skin CarryBarrelSkin;
        public Skin CarryCrateSkin;
    }
}
