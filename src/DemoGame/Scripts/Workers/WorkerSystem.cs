/*
 * Worker component types plus static helpers that act through the default world's EntityManager.
 * Skill levels sit in a per-worker Skill buffer indexed by the SkillType value; UpdateSkillValues
 * turns the Greasing level, traits and a global modifier into movement rates and max stamina, so
 * the entity overload of SetSkill and AddTrait rerun it after their changes.
 * ChangeManualAssignment and RemoveManualAssignment keep the worker's ManualAssignment in step
 * with the machine's AssignedOperator or the room's AssignedWorker list. DismissWorker only tags a
 * worker, and the DismissWorkers system destroys it once idle. CreateWorker builds a worker from
 * an empty entity, while InstantiateWorker clones a prefab and fills in its data.
 */
using System;
using BovineLabs.Event.Containers;
using BovineLabs.Event.Systems;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Profiling;

public partial class Worker
{
    /// <summary>
    /// Tag; while it or Resting is present, ChangeManualAssignment keeps the worker's current task
    /// instead of checking it for conflicts.
    /// </summary>
    public struct MoodBreak : IComponentData
    {
    }

    public struct Resting : IComponentData
    {
    }

    /// <summary>
    /// Per-worker data kept next to NPC.State; CreateWorker adds it with every field zero, while
    /// InstantiateWorker takes the prefab's copy and sets Mood and PromotionSeed.
    /// </summary>
    public struct State : IComponentData
    {
        public int Level; // current level
        public int Experience; // total experience accumulated, used to calculate level
        public int Wage; // actual wage taking into account efficiency

        public float Mood; // 0-1 where 0.5 is neutral
        public float MoodChange; // recent change in mood
        public MoodState MoodStatus; // description of mood

        public bool Shocked;

        public float LastPromotionTime;
        public float ReadyForPromotionSince;
        public float StaminaRate;

        public float BoostTimeRemaining;
        public int NumBoostsUsedAfterRest;

        /// <summary>
        /// Set by UpdateSkillValues: 1.0 at Greasing skill 0, otherwise read from the config rate
        /// tables.
        /// </summary>
        public float MovementRate; // modifier to movement speed
        public float CarryMovementRate; // modifier to movement speed while carrying something heavy
        public float CarryStaminaPerTile;

        public bool CrunchMode; // overtime mode

        public SkillType Profession;

        public uint PromotionSeed;
        // Traits gained on promotion
        public WorkerTrait promotionPerks0;
        public WorkerTrait promotionPerks1;
        public WorkerTrait promotionPerks2;
    }
    public enum Mode
    {
        Standby = 0, // On break; available for work right now
        Assigned,    // Will start next work shift
        Rest         // Sleeping; cannot work right now
    }

    /// <summary>
    /// One element per SkillType, read at the enum's int value, so the buffer must hold NumSkills
    /// entries; None (256) falls outside it.
    /// </summary>
    public struct Skill : IBufferElementData
    {
        public int Value;
    }
    public struct ProfessionChanged : IComponentData
    {
        public Entity Worker;
    }
    public struct Promoted : IComponentData
    {
        public Entity Worker;
    }
    public enum SkillType
    {
        Alchemy = 0, // Blue processing
        Machinery = 1, // Green processing
        Sales = 2, // Selling and packing
        Greasing = 3, // moving item
        Administration = 4,
        Gardening = 5, // Harvesting and replanting
        None = 256
    }

    /// <summary>
    /// Counts the SkillType values 0–5 without None; CreateWorker adds this many zeroed Skill
    /// entries.
    /// </summary>
    public const int NumSkills = 6;

    /// <summary>
    /// Cumulative XP at which level begins: sums the costs of every level below it, so levels 0 and
    /// 1 return 0; with costs starting 100, 200, level 3 needs 300, matching GetXPLevel(300) = 3.
    /// </summary>
    public static int GetMinXPForLevel(int level)
    {
        // XP needed for next level
        int result = 0;
        for (int curLevel = 0; curLevel < level - 1; ++curLevel)
        {
            // The index is clamped to maxLevel - 1, so levels past the table reuse its last cost.
            result += GameManager.Config.xpNeededForNextLevel[Mathf.Min(curLevel, GameManager.Config.workers.maxLevel - 1)];
        }
        return result;
    }

    /// <summary>
    /// Inverse of GetMinXPForLevel: starts at level 1 and adds each level's cost to the limit while
    /// the limit is still at or below xp. With costs 100, 200: xp 99 gives 1, 100 gives 2, 299
    /// gives 2, 300 gives 3.
    /// </summary>
    public static int GetXPLevel(int xp)
    {
        int curLimit = GameManager.Config.xpNeededForNextLevel[0];
        int curLevel = 1;
        while (curLimit <= xp)
        {
            // Clamping repeats the last cost, so the level keeps rising past maxLevel as XP grows.
            curLimit += GameManager.Config.xpNeededForNextLevel[Mathf.Min(curLevel, GameManager.Config.workers.maxLevel - 1)];
            curLevel += 1;
        }
        return curLevel;
    }

    /// <summary>
    /// Entity overload: writes the skill and then recomputes movement and stamina; the buffer
    /// overload below only writes.
    /// </summary>
    public static void SetSkill(Entity worker, SkillType skillType, int value)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var skills = em.GetBuffer<Skill>(worker);
        SetSkill(skills, skillType, value);
        UpdateSkillValues(worker, skills);
    }

    /// <summary>
    /// The buffer indexer returns a copy, so the element is read, changed and written back;
    /// skillType must be 0–5, not None.
    /// </summary>
    public static void SetSkill(DynamicBuffer<Skill> skills, SkillType skillType, int skill)
    {
        var s = skills[(int)skillType];
        s.Value = skill;
        skills[(int)skillType] = s;
    }

    /// <summary>
    /// Recomputes derived values from scratch each call, starting from UnmodifiedMaxStamina so
    /// repeated calls don't compound. Example: UnmodifiedMaxStamina 20, Tough at 10 and a global
    /// WorkerStamina modifier of 5 give a factor of 1.15 and MaxStamina 23.
    /// </summary>
    public static void UpdateSkillValues(Entity worker, DynamicBuffer<Skill> skills)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var state = em.GetComponentData<Worker.State>(worker);
        int greasingSkill = skills[(int) SkillType.Greasing].Value;
        if (greasingSkill == 0)
        {
            state.MovementRate = 1.0f;
            state.CarryMovementRate = 1.0f;
        }
        else
        {
            // Greasing skill n reads entry n - 1 of each rate table, so skill 3 uses element 2.
            state.MovementRate = GameManager.Config.workers.greaserMovementRates[greasingSkill - 1];
            state.CarryMovementRate = GameManager.Config.workers.greaserCarryRates[greasingSkill - 1];
        }

        // traits
        var traits = em.GetBuffer<WorkerTraitEntry>(worker);
        // Stamina and State are copies; only the SetComponentData calls at the end store the
        // changes.
        var stamina = em.GetComponentData<NPC.Stamina>(worker);
        float greasingBonus = 1;
        float value, duration;
        // Trait values are percentages: each present trait moves the factor by value / 100, Tough
        // upward and Feeble and Sprinter downward.
        if (WorkerTraits.GetValues(in traits, WorkerTrait.Tough, out value, out duration))
        {
            greasingBonus += value / 100f;
        }

        if (WorkerTraits.GetValues(in traits, WorkerTrait.Feeble, out value, out duration))
        {
            greasingBonus -= value / 100f;
        }
        if(WorkerTraits.GetValues(in traits, WorkerTrait.Sprinter, out value, out duration))
        {
            greasingBonus -= value / 100f;
        }

        // global modifiers
        float percentValue = Stats.GetGlobalModifier(GlobalModifierType.WorkerStamina);
        greasingBonus += percentValue / 100f;
        stamina.MaxStamina = Utils.RoundToInt(stamina.UnmodifiedMaxStamina * greasingBonus);
        // Current stamina is only lowered to fit a smaller maximum, never raised when the maximum
        // grows.
        stamina.CurrentStamina = math.min(stamina.CurrentStamina, stamina.MaxStamina);

        em.SetComponentData(worker, stamina);
        em.SetComponentData(worker, state);
    }

    /// <summary>
    /// Returns the highest skill value and its type. The strict comparison gives ties to the lower
    /// index, all-zero skills return 0 with Greasing, and a maximum of 1 is always reported as
    /// Greasing, so skills 1,0,0,0,0,0 yield 1 and Greasing, not Alchemy.
    /// </summary>
    public static int GetHighestSkill(DynamicBuffer<Skill> skills, out SkillType skill)
    {
        var maxSkill = 0;
        skill = SkillType.Greasing;
        for (int index = 0; index < skills.Length; ++index)
        {
            if (skills[index].Value > maxSkill)
            {
                maxSkill = skills[index].Value;
                skill = (SkillType) index;
            }
        }

        if (maxSkill == 1)
        {
            skill = SkillType.Greasing;
        }
        return maxSkill;
    }

    public static string GetLocalizedName(string name)
    {
        // Keys missing from the loaded table come back unchanged as display text.
        if (Localize.ContainsKey(name)) return Localize.GetText(name);
        return name;
    }

    /// <summary>
    /// Rank is the highest skill value, so a worker with every skill at 0 gets a null rank text.
    /// </summary>
    public static string GetTitle(DynamicBuffer<Skill> skills)
    {
        var rank = GetHighestSkill(skills, out SkillType skill);
        return GetWorkerTitle(skill, rank);
    }

    /// <summary>
    /// Maps ranks 1–5 to localized names; any other rank returns null, which string concatenation
    /// in GetWorkerTitle treats as empty.
    /// </summary>
    public static string GetWorkerRankText(int rank)
    {
        switch (rank)
        {
            case 1:
                return Localize.GetText("Worker/Novice");
            case 2:
                return Localize.GetText("Worker/Adept");
            case 3:
                return Localize.GetText("Worker/Veteran");
            case 4:
                return Localize.GetText("Worker/Master");
            case 5:
                return Localize.GetText("Worker/GrandMaster");
        }
        return null;
    }

    public static string GetWorkerSkillText(SkillType skill)
    {
        switch (skill)
        {
            // None and any unlisted value fall through to the Greaser text.
            default:
            case SkillType.Greasing:
                return Localize.GetText("Worker/Greaser");
            case SkillType.Alchemy:
                return Localize.GetText("Worker/Alchemist");
            case SkillType.Machinery:
                return Localize.GetText("Worker/Operator");
            case SkillType.Sales:
                return Localize.GetText("Worker/Clerk");
            case SkillType.Administration:
                return Localize.GetText("Worker/Manager");
            case SkillType.Gardening:
                return Localize.GetText("Worker/Gardener");
        }
    }

    /// <summary>
    /// Same mapping as GetWorkerSkillText but returns the key unlocalized; keep the two switches in
    /// step.
    /// </summary>
    public static string GetWorkerSkillKey(SkillType skill)
    {
        switch (skill)
        {
            default:
            case SkillType.Greasing:
                return "Worker/Greaser";
            case SkillType.Alchemy:
                return "Worker/Alchemist";
            case SkillType.Machinery:
                return "Worker/Operator";
            case SkillType.Sales:
                return "Worker/Clerk";
            case SkillType.Administration:
                return "Worker/Manager";
            case SkillType.Gardening:
                return "Worker/Gardener";
        }
    }

    public static string GetWorkerTitle(SkillType skill, int rank)
    {
        var title = GetWorkerRankText(rank);
        var skillName = GetWorkerSkillText(skill);
        var tableCode = Localize.GetLoadedTableCode();
        // Spanish tables put the skill before the rank; every other table puts the rank first.
        if (tableCode == "es-ES" || tableCode == "es-US") // skip irregular Spanish
        {
            return skillName + " " + title;
        }
        else
        {
            return title + " " + skillName;
        }
    }

    /// <summary>
    /// Adds a trait at level 1 only when GetValues doesn't find it on the worker; an existing trait
    /// is left as it is and nothing is recomputed.
    /// </summary>
    public static void AddTrait(Entity worker, WorkerTrait trait)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var traits = em.GetBuffer<WorkerTraitEntry>(worker);
        float value, duration;
        if (!WorkerTraits.GetValues(in traits, trait, out value, out duration))
        {
            traits.Add(new WorkerTraitEntry()
            {
                Type = trait,
                Level = 1
            });
            var skills = em.GetBuffer<Skill>(worker);
            // Traits feed the stamina factor, so derived values are recomputed right after the new
            // entry.
            UpdateSkillValues(worker, skills);
        }
    }

    public struct Assignment : IBufferElementData
    {
        public Entity Target;
        public bool IsRoom;
    }

    /// <summary>
    /// Present only while the worker has a manual assignment; the two methods below add and remove
    /// it together with the target-side records.
    /// </summary>
    public struct ManualAssignment : IComponentData
    {
        public ManualAssignmentType Type;
        public Entity Target; // Machine or Room
        public bool Initialized; // For Rooms, prevents workers from switch between on each successive frame
    }

    public enum ManualAssignmentType
    {
        None = 0,
        Machine = 1,
        Room = 2
    }

    /// <summary>
    /// Reassigns a worker in order: path check for any type but Room, removal of the old
    /// assignment, cancelling a conflicting current task, claiming the machine or joining the room,
    /// and finally storing the new ManualAssignment. When no path exists a notification is raised
    /// and the worker keeps its old assignment.
    /// </summary>
    public static void ChangeManualAssignment(Entity worker, Worker.ManualAssignment assignment)
    {
        EntityManager dstManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        if (assignment.Type != Worker.ManualAssignmentType.Room)
        {
            var pathFinder = dstManager.World.GetExistingSystem<RoomGraph>().PathFinder;
            // The node list only serves the path query and is freed right after; only the found
            // flag is used.
            var pathNodes = new NativeList<PathNode>(64, Allocator.Temp);
            var from = dstManager.GetComponentData<Translation>(worker).Value;
            var to = dstManager.GetComponentData<Translation>(assignment.Target).Value;
            var foundPath = pathFinder.FindPath(from, to, pathNodes, PathFinderFlags.None);
            pathNodes.Dispose();

            if (!foundPath)
            {
                // show no path notification
                GameEvent.Create(new NotificationEvent
                {
                    TextKey = "Notification/WorkerNoPath",
                    NPC = worker
                }, true);
                return;
            }
        }

        // Clearing first keeps one manual assignment per worker and drops its old machine claim or
        // room entry, possibly cancelling an operate task, before the new records are written.
        RemoveManualAssignment(worker);

        // Cancel existing tasks if it conflicts with new assignment
        if (!dstManager.HasComponent<Worker.Resting>(worker) &&
            !dstManager.HasComponent<Worker.MoodBreak>(worker) &&
            dstManager.HasComponent<NPC.CurrentTask>(worker))
        {
            // A worker resting, on a mood break or without a task is left alone. For a room, only
            // an operate task on a machine in another room conflicts; for a machine, any task
            // other than operating that exact machine conflicts.
            var task = dstManager.GetComponentData<NPC.CurrentTask>(worker).Task;
            var invalid = false;
            if (assignment.Type == ManualAssignmentType.Room)
            {
                if (dstManager.HasComponent<WorkerTaskOperate>(task))
                {
                    // The operated machine's RoomContent gives its room, which is compared with
                    // the target room.
                    if (dstManager.GetComponentData<RoomContent>(
                        dstManager.GetComponentData<WorkerTaskOperate>(task).Machine).Room !=
                        assignment.Target)
                        invalid = true;
                }
            }
            else
            {
                if (!dstManager.HasComponent<WorkerTaskOperate>(task))
                    invalid = true;
                else if (dstManager.GetComponentData<WorkerTaskOperate>(task).Machine !=
                    assignment.Target)
                    invalid = true;
            }

            if (invalid) NPCTask.CancelTask(task, worker, true);
        }

        if (assignment.Type == ManualAssignmentType.Machine)
        {
            // Whoever is operating the machine now has their task tagged with NPCTask.Cancel
            // rather than cancelled in place.
            if (dstManager.HasComponent<Equipment.HasOperator>(assignment.Target))
            {
                var operatorNpc = dstManager.GetComponentData<Equipment.HasOperator>(assignment.Target).Worker;
                var workerTask = dstManager.GetComponentData<NPC.CurrentTask>(operatorNpc).Task;
                dstManager.AddComponent<NPCTask.Cancel>(workerTask);
            }

            if (dstManager.HasComponent<Equipment.AssignedOperator>(assignment.Target))
            {
                var assignedNpc =
                    dstManager.GetComponentData<Equipment.AssignedOperator>(assignment.Target).Worker;
                // The worker's own claim was already removed above, so only another worker is
                // unassigned, which also drops that worker's ManualAssignment.
                if (assignedNpc != worker)
                    RemoveManualAssignment(assignedNpc);
            }

            dstManager.AddComponentData(assignment.Target, new Equipment.AssignedOperator
            {
                Worker = worker
            });
        }
        else if (assignment.Type == ManualAssignmentType.Room)
        {
            // Appended without a duplicate check; the earlier RemoveManualAssignment call already
            // took this worker out of the room it was previously assigned to.
            var buffer = dstManager.GetBuffer<Room.AssignedWorker>(assignment.Target);
            buffer.Add(new Room.AssignedWorker
            {
                Worker = worker
            });
        }

        // Stored last, so the early no-path return leaves the worker's ManualAssignment unchanged.
        dstManager.AddComponentData(worker, assignment);
    }

    /// <summary>
    /// Undoes a manual assignment and does nothing if the worker has none. The ManualAssignment is
    /// read before its removal at the end because its Target says which machine or room to clean
    /// up.
    /// </summary>
    public static void RemoveManualAssignment(Entity worker)
    {
        EntityManager dstManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        if (!dstManager.HasComponent<ManualAssignment>(worker))
            return;

        var oldAssignment = dstManager.GetComponentData<ManualAssignment>(worker);
        if (oldAssignment.Type == ManualAssignmentType.Machine)
        {
            dstManager.RemoveComponent<Equipment.AssignedOperator>(oldAssignment.Target);

            if (dstManager.HasComponent<NPC.CurrentTask>(worker))
            {
                var task = dstManager.GetComponentData<NPC.CurrentTask>(worker).Task;
                // Any operate task is tagged for cancelling, whichever machine it targets.
                if(dstManager.HasComponent<WorkerTaskOperate>(task))
                    dstManager.AddComponent<NPCTask.Cancel>(task);
            }
        }
        else if (oldAssignment.Type == ManualAssignmentType.Room)
        {
            var buffer = dstManager.GetBuffer<Room.AssignedWorker>(oldAssignment.Target);
            for (int i = 0; i < buffer.Length; ++i)
            {
                // Only the first matching entry is removed.
                if (buffer[i].Worker == worker)
                {
                    buffer.RemoveAt(i);
                    break;
                }
            }
        }

        dstManager.RemoveComponent<ManualAssignment>(worker);
    }

    // Vacation
    public struct CheckRest : IComponentData
    {
        public bool WasWorkFinished;
    }

    public enum MoodState
    {
        None,
        Angry,
        Unhappy,
        Neutral,
        Happy,
        Ecstatic
    }

    public enum ActionType
    {
        None,
        Move,
        GetItem,
        PutItem,
        Operate,
    }

    /// <summary>
    /// Starts a dismissal without destroying anything: a SoulMirror clone with a task gets a
    /// disappear animation task, other workers with a task have it cancelled, the manual assignment
    /// is dropped, and the Dismissed tag is added, which DismissWorkers acts on once the worker
    /// also has NPC.Idle. A WorkerDismissed event is raised last.
    /// </summary>
    public static void DismissWorker(Entity worker)
    {
        Debug.Log($"Dismiss worker {worker}");
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (em.HasComponent<NPC.CurrentTask>(worker))
        {
            if (em.HasComponent<SoulMirror.Clone>(worker))
            {
                // play disappear animation
                NPC.CreateTask<NPCTaskPlayAnimation>(em, worker, Entity.Null,
                    new NPCTaskPlayAnimation
                    {
                        AnimationName = "Bubble Buddy Disappear"
                    });
            }
            else
                NPCTask.CancelTask(em.GetComponentData<NPC.CurrentTask>(worker).Task, worker, true);
        }
        RemoveManualAssignment(worker);
        em.AddComponent<Dismissed>(worker);
        GameEvent.Create(new WorkerDismissed()
        {
            Worker = worker
        }, false);
    }

    /// <summary>
    /// Builds a worker on an empty entity with no prefab: position, prefab asset id, idle tag,
    /// NumSkills zeroed skills, an inventory registered in its InventoryEntities buffer, NPC.State,
    /// a default Worker.State and empty action and path buffers.
    /// </summary>
    public static Entity CreateWorker(string prefabAssetId, float3 initialPosition)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        // get an approximate worker count for naming purposes
        var workerQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        var workerCount = workerQuery.CalculateEntityCount();

        // The count is taken before this entity exists, so with 3 entities in the AssignOrders
        // worker query the new one is named Worker 4.
        var name = $"Worker {workerCount + 1}";

        var worker = em.CreateEntity();
        var state = new NPC.State { Name = name };

        em.AddComponentData(worker, new Translation { Value = initialPosition });
        em.AddComponentData(worker, new MonoPrefab
        {
            AssetId = prefabAssetId
        });
        em.AddComponent<NPC.CurrentActionTarget>(worker);
        em.AddComponent<NPC.Idle>(worker);

        var skills = em.AddBuffer<Skill>(worker);
        for (int i = 0; i < NumSkills; ++i)
        {
            skills.Add(new Skill());
        }

        em.AddBuffer<Inventory.InventoryEntities>(worker);
        var (inventoryEntity, inventoryHolder) = Inventory.CreateInventory(worker, false, "Worker Inventory");
        state.Inventory = inventoryEntity;
        var inventories = em.GetBuffer<Inventory.InventoryEntities>(worker);
        inventories.Add(new Inventory.InventoryEntities
        {
            Value = state.Inventory
        });
        // NPC.State is added only after its Inventory field is filled.
        em.AddComponentData(worker, state);
        em.AddComponent<Worker.State>(worker);
        em.AddBuffer<NPC.Action>(worker);
        em.AddBuffer<PathNode>(worker);

        em.AddComponentData(worker, new DebugName() { Value = name });

        return worker;
    }

    /// <summary>
    /// Clones the prefab registered under prefabId, or logs an error and returns Entity.Null when
    /// none is found, then overrides skins, name, stamina, mood, inventory, position, room and
    /// assignment data on the copy.
    /// </summary>
    public static Entity InstantiateWorker(string prefabId, float3 initialPosition, string name = null, string template = null, SkillType profession = SkillType.Greasing)
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        Entity workerPrefab = EntityPrefabManager.GetPrefab(prefabId);
        if (workerPrefab == Entity.Null)
        {
            Debug.LogError("Worker prefab " + prefabId + " not found");
            return Entity.Null;
        }

        // get an approximate worker count for naming purposes
        var workerQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        var workerCount = workerQuery.CalculateEntityCount();

        var worker = em.Instantiate(workerPrefab);
        em.GetComponentData<EntityPrefab>(worker);

        // skins
        var animationSkin = em.GetComponentData<AnimationSkin>(worker);
        // The base skin is the template argument, or "Template" when that is null or empty.
        if (!string.IsNullOrEmpty(template))
        {
            animationSkin.DefaultSkinName = template;
        }
        else
        {
            animationSkin.DefaultSkinName = "Template";
        }
        // Each profession picks its uniform; None has no case and keeps the prefab's uniform.
        switch (profession)
        {
            case SkillType.Administration:
                animationSkin.UniformSkinName = "Manager Sand";
                break;
            case SkillType.Alchemy:
                animationSkin.UniformSkinName = "Alchemist Sand";
                break;
            case SkillType.Greasing:
                animationSkin.UniformSkinName = "Greaser Sand";
                break;
            case SkillType.Machinery:
                animationSkin.UniformSkinName = "Operator Sand";
                break;
            case SkillType.Sales:
                animationSkin.UniformSkinName = "Clerk Sand";
                break;
            case SkillType.Gardening:
                animationSkin.UniformSkinName = "Gardener Sand";
                break;
        }

        // witch hack
        if (animationSkin.DefaultSkinName.ToString().ToLower().Contains("witch"))
        {
            // A base skin whose name contains witch, in any letter case, overrides the profession
            // uniform and prefixes animation names with Witch/.
            animationSkin.UniformSkinName = "Special Trailer Witch Rose";
            em.AddComponentData<AnimationNamePrefix>(worker, new AnimationNamePrefix
            {
                Prefix = "Witch/"
            });
        }

        // hack in case we don't have a uniform skin and don't specify otherwise
        if (string.IsNullOrEmpty(animationSkin.UniformSkinName.ToString()) || animationSkin.UniformSkinName.ToString().ToLower().Contains("uniform"))
        {
            // Runs after the witch override, so only an empty uniform or one whose name contains
            // uniform falls back to the greaser skin.
            animationSkin.UniformSkinName = "Greaser Sand";
        }

        em.SetComponentData(worker, animationSkin);

        var modifiers = em.AddBuffer<Stats.NPCStatModifier>(worker);

        // NPC.State is held in this local copy until the write below, so name, inventory and
        // current room are set on it first; any NPC.State write made elsewhere in between would be
        // overwritten.
        var state = em.GetComponentData<NPC.State>(worker);
        // data with custom values
        if (!string.IsNullOrEmpty(name))
        {
            state.Name = name;
            em.SetComponentData(worker, new DebugName() { Value = name });
        }
        else
        {
            var generatedName = $"Worker {workerCount + 1}";
            state.Name = generatedName;
            em.SetComponentData(worker, new DebugName() { Value = generatedName });
        }

        var stamina = new NPC.Stamina();
        // Random.Range with ints excludes the upper bound, so base stamina is 17–22; the
        // unmodified copy is the base that UpdateSkillValues scales.
        stamina.MaxStamina = UnityEngine.Random.Range(17, 23);
        stamina.UnmodifiedMaxStamina = stamina.MaxStamina;
        stamina.CurrentStamina = stamina.MaxStamina;
        em.SetComponentData(worker, stamina);

        var workerState = em.GetComponentData<Worker.State>(worker);
        workerState.Mood = GameManager.Config.workers.workerStartingMood;
        workerState.PromotionSeed = (uint)UnityEngine.Random.Range(1f, (float)uint.MaxValue);
        em.SetComponentData(worker, workerState);

        // Add `Entity` of `Inventory` object to `Worker` component and register the `Inventory` into NPC's inventories.
        em.AddBuffer<Inventory.InventoryEntities>(worker);
        // The inventory label comes from the name argument, not the generated name.
        var (inventoryEntity, inventoryHolder) = Inventory.CreateInventory(worker, false, name + " Inventory");
        state.Inventory = inventoryEntity;
        var inventories = em.GetBuffer<Inventory.InventoryEntities>(worker);
        inventories.Add(new Inventory.InventoryEntities
        {
            Value = state.Inventory
        });

        em.SetComponentData(worker, new Translation { Value = initialPosition });

        // set initial room
        var pathFinder = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().PathFinder;
        // The starting room is the one holding the tile under initialPosition, looked up in the
        // path finder's room data.
        state.CurrentRoom = House.RoomAtTilePosition(House.WorldToTile(initialPosition), pathFinder.Rooms);

        em.SetComponentData(worker, state);

        var linkedEntityGroup = em.AddBuffer<LinkedEntityGroup>(worker);
        // Linking the inventory entity makes EntityManager destroy it together with the worker,
        // including when DismissWorkers destroys the worker.
        linkedEntityGroup.Add(new LinkedEntityGroup { Value = state.Inventory });

        em.AddBuffer<Worker.Assignment>(worker);
        // BitField32 from ushort.MaxValue sets bits 0–15, covering every SkillType index 0–5.
        em.AddComponentData(worker, new WorkerAssignments.SkillFilter()
        {
            Skills = new BitField32(ushort.MaxValue)
        });

        return worker;
    }
}
