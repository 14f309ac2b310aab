/*
 * Tracks which research items are unlocked and reacts to unlocks. The authoritative list is a
 * dynamic buffer on the research singleton entity. The UnlockResearchItems system holds a hash-set
 * mirror of it, which lookups use and CheckResearchItemGoals rebuilds from the buffer. Unlocks
 * arrive as ResearchUnlockedEvent entities handled by the system or through UnlockItem. Both
 * append to buffer and set, raise a notification, may show a banner and run the item's Lua script,
 * then recheck goals. Initialize needs the system to exist, since it fills the system's goal and
 * item IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;


public class Research
{
    public void Initialize(Entity entity)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        entityManager.AddComponent<ResearchItems>(entity);
        entityManager.AddBuffer<UnlockedResearchItem>(entity);

        entityManager.AddComponentData(entity, new DebugName { Value = "Research" });

        // Each prefab's construction data gets the ID of the research that unlocks it; the
        // post-load callback repeats this and resyncs the set after a load.
        SetEntityPrefabDependencies();
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);

        var system = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UnlockResearchItems>();
        // These IDs are looked up once by name and stored on the system for CheckResearchItemGoals
        // to compare against.
        system.inventorId = Database.GetItem<Database.Goal>("Inventor").Id;
        system.getNoticedId = Database.GetItem<Database.Goal>("GetNoticed").Id;
        system.artAndScienceId = Database.GetItem<Database.Goal>("ArtAndScience").Id;
        system.officeBasicsId = Database.GetItem<Database.ResearchItem>("OfficeBasics").Id;
        system.fineArtBottlesId = Database.GetItem<Database.ResearchItem>("FineArtBottles").Id;
        system.advancedMachineryId = Database.GetItem<Database.ResearchItem>("AdvancedMachinery").Id;
        system.advancedOfficesId = Database.GetItem<Database.ResearchItem>("AdvancedOffices").Id;
    }

    [UpdateInGroup(typeof(PlanningSystemGroup))]
    public partial class UnlockResearchItems : SystemBase
    {
        /// <summary>
        /// Mirror of the UnlockedResearchItem buffer for fast Contains checks. It is allocated
        /// persistently in OnCreate, disposed in OnDestroy, and cleared and refilled by
        /// CheckResearchItemGoals.
        /// </summary>
        public NativeHashSet<Guid> unlockedItems;

        public Guid inventorId;
        public Guid getNoticedId;
        public Guid artAndScienceId;
        public Guid officeBasicsId;
        public Guid fineArtBottlesId;
        public Guid advancedMachineryId;
        public Guid advancedOfficesId;

        private EntityQuery _unlockQuery;

        protected override void OnCreate()
        {
            RequireSingletonForUpdate<GameInitialized>();

            unlockedItems = new NativeHashSet<Guid>(128, Allocator.Persistent);

            _unlockQuery = GetEntityQuery(typeof(ResearchUnlockedEvent));
        }

        protected override void OnDestroy()
        {
            unlockedItems.Dispose();
        }

        protected override void OnUpdate()
        {
            // Notifications from this system are recorded into the equipment command buffer and
            // created when it plays back, whereas UnlockItem creates them at once.
            var commandBuffer = World.GetOrCreateSystem<EquipmentCommandBufferSystem>().CreateCommandBuffer();

            var entity = GetSingletonEntity<ResearchItems>();
            var unlockedItemsBuffer = GetBuffer<UnlockedResearchItem>(entity);
            var unlockedItemsSet = unlockedItems;

            var unlockEvents = _unlockQuery.ToComponentDataArray<ResearchUnlockedEvent>(Allocator.TempJob);
            foreach (var unlockedItem in unlockEvents)
            {
                unlockedItemsBuffer.Add(new UnlockedResearchItem { Id = unlockedItem.Id });
                unlockedItemsSet.Add(unlockedItem.Id);
                GameEvent.Create<NotificationEvent>(commandBuffer, new NotificationEvent
                {
                    TextKey = "Notification/ResearchComplete",
                    ResearchId = unlockedItem.Id
                });

                var unlockedItemData = Database.GetItem<Database.ResearchItem>(unlockedItem.Id);
                // The {research} placeholder is stripped from the localized title, and the item is
                // named instead through a subtitle key of the form Research/<name>/Name.
                var titelText = Localize.GetText("Notification/ResearchComplete").Replace("{research}", "");
                NoticeBannerSystem.ShowBanner(new PendingNoticeBanner
                {
                    TitleKey = titelText,
                    TitleValue = "",
                    SubtitleKey = "Research/" + unlockedItemData.Name + "/Name"
                });

                if (!string.IsNullOrEmpty(unlockedItemData.RunScriptOnUnlock))
                {
                    Lua.Run(unlockedItemData.RunScriptOnUnlock);
                }
            }

            unlockEvents.Dispose();
            
            // This runs on every update that passes the singleton requirement, even with no
            // events, rebuilding the set and re-evaluating goals.
            GameManager.Research.CheckResearchItemGoals();
        }
    }

    public Entity GetEntity()
    {
        return GameManager.Singletons.GetEntity<ResearchItems>();
    }

    /// <summary>
    /// Reads only the mirrored set, so the answer reflects the last rebuild or unlock call.
    /// </summary>
    public bool IsItemUnlocked(Guid id)
    {
        return World.DefaultGameObjectInjectionWorld
            .GetExistingSystem<UnlockResearchItems>().unlockedItems.Contains(id);
    }

    public bool IsIngredientGroupUnlocked(Guid groupId, out Guid unlockItemId)
    {
        unlockItemId = Guid.Empty;
        // The first research item in database order that has an unlock naming this group decides
        // the result. A group named by no item counts as unlocked and leaves unlockItemId empty.
        // Unlocks without a group carry Guid.Empty, so a query for Guid.Empty matches them.
        foreach (var data in Database.GetItems<Database.ResearchItem>())
        {
            if (data.Unlocks == null)
            {
                continue;
            }

            foreach (var unlock in data.Unlocks)
            {
                if (unlock.IngredientGroupId == groupId)
                {
                    unlockItemId = data.Id;
                    return IsItemUnlocked(data.Id);
                }
            }
        }

        return true;
    }

    public void UnlockItem(Guid id, bool suppressBanner = false)
    {
        var unlockResearchItems = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UnlockResearchItems>();
        // Empty IDs and IDs already in the set are ignored, so this path never adds a duplicate
        // buffer entry.
        if (id == Guid.Empty || unlockResearchItems.unlockedItems.Contains(id))
        {
            return;
        }

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var unlockBuffer = entityManager.GetBuffer<UnlockedResearchItem>(GetEntity());
        unlockBuffer.Add(new UnlockedResearchItem { Id = id });
        unlockResearchItems.unlockedItems.Add(id);

        GameEvent.Create<NotificationEvent>(new NotificationEvent
        {
            TextKey = "Notification/ResearchComplete",
            ResearchId = id
        });

        var data = Database.GetItem<Database.ResearchItem>(id);

        // suppressBanner skips only the banner; the notification, the Lua script and the goal
        // check still run.
        if (!suppressBanner)
        {
            var titelText = Localize.GetText("Notification/ResearchComplete").Replace("{research}", "");
            NoticeBannerSystem.ShowBanner(new PendingNoticeBanner
            {
                TitleKey = titelText,
                TitleValue = "",
                SubtitleKey = "Research/" + data.Name + "/Name"
            });
        }

        if (!string.IsNullOrEmpty(data.RunScriptOnUnlock))
        {
            Lua.Run(data.RunScriptOnUnlock);
        }

        CheckResearchItemGoals();
    }

    /// <summary>
    /// Removes the ID from the set and the first matching buffer entry. No notification is raised,
    /// and goals are not rechecked here.
    /// </summary>
    public void LockItem(Guid id)
    {
        var unlockResearchItems = World.DefaultGameObjectInjectionWorld.GetExistingSystem<UnlockResearchItems>();
        if (id == Guid.Empty || !unlockResearchItems.unlockedItems.Contains(id))
        {
            return;
        }

        unlockResearchItems.unlockedItems.Remove(id);

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var unlockBuffer = entityManager.GetBuffer<UnlockedResearchItem>(GetEntity());
        for (var i = 0; i < unlockBuffer.Length; ++i)
        {
            if (unlockBuffer[i].Id == id)
            {
                unlockBuffer.RemoveAt(i);
                break;
            }
        }
    }

    public Database.ResearchItem GetItem(Guid id)
    {
        return Database.GetItem<Database.ResearchItem>(id);
    }

    /// <summary>
    /// States are tested in order: Completed if the ID is in the set. Ongoing if the work-phase
    /// status belongs to this item and has phases in progress or done, with phasesRemaining =
    /// NumPhases - NumCompletedPhases (4 phases, 1 done gives 3). Otherwise Available with the full
    /// phase count, else Unavailable with MissingDependencies.
    /// </summary>
    public ResearchState GetItemState(Guid id, out int phasesRemaining, out ResearchTree.ItemMissing itemMissing)
    {
        phasesRemaining = 0;
        itemMissing = ResearchTree.ItemMissing.None;
        
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var system = entityManager.World.GetExistingSystem<UnlockResearchItems>();
        if (system.unlockedItems.Contains(id))
        {
            return ResearchState.Completed;
        }

        var status = WorkPhaseManager.GetStatus(id, Entity.Null);
        if (status.ItemId == id)
        {
            if (status.PhasesInProgress > 0 || status.NumCompletedPhases > 0)
            {
                phasesRemaining = status.NumPhases - status.NumCompletedPhases;
                return ResearchState.Ongoing;
            }
        }

        var data = GetItem(id);
        phasesRemaining = data.NumPhases;
        if (data.Prerequisites.Length == 0)
        {
            return ResearchState.Available;
        }

        // A single unlocked prerequisite is enough to make the item available; they are not all
        // required.
        foreach (var parentId in data.Prerequisites)
        {
            if (system.unlockedItems.Contains(parentId))
            {
                return ResearchState.Available;
            }
        }

        itemMissing = ResearchTree.ItemMissing.MissingDependencies;
        return ResearchState.Unavailable;
    }

    /// <summary>
    /// Matches every prefab GUID listed in research unlocks against the queried prefab entities by
    /// linear scan and writes that research item's ID into ConstructionData. If several items list
    /// the same prefab, the one processed last wins.
    /// </summary>
    private void SetEntityPrefabDependencies()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        // Create a map from entity prefab GUID to entity id
        var query = entityManager.CreateEntityQuery(
            ComponentType.ReadOnly<ConstructionData>(), 
            ComponentType.ReadOnly<EntityPrefab>(), 
            ComponentType.ReadOnly<Prefab>());
        // Both arrays come from the same query, so index i refers to the same prefab in each.
        var entityIds = query.ToEntityArray(Allocator.Temp);
        var entityGuids = query.ToComponentDataArray<EntityPrefab>(Allocator.Temp);

        foreach (var data in Database.GetItems<Database.ResearchItem>())
        {
            if (data.Unlocks == null)
            {
                continue;
            }

            foreach (var unlock in data.Unlocks)
            {
                if (unlock.EntityPrefabIds == null)
                {
                    continue;
                }

                foreach (var guid in unlock.EntityPrefabIds)
                {
                    for (var i = 0; i < entityGuids.Length; ++i)
                    {
                        if (entityGuids[i].Id == guid)
                        {
                            var constructionData = entityManager.GetComponentData<ConstructionData>(entityIds[i]);
                            constructionData.ResearchUnlockId = data.Id;
                            entityManager.SetComponentData(entityIds[i], constructionData);
                            break;
                        }
                    }
                }
            }
        }

        entityIds.Dispose();
        entityGuids.Dispose();
        query.Dispose();
    }
    
    private void OnAfterLoad(EntityManager manager)
    {
        // The set is rebuilt from the loaded buffer before the prefab links are refreshed.
        CheckResearchItemGoals();
        SetEntityPrefabDependencies();
    }

    /// <summary>
    /// Clears the mirror set and refills it from the buffer. The research achievement is granted
    /// once the unlocked count reaches the configured threshold, and subgoals are marked for
    /// specific items.
    /// </summary>
    public void CheckResearchItemGoals()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var unlockResearchItems = entityManager.World.GetExistingSystem<UnlockResearchItems>();
        unlockResearchItems.unlockedItems.Clear();
        // The buffer is copied to a TempJob array, disposed at the end, so the loop does not hold
        // a DynamicBuffer that a structural change could invalidate.
        var unlockedItems = entityManager.GetBuffer<UnlockedResearchItem>(GetEntity()).ToNativeArray(Allocator.TempJob);
        
        if (unlockedItems.Length >= GameManager.Config.achievements.numResearchGoalsUnlocked)
        {
            GameManager.Instance.Achievements.UnlockAchievement("ACH_RESEARCH_GOALS");
        }
        
        foreach (var unlockedItem in unlockedItems)
        {
            unlockResearchItems.unlockedItems.Add(unlockedItem.Id);
            // OfficeBasics completes subgoal 1 of GetNoticed; while Inventor is Unlocked, its
            // subgoals 0, 1 and 2 map to FineArtBottles, AdvancedMachinery and AdvancedOffices.
            if (unlockedItem.Id == unlockResearchItems.officeBasicsId &&
                GameManager.Goals.GetGoalStatus(unlockResearchItems.getNoticedId) == Database.Goal.Status.Unlocked)
            {
                GameManager.Goals.SetSubgoalStatus(unlockResearchItems.getNoticedId, 1, Database.Goal.Status.Done);
            }
            
            if (GameManager.Goals.GetGoalStatus(unlockResearchItems.inventorId) == Database.Goal.Status.Unlocked)
            {
                if (unlockedItem.Id == unlockResearchItems.fineArtBottlesId)
                {
                    GameManager.Goals.SetSubgoalStatus(unlockResearchItems.inventorId, 0, Database.Goal.Status.Done);   
                }

                if (unlockedItem.Id == unlockResearchItems.advancedMachineryId)
                {
                    GameManager.Goals.SetSubgoalStatus(unlockResearchItems.inventorId, 1, Database.Goal.Status.Done);
                }

                if (unlockedItem.Id == unlockResearchItems.advancedOfficesId)
                {
                    GameManager.Goals.SetSubgoalStatus(unlockResearchItems.inventorId, 2, Database.Goal.Status.Done);
                }
            }

            // The count is taken from the set as rebuilt so far. The ArtAndScience subgoal is
            // therefore marked from the third processed item onward, and never with only two
            // unlocked items.
            if (unlockResearchItems.unlockedItems.Count() >= 3 &&
                GameManager.Goals.GetGoalStatus(unlockResearchItems.artAndScienceId) == Database.Goal.Status.Unlocked)
            {
                GameManager.Goals.SetSubgoalStatus(unlockResearchItems.artAndScienceId, 1, Database.Goal.Status.Done);
            }
        }

        unlockedItems.Dispose();
    }
}
