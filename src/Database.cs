/*
 * Static lookups over one database entity whose DatabaseStorage holds every item list by type and
 * a Guid index to the same items. DatabaseSystem creates that entity when it is created. The first
 * OnUpdate that finds it without the Initialized tag calls ConvertDatabase, captures the storage
 * and tags the entity. It then builds the caches that other lookups read: customer groups per
 * potion category, ingredient to group, and worker traits. The seed map is filled separately by
 * PostAssetInit. Save and load callbacks keep the database out of the save world and rebuild it
 * from assets after loading. Each static getter finds the system through the default world, so it
 * only works once that system exists and has initialized.
 */
using System;
using Unity.Entities;
using UnityEngine;
using Unity.Collections;
using System.Collections.Generic;
using System.Collections;
using System.Text;

public partial class Database
{
    public struct Initialized : IComponentData
    {
    }

    #region "Database Definitions"

    /// <summary>
    /// Managed component holding the whole database. Data maps an item type to the list of its
    /// items, and Index maps an item Id to the boxed item. The getters below read both through the
    /// system's Storage field, which OnUpdate or OnAfterLoad sets after ConvertDatabase has run.
    /// </summary>
    public class DatabaseStorage : IComponentData
    {
        public Dictionary<System.Type, System.Collections.IList> Data;
        public Dictionary<System.Guid, object> Index;
    }

    /// <summary>
    /// Returns the system's DatabaseEntity, which stays at its default value until OnUpdate or
    /// OnAfterLoad assigns it.
    /// </summary>
    public static Entity GetEntity()
    {
        return World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().DatabaseEntity;
    }

    public static bool Contains(Guid id)
    {
        return World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().Storage.Index.ContainsKey(id);
    }

    /// <summary>
    /// Linear scan of the list stored for T, comparing names with ordinal string equality. The
    /// dictionary indexer throws if no list was ever stored for T, unlike GetItems, which returns
    /// null.
    /// </summary>
    public static bool Contains<T>(string name)
    {
        var storage = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().Storage;

        foreach(IDatabaseItem item in storage.Data[typeof(T)])
        {
            if (item.Name == name)
                return true;
        }
        return false;

    }

    public static System.Guid GetIngredientGroup(System.Guid ingredientId)
    {
        // TryGetValue leaves group at Guid.Empty on a miss, so an unknown ingredient or an empty
        // cache yields Guid.Empty rather than an exception.
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().ingredientGroupCache.TryGetValue(ingredientId, out var group);
        return group;
    }

    public static System.Guid GetIngredientForSeed(System.Guid seedArtifactId)
    {
        // Maps a seed prefab's EntityPrefab Id to the ingredient it grows into. The map stays
        // empty until PostAssetInit runs, and every lookup before that returns Guid.Empty.
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().seedToIngredientMap.TryGetValue(seedArtifactId, out var group);
        return group;
    }

    public static T GetItem<T>(System.Guid id)
    {
        var storage = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().Storage;

        // A missing Id returns default(T), which for the item structs is their all-default Default
        // value.
        if (storage.Index.ContainsKey(id) == false)
            return default(T);

        // Index values are boxed structs, so T must be the exact stored type; unboxing to any
        // other type throws InvalidCastException.
        return (T) storage.Index[id];
    }

    /// <summary>
    /// Returns the first item in list order whose Name matches, so when two items share a name, the
    /// later one cannot be reached here.
    /// </summary>
    public static T GetItem<T>(string name) where T : IDatabaseItem
    {
        var storage = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().Storage;

        foreach(IDatabaseItem item in storage.Data[typeof(T)])
        {
            if (item.Name == name)
                return (T) item;
        }
        return default(T);
    }

    public static IList<T> GetItems<T>()
    {
        var storage = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().Storage;

        // Returns null rather than throwing when no list exists for T. Callers that iterate the
        // result directly depend on the list having been registered.
        if (storage.Data.ContainsKey(typeof(T)) == false)
            return null;

        return (IList<T>) storage.Data[typeof(T)];
    }

    public static PotionCategoryCustomerGroups GetCustomerGroupsForPotionCategory(PotionCategory c)
    {
        // Throws for PotionCategory.None and Exquisites, which OnUpdate never adds, and fails if
        // called before OnUpdate has built the dictionary.
        return World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().potionCategoryCustomerGroups[c];
    }

    public interface IDatabaseItem
    {
        string Name { get; }
    }

    #region "Database Types"

    public enum IngredientRarity
    {
        Common,
        Rare
    }

    public struct Ingredient : IDatabaseItem
    {
        public Guid Id;
        public Guid GroupId;
        public string IngredientName;
        public PotionEffect[] Effects;
        public int BasePrice;
        public IngredientRarity Rarity;
        public int MaxDailyWholesalesAmount;

        public string Name => IngredientName;
        /// <summary>
        /// The localization key is built from the internal name, for example "Ingredient_X/Name"
        /// for an ingredient named X.
        /// </summary>
        public string LocalizedName => Localize.GetText("Ingredient_"+Name+"/Name");

        public static Ingredient Default { get { return default(Ingredient); } }
    }

    public static Ingredient GetIngredient(string id)
    {
        var storage = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().Storage;

        // Same first-match-by-name search as GetItem<Ingredient>, returning a default Ingredient
        // with an empty Id when nothing matches.
        foreach(Ingredient item in storage.Data[typeof(Ingredient)])
            if (item.Name.ToString() == id)
                return item;

        return default;
    }

    public struct IngredientGroup : IDatabaseItem
    {
        public Guid Id;
        public bool Hidden;
        public string GroupName;
        public string ShortName;
        public IngredientSplitGroup SplitType;
        public Guid ResearchUnlockId;

        public string Name => GroupName;
        public string LocalizedName => Localize.GetText("IngredientGroup_"+Name+"/Name");

        public static IngredientGroup Default { get { return default(IngredientGroup); } }
    }

    public static IngredientGroup GetIngredientGroup(string id)
    {
        var storage = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().Storage;

        foreach(IngredientGroup item in storage.Data[typeof(IngredientGroup)])
            if (item.Name.ToString() == id)
                return item;

        return default;
    }

    public struct IngredientProcess : IDatabaseItem
    {
        public Guid Id;
        public string ProcessName;
        public Guid InputGroupId;
        public IngredientProcessResult Process;
        public Guid ResearchUnlockId;
        public string AudioID;

        public string Name => ProcessName;
        public string LocalizedName => Localize.GetText("Process_"+Name+"/Name");

        public static IngredientProcess Default { get { return default(IngredientProcess); } }
    }

    public static IngredientProcess FindProcess(System.Guid ingredientGroupId, IngredientProcessResult process)
    {
        var storage = World.DefaultGameObjectInjectionWorld.GetExistingSystem<DatabaseSystem>().Storage;

        // An entry with an empty InputGroupId applies to every group. The first entry in list
        // order that passes both checks wins, so a generic entry listed before a group-specific
        // entry for the same process is returned instead of it.
        foreach(IngredientProcess item in storage.Data[typeof(IngredientProcess)])
            if (item.InputGroupId == System.Guid.Empty || item.InputGroupId == ingredientGroupId)
                if (item.Process == process)
                    return item;

        return default;
    }

    public struct PotionRecipe : IDatabaseItem
    {
        [Serializable]
        public struct TagPreference {
            public PotionTag Tag;
            public int Weight;
        }

        public Guid Id;
        public string RecipeName;
        public PotionCategory Category;
        public PotionEffect Effect;
        public PotionEffect Element;
        public int CauldronSlot;
        public float PreferredToxicity;
        public float DemandModifier;
        public TagPreference[] TagPreferences;

        public string Name => RecipeName;
        /// <summary>
        /// A default recipe has a null Name, so these properties return "" rather than building
        /// keys or sprite tags from null.
        /// </summary>
        public string LocalizedNameKey     => (Name is null ? "" : "Recipe_"+Name+"/Name");
        public string LocalizedName => (Name is null ? "" : Localize.GetText("Recipe_"+Name+"/Name"));
        /// <summary>
        /// Wraps the category icon and the recipe sprite in nobr so the icons stay on one line with
        /// each other. For a recipe named R, the result is the localized name, then the category
        /// icon text and then a sprite tag with name R.
        /// </summary>
        public string LocalizedNameWithIcons => (Name is null ? "" : $"{LocalizedName} <nobr>{Category.GetIconText()} {GetIconText()}</nobr>");

        public string GetIconText()
        {
            if (Name is null)
                return "";

            return $"<sprite name=\"{Name}\">";
        }

        public static PotionRecipe Default { get { return default(PotionRecipe); } }
    }

    public struct CustomerGroup : IDatabaseItem
    {
        public Guid Id;
        public string GroupName;
        public string EntityPrefabName;
        public string SkinPrefix;
        public PotionCategory[] PotionCategories;
        public Guid PetPotionRecipeId;

        public string Name => GroupName;
        public string LocalizedName => Localize.GetText("CustomerGroup_"+Name+"/Name");
        
        public static CustomerGroup Default { get { return default(CustomerGroup); } }
    }

    /// <summary>
    /// Customer group Ids split by where a potion category appears in each group's PotionCategories
    /// array: position 0 goes to majorGroups, and any later position goes to minorGroups.
    /// </summary>
    public class PotionCategoryCustomerGroups
    {
        public HashSet<Guid> majorGroups = new HashSet<Guid>(); // a set of CustomerGroup IDs
        public HashSet<Guid> minorGroups = new HashSet<Guid>();
    }

    #endregion // Database Types
    #region "Database System"

    // Database System

    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial class DatabaseSystem : SystemBase
    {
        public Entity DatabaseEntity;
        public DatabaseStorage Storage;
        public Dictionary<PotionCategory, PotionCategoryCustomerGroups> potionCategoryCustomerGroups;
        /// <summary>
        /// Persistent native maps that live as long as the system. OnDestroy disposes all three,
        /// and ReadTraitData clears and refills workerTraitLookup, keyed by the int value of the
        /// trait type.
        /// </summary>
        public NativeHashMap<Guid,Guid> ingredientGroupCache;
        public NativeHashMap<Guid,Guid> seedToIngredientMap;
        public NativeHashMap<int,WorkerTraitData> workerTraitLookup;
        EntityQuery _seedQuery;

        protected override void OnCreate()
        {
            // Create Database Storage
            var databaseEntity = EntityManager.CreateEntity();
            EntityManager.AddComponentData(databaseEntity, new DebugName { Value="Database" });
            // Data and Index are not set here. The code relies on ConvertDatabase, called from
            // OnUpdate, to fill this component before Storage is read from it.
            EntityManager.AddComponent<DatabaseStorage>(databaseEntity);

            // Prefab is listed explicitly because entity queries skip prefab entities unless the
            // Prefab component is part of the query. The seed prefabs are what PostAssetInit
            // reads.
            _seedQuery = GetEntityQuery(ComponentType.ReadOnly<SeedArtifact>(), ComponentType.ReadOnly<EntityPrefab>(), ComponentType.ReadOnly<Prefab>());

            // Populate cache of all ingredient groups to avoid looking up ingredient groups in deep loops
            // Apparently burst-deref of "GroupId" of an "Ingredient" struct sometimes corrupts entities, hence this strategy
            ingredientGroupCache = new NativeHashMap<Guid,Guid>(256, Allocator.Persistent);
            seedToIngredientMap = new NativeHashMap<Guid,Guid>(256, Allocator.Persistent);

            var values = Enum.GetValues(typeof(WorkerTrait));
            // Capacity is sized to the number of WorkerTrait enum values.
            workerTraitLookup = new NativeHashMap<int, WorkerTraitData>(values.Length, Allocator.Persistent);

            // Registers the callbacks that strip the database from saves and rebuild it after a
            // load.
            GameManager.SaveManager.AddPreSaveCallback(OnBeforeSave);
            GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
        }

        protected override void OnDestroy()
        {
            workerTraitLookup.Dispose();
            ingredientGroupCache.Dispose();
            seedToIngredientMap.Dispose();
        }

        public void PostAssetInit()
        {
            // Both arrays come from the same query, so index i in each refers to the same prefab
            // entity. That lets the loop pair its EntityPrefab Id with its SeedArtifact result.
            var seedArtifacts = _seedQuery.ToComponentDataArray<SeedArtifact>(Allocator.Temp);
            var prefabData= _seedQuery.ToComponentDataArray<EntityPrefab>(Allocator.Temp);

            for (int i = 0; i < seedArtifacts.Length; ++i)
            {
                seedToIngredientMap.Add(prefabData[i].Id, seedArtifacts[i].ResultIngredient);
            }
        }

        // We can't add trait data in IConvertGameObjectToEntity because of unique values so getting
        // the values has to get delayed until we process all the Worker Traits.
        // That's why this is a special function.
        public void ReadTraitData(Entity entity)
        {
            var values = Enum.GetValues(typeof(WorkerTrait));
            // Clearing first lets a later call replace the lookup instead of adding duplicate
            // keys.
            workerTraitLookup.Clear();

            var settingsList = GameManager.Config.workers.traitSettings.entries;
            // Every config entry goes both into a dynamic buffer on the given entity and into the
            // native lookup keyed by its trait type.
            var data = EntityManager.AddBuffer<WorkerTraitData>(entity);
            foreach (var item in settingsList)
            {
                data.Add(item);
                workerTraitLookup.Add((int)item.Type, item);
            }
        }

        void OnBeforeSave(EntityManager saveWorldManager)
        {
            // Runs on the save world's EntityManager, so only the copy being saved loses its
            // database entity. The database is rebuilt from assets in OnAfterLoad instead of being
            // restored from the save.
            var query = saveWorldManager.CreateEntityQuery(typeof(DatabaseStorage));
            saveWorldManager.DestroyEntity(query);
            query.Dispose();
        }

        void OnAfterLoad(EntityManager manager)
        {
            // Delete the save file version of the DB and create a fresh one
            {
                // Uses this system's own EntityManager, not the callback argument, and removes
                // every DatabaseStorage entity the load brought in.
                var query = EntityManager.CreateEntityQuery(typeof(DatabaseStorage));
                EntityManager.DestroyEntity(query);
                query.Dispose();
            }

            var databaseEntity = EntityManager.CreateEntity(typeof(DatabaseStorage));
            {
                EntityManager.AddComponentData(databaseEntity, new DebugName { Value="Database" });
            }
            // ConvertDatabase is expected to fill the freshly created DatabaseStorage before
            // GetComponentData reads it below.
            GameManager.Instance.DatabasePrefab.ConvertDatabase();

            // Inject the new data
            {
                // Logs the previous entity, because DatabaseEntity is reassigned on the next line.
                Debug.Log($"*** DB {DatabaseEntity}");
                DatabaseEntity = databaseEntity;
                Storage = EntityManager.GetComponentData<DatabaseStorage>(databaseEntity);
                // The Initialized tag stops OnUpdate from processing this entity. The customer
                // group and ingredient group caches therefore keep whatever the first
                // initialization built.
                EntityManager.AddComponent<Database.Initialized>(databaseEntity);
            }
        }

        protected override void OnUpdate()
        {
            // Structural changes are needed because AddComponent and ConvertDatabase run inside
            // the loop. Adding Initialized makes this a one-time pass for each storage entity.
            Entities
                .WithStructuralChanges()
                .WithAll<DatabaseStorage>()
                .WithNone<Initialized>()
                .ForEach((Entity entity, DatabaseStorage database) =>
                {
                    // The assumption here is that since the database manager actually gets destroyed between scene reloads,
                    // the component ref "Database mgr. component data" on the game object is retained.
                    // Meaning that the DBManager doesn't need to re-run DeclareReferencedPrefabs - hence we convert here.
                    // The alternative solution - since this attribute seems to be kept around - is to disable the following two lines.
                    GameManager.Instance.DatabasePrefab.ConvertDatabase();

                    Storage = EntityManager.GetComponentData<DatabaseStorage>(entity);
                    EntityManager.AddComponent<Initialized>(entity);

                    // Pre-generate customer group info
                    potionCategoryCustomerGroups = new Dictionary<PotionCategory, PotionCategoryCustomerGroups>();
                    foreach (PotionCategory pc in Enum.GetValues(typeof(PotionCategory)))
                    {
                        // None and Exquisites are skipped, so they get no entry and
                        // GetCustomerGroupsForPotionCategory throws for them.
                        if (pc == PotionCategory.None) continue;
                        if (pc == PotionCategory.Exquisites) continue;

                        var myGroups = new PotionCategoryCustomerGroups();

                        foreach (var cg in Database.GetItems<CustomerGroup>())
                        {
                            // Disabled customer groups are left out of both sets.
                            if (GameManager.Config.IsCustomerGroupEnabled(cg.Id) == false)
                                continue;

                            for (var i = 0; i < cg.PotionCategories.Length; ++i)
                            {
                                if (cg.PotionCategories[i] != pc)
                                    continue;

                                // Example: a group with PotionCategories [A, B] lands in A's
                                // majorGroups and in B's minorGroups. A group that lists the same
                                // category twice can end up in both of its sets.
                                if (i == 0) // First potion category is the major
                                    myGroups.majorGroups.Add(cg.Id);
                                else        // "Secondary potion categories" are the minor
                                    myGroups.minorGroups.Add(cg.Id);
                            }
                        }

                        potionCategoryCustomerGroups.Add(pc, myGroups);
                    }

                    // Populate ingredient group cache

                    foreach(var i in (IList<Database.Ingredient>) Storage.Data[typeof(Ingredient)])
                    {
                        // Add is given every ingredient Id, so each Id is expected to appear once
                        // in the ingredient list.
                        ingredientGroupCache.Add(i.Id,i.GroupId);
                    }

                    // Trait data is read after conversion, when the config entries are available,
                    // and is written to the database entity.
                    ReadTraitData(entity);

                    DatabaseEntity = entity;
                }).Run();
        }

    }
    #endregion // Database System

    // Goals

    public struct Goal : IDatabaseItem
    {
        public Guid Id;
        public bool Disabled;
        public string GoalName;
        public Goal.Status StartingStatus;
        public int SubgoalToTrack;
        public List<Subgoal> Subgoals;
        public string PrizeScript;
        public List<GoalDescription> DescriptionEntries;
        public List<string> RewardTexts;
        public int Milestone;

        public string Name => GoalName;
        public string LocalizedName => Localize.GetText("Goals/"+Name+"/Name");
        public string LocalizedFlavorText => Localize.GetText("Goals/"+Name+"/FlavorText");
        public string GetLocalizedRewards(Dictionary<string,string> values)
        {
            var sb = new StringBuilder();
            foreach (var str in RewardTexts)
            {
                // Each reward text is wrapped in braces after a bullet sprite, one per line. For
                // example, "Gold" becomes the SmallBullet sprite tag followed by "{Gold}".
                sb.AppendFormat("<sprite name=\"SmallBullet\">{0}{1}{2}\n", "{", str, "}");
            }
            // Trims only the last trailing newline run before Utils.ExpandVariables receives the
            // text together with the values dictionary.
            return Utils.ExpandVariables(sb.ToString().TrimEnd(new char[]{'\n'}), values);
        }

        [System.Serializable]
        public class Subgoal 
        {
            public TrackingType GoalTrackingType;
            public GlobalStatType TriggerStatType;
            public float TriggerStatValue;
            public int NumProgressSteps;

            [HideInInspector]
            public GoalStatus Status;
        }

        public enum Status
        {
            Locked,
            Unlocked,
            Done,
        }

        public enum TrackingType
        {
            None,
            PotionCategorySales,
            Time,
            Progress,
        }

        public enum ProgressFormat
        {
            None,
            Value,
            Percentage,
            Time,
        }
    }


    // Campaigns, strategies, actions
    // Launch campaigns and strategies are achievements granted on the
    // first successful completion of the associated marketing action.
    // The "campaigns" and "strategies" in marketing action UI are the
    // conditionally available repeatable actions.

    public struct LaunchMarketingCampaign : IDatabaseItem
    {
        public Guid Id;
        public string CampaignName;
        public int BonusTier;
        public int Cost;
        public Guid ResearchUnlockId;

        public string Name => CampaignName;
        public string LocalizedName => Localize.GetText("LaunchMarketing/"+CampaignName+"/Name");
    }


    // aka boost
    public struct LaunchMarketingStrategy : IDatabaseItem
    {
        public Guid Id;
        public string StrategyName;
        public PotionCategory[] PotionCategories; // restrictions: "" or "potion_category"
        public PotionTag[] PotionTags; // restrictions: "", "potion_tags" or "!potion_tags"
        public float BaseSuccessChance;
        public float CampaignTierBonus;
        public float TPCost;
        public float Cooldown;
        public Guid ResearchUnlockId;

        public string Name => StrategyName;
        public string LocalizedName => Localize.GetText("LaunchMarketing/"+StrategyName+"/Name");
    }

    public struct MarketingAction : IDatabaseItem
    {
        public enum State
        {
            None,
            Working,
            Active,
            Cooldown,
        }

        public Guid Id;
        public bool Enabled;
        public int UIOrder;
        public OfficeDeskType DeskType;
        public string ActionName;
        public string ActionName2;
        public string IconName;
        public Worker.SkillType RequiredSkill;
        public int SkillLevel; // Even if there are multiple requirements, we'll treat them the same for now.
        public int TPCost;
        public int BaseWorkload;
        public int NumPhases;
        public float Cooldown;
        public float BaseSuccessChance;
        public string ParameterTable;
        public string StartScript;
        public string CleanupScript;
        public string AcceptButtonScript;
        public bool CheckMaxSegmentSize;


        public Guid RequiredEquipment;
        public bool OnlyAllowedOnRequiredEquipment;
        public Guid ResearchUnlockId;

        public Guid RequiredGoalId;

        public bool NeedsTargetDepartment;
        public bool NeedsRecipe;
        public bool NeedsIngredient;

        public string Name => ActionName;
        public string LocalizedName
        {
            get
            {
                // ActionName2 is used as a key directly, with no "/Name" suffix. For ActionName X
                // and ActionName2 Y, the result is the text for "X/Name", the localized colon, a
                // space and the text for Y.
                var text = Localize.GetText(ActionName+"/Name");

                if (!string.IsNullOrEmpty(ActionName2))
                {
                    var colon = Localize.GetColon();
                    var detail = Localize.GetText(ActionName2);

                    return text+colon+" "+detail;
                }
                else
                    return text;
            }
        }
        public string LocalizedSubtitle
        {
            get
            {
                // When ActionName2 is set, it takes precedence over ActionName for the subtitle
                // and description keys.
                if (!string.IsNullOrEmpty(ActionName2))
                    return Localize.GetText(ActionName2+"/Subtitle");
                else
                    return Localize.GetText(ActionName+"/Subtitle");
            }
        }
        public string LocalizedDescription
        {
            get
            {
                if (!string.IsNullOrEmpty(ActionName2))
                    return Localize.GetText(ActionName2+"/Description");
                else
                    return Localize.GetText(ActionName+"/Description");
            }
        }

        public Sprite GetIcon()
        {
            // Loads the icon atlas by address and blocks on WaitForCompletion, so every call waits
            // synchronously before the sprite is fetched by IconName.
            var loadHandle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<UnityEngine.U2D.SpriteAtlas>("MarketingIconsAtlas");
            UnityEngine.U2D.SpriteAtlas atlas = loadHandle.WaitForCompletion();
            return atlas.GetSprite(IconName);
        }

        public Language.Lua.LuaTable GetParameterTable()
        {
            // Looks up a Lua global named by ParameterTable. The as cast yields null when that
            // value is missing or is not a table.
            return PixelCrushers.DialogueSystem.Lua.Environment.GetValue(ParameterTable) as Language.Lua.LuaTable;
        }
    }

    public struct RandomEvent : IDatabaseItem
    {
        public Guid Id;
        public string EventName;
        public string[] Tags;
        public int Weight;
        public int Level;
        public bool IgnoreScenarioLimits;
        public bool SpawnsOnConditions;
        public bool RequiresConditions;
        public string SetMusicStateOnSpawn;
        public string SetMusicStateOnLoad;
        public string NewspaperLeadParagraphKey;
        public string NewspaperLeftColumnKey;
        public string NewspaperRightColumnKey;
        public float RequiredGameTime;
        public string[] RequiredActiveTags;
        public float RequiredGlobalFame;
        public int RequiredMoney;
        public EventTriggerType ConditionType;
        public string HourUpdateFunc;
        public float MinDuration;
        public float MaxDuration;
        public float MinHiddenTime;
        public float MaxHiddenTime;
        public float MinEndHiddenTime;
        public float MaxEndHiddenTime;
        public float MinCooldown;
        public float MaxCooldown;
        public RandomEventElement[] Elements;

        public string Name => EventName;
        public string LocalizedName => Localize.GetText("RandomEvent/"+EventName+"/Name");

        public static RandomEvent Default { get { return default(RandomEvent); } }
    }

    public struct ResearchItem : IDatabaseItem
    {
        public Guid Id;
        public ResearchCategory Category;
        public string ItemName;
        public int Level;
        public int Row;
        public int BaseWorkload;
        public int NumPhases;
        public int TPCost;
        public Guid[] Prerequisites;
        public ResearchUnlock[] Unlocks;
        public ResearchUnlockGroup[] UnlockGroups;
        public bool DisabledInTree;
        public string RunScriptOnUnlock;

        public string Name => ItemName;
        public string LocalizedName => Localize.GetText("Research/"+Name+"/Name");

        public static ResearchItem Default { get { return default(ResearchItem); } }
    }

    public struct WorkerSkin : IDatabaseItem
    {
        public Guid Id;
        public string SkinName;
        public bool SpecialUse;
        public int RequiredDLC;
        public string Name => SkinName;
    }

    #endregion // Database Definitions
}
