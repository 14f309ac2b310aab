/*
 * Saves and loads the game's entity world. To save, the live default world is copied into a
 * reusable save world, which is then stripped of system-state components and prefab entities and
 * passed through pre-save hooks. A SerializeSaveJob then turns every entity into SavedEntity
 * records by reflection and writes a fixed-size header followed by a gzip-compressed Odin binary
 * payload through the platform save backend. To load, a coroutine deserializes the file on a
 * worker task and rebuilds the entities in a temporary world, rewriting Entity references to the
 * new entities. It then wipes the default world, moves the rebuilt entities in and restores
 * managers, dialogue state and hooks. The database singleton entity is destroyed before each copy
 * and recreated afterwards, and the callback lists and data owners are shared by the save, copy
 * and load paths.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Unity.Core;
using Unity.Jobs;
using Unity.Transforms;

using UnityEngine;
using Debug = UnityEngine.Debug;

using BovineLabs.Event;

using static Database;
using PixelCrushers.DialogueSystem;

using OdinSerializer;

public class SaveManager : MonoBehaviour {
    /// <summary>
    /// FileOpenError is not assigned anywhere in this class. DeserializeSaveData returns
    /// SerializeError for a missing header or a failed read, and DLCRequired when the header lists
    /// DLC that is not enabled.
    /// </summary>
    public enum Result {
        Ok,
        FileOpenError,
        SerializeError,
        DLCRequired
    }

    /// <summary>
    /// Result starts as Ok, the first enum member, so DeserializeSaveData only assigns it on
    /// failure. Data is filled only when the body deserializes. The header that is read goes into
    /// SaveManager.Header rather than into this object.
    /// </summary>
    public class LoadGameResult {
        public SaveManager.Result Result;
        public List<int> MissingDLC = new List<int>();
        public SaveHeader Header;
        public SaveData Data;
    }

    /// <summary>
    /// Pre-save hooks receive the save world's EntityManager, so they edit only the copy. Pre-load
    /// and post-load hooks receive the default world's EntityManager.
    /// </summary>
    List<Action<EntityManager>> _preSaveCallbacks = new List<Action<EntityManager>>();
    List<Action<EntityManager>> _preLoadCallbacks = new List<Action<EntityManager>>();
    List<Action<EntityManager>> _postLoadCallbacks = new List<Action<EntityManager>>();
    /// <summary>
    /// AddSaveDataOwner skips duplicates, so each owner is written or read once per pass.
    /// </summary>
    List<ISaveDataOwner> _dataOwners = new List<ISaveDataOwner>();

    /// <summary>
    /// While this handle is incomplete, Save logs a message and returns without saving.
    /// </summary>
    JobHandle _saveJobHandle;
    ISaveBackend _backend;
    AutosaveManager _autosaveManager;

    /// <summary>
    /// Every Save reuses this world and clears it first. The prefab query and the system-state
    /// queries are bound to its EntityManager.
    /// </summary>
    World _saveWorld;
    EntityQuery _prefabQuery;

    /// <summary>
    /// The setter also resets the autosave interval, so it needs Initialize to have run first.
    /// </summary>
    float _lastSaveTime;

    public SaveManager() {
    }

    public World SaveWorld { get { return _saveWorld; } }
    public List<ISaveDataOwner> SaveDataOwners { get { return _dataOwners; } }

    public SaveHeader Header { get; set; }
    public bool EnableSaveLoad { get; set; }
    public ISaveBackend Backend { get { return _backend; } }

    public float LastSaveTime {
        get {
            return _lastSaveTime;
        }
        set {
            _lastSaveTime = value;
            _autosaveManager.ResetSaveInterval();
        }
    }

    /// <summary>
    /// IsLoading is set during LoadRoutine's processing and during RestoreWorld. PartialLoad is set
    /// only by RestoreWorld.
    /// </summary>
    public bool IsLoading { get; private set; }
    public bool PartialLoad { get; private set; }

    /// <summary>
    /// Parallel lists: systemStateQueries[i] matches entities that have systemStateTypes[i], and
    /// Save relies on that pairing by index.
    /// </summary>
    public List<ComponentType> systemStateTypes;
    public List<EntityQuery> systemStateQueries;

    /// <summary>
    /// Builds the save world and its cached queries once. Every type in every loaded assembly that
    /// implements ISystemStateComponentData gets one query on the save world, so Save can strip
    /// those components without creating queries each time.
    /// </summary>
    void Awake() {
        _saveWorld = new World("Save World", WorldFlags.Live | WorldFlags.Simulation);

        var entityManager = _saveWorld.EntityManager;

        systemStateQueries = new List<EntityQuery>();
        systemStateTypes = new List<ComponentType>();
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            foreach (var type in assembly.DefinedTypes) {
                // ImplementedInterfaces also lists interfaces inherited from base types.
                if (type.ImplementedInterfaces.Contains(typeof(ISystemStateComponentData))) {
                    systemStateTypes.Add(type);
                    systemStateQueries.Add(entityManager.CreateEntityQuery(
                        new EntityQueryDesc() {
                            All = new ComponentType[] {
                                ComponentType.ReadOnly(type)
                            }
                        }
                    ));
                }
            }
        }

        // Queries exclude prefab and disabled entities unless told otherwise, so both options are
        // needed to catch every entity that has both EntityPrefab and Prefab.
        var prefabQueryDesc = new EntityQueryDesc() {
            Options = EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabled,
            All = new ComponentType[] {
                ComponentType.ReadOnly<EntityPrefab>(),
                ComponentType.ReadOnly<Prefab>()
            },
        };

        _prefabQuery = entityManager.CreateEntityQuery(prefabQueryDesc);
    }

    /// <summary>
    /// Must run before Save, Load or the LastSaveTime setter, since they use the backend and the
    /// autosave manager it assigns.
    /// </summary>
    public void Initialize() {
        _backend = GameManager.Instance.Platform.GetSaveBackend();
        _backend.Initialize();
        _autosaveManager = GameManager.Instance.GetComponent<AutosaveManager>();
        _autosaveManager.Initialize();
    }

    public void Shutdown() {
        _backend.Shutdown();
    }

    /// <summary>
    /// Any build in progress is cancelled before the autosave manager is asked to update the
    /// default autosave.
    /// </summary>
    public void UpdateDefaultAutosave() {
        if(GameManager.ConstructionManager.IsActive) {
            GameManager.ConstructionManager.CancelBuild();
        }

        _autosaveManager.UpdateDefaultAutosave();
    }

    /// <summary>
    /// Returns true only while the scheduled save job is unfinished and no default autosave has
    /// been requested.
    /// </summary>
    public bool IsSaveInProgress() {
        return !_saveJobHandle.IsCompleted && !_autosaveManager.DefaultAutosaveRequested;
    }

    /// <summary>
    /// For DLCRequired, the message lists one bullet per missing id, localized from the key
    /// "DLC{id}/Name"; id 3, for example, looks up "DLC3/Name". Every other result shows the
    /// generic load error. The dialog has a single Ok button, and the callback is handed to it.
    /// </summary>
    public void ShowLoadErrorDialog(LoadGameResult result, Action<ConfirmDialogResult> callback = null) {
        string errorMsg = null;
        if (result.Result == Result.DLCRequired) {
            var builder = new StringBuilder();
            builder.Append(Localize.GetText("UI/DLCRequired"));
            builder.Append("\n");

            foreach (var dlcId in result.MissingDLC) {
                builder.AppendFormat("<style=Bullet>{0}</style>\n", Localize.GetText(String.Format("DLC{0}/Name", dlcId)));
            }

            errorMsg = builder.ToString();
        } else {
            errorMsg = Localize.GetText("Error/LoadError");
        }
        
        GameManager.UIManager.ShowConfirmDialog(Localize.GetText("Menu/LoadGame"), errorMsg, Localize.GetText("UI/Ok"), null, callback);
    }

    public void AddPreSaveCallback(Action<EntityManager> hook) {
        _preSaveCallbacks.Add(hook);
    }

    public void AddPreLoadCallback(Action<EntityManager> hook) {
        _preLoadCallbacks.Add(hook);
    }

    public void AddPostLoadCallback(Action<EntityManager> hook) {
        _postLoadCallbacks.Add(hook);
    }

    public void AddSaveDataOwner(ISaveDataOwner owner) {
        if (!_dataOwners.Contains(owner)) {
            _dataOwners.Add(owner);
        }
    }

    /// <summary>
    /// Does the same copying and stripping as Save, but into any destination world and without
    /// serializing. Data owners write into data first. The database entity is destroyed before the
    /// copy so the copy lacks it, and it is recreated in the default world at the end.
    /// </summary>
    public void CopyWorld(World dstWorld, SaveData data) {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        entityManager.CompleteAllJobs();

        foreach (var owner in GameManager.SaveManager.SaveDataOwners) {
            owner.WriteSaveData(data);
        }

        var database = DestroyDatabaseEntity();

        var dstEntityManager = dstWorld.EntityManager;
        // The destination is emptied first, then CopyAndReplaceEntitiesFrom fills it with the
        // default world's entities.
        dstEntityManager.DestroyEntity(dstEntityManager.UniversalQuery);
        dstEntityManager.CopyAndReplaceEntitiesFrom(World.DefaultGameObjectInjectionWorld.EntityManager);

        // These queries are built per call on the destination's manager, because the cached
        // systemStateQueries belong to _saveWorld.
        foreach (var systemState in systemStateTypes) {
            var query = dstEntityManager.CreateEntityQuery(
                new EntityQueryDesc() {
                    All = new ComponentType[] {
                        systemState
                    }
                }
            );
            dstEntityManager.RemoveComponent(query, systemState);
            query.Dispose();
        }

        var prefabQueryDesc = new EntityQueryDesc() {
            Options = EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabled,
            All = new ComponentType[] {
                ComponentType.ReadOnly<EntityPrefab>(),
                ComponentType.ReadOnly<Prefab>()
            },
        };
        
        var prefabQuery = dstEntityManager.CreateEntityQuery(prefabQueryDesc);
        // Prefab entities are dropped from the copy. RestoreWorld brings prefabs back through
        // EntityPrefabManager.CopyPrefabsToDefaultWorld.
        dstEntityManager.DestroyEntity(prefabQuery);
        prefabQuery.Dispose();
        
        RestoreDatabaseEntity(database);
    }

    /// <summary>
    /// Counterpart of CopyWorld. It runs the pre-load hooks, wipes the default world, despawns
    /// assets and lets owners read data. Then it moves fromWorld's entities in, which leaves
    /// fromWorld empty, so it must be refilled before it is restored from again. Product references
    /// are captured before the wipe and remapped after the post-load hooks.
    /// </summary>
    public void RestoreWorld(World fromWorld, SaveData data) {
        PartialLoad = true;
        IsLoading = true;

        foreach (var callback in _preLoadCallbacks) {
            callback(World.DefaultGameObjectInjectionWorld.EntityManager);
        }

        var productMapping = GameManager.UIManager.bottleIconManager.SaveProductReferences();

        var dstWorld = World.DefaultGameObjectInjectionWorld;
        {
            var entityManager = dstWorld.EntityManager;
            entityManager.DestroyEntity(dstWorld.EntityManager.UniversalQuery);
            
            GameManager.AssetManager.DespawnAll();

            // Owners read their data before the entities arrive in the default world.
            foreach (var owner in _dataOwners) {
                owner.ReadSaveData(data);
            }

            entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            entityManager.MoveEntitiesFrom(fromWorld.EntityManager);

            // Cached singleton queries are reset because the entity set has been replaced.
            GameManager.Singletons.ResetQueries();

            EntityPrefabManager.CopyPrefabsToDefaultWorld();
            
            Stopwatch stopwatch = new Stopwatch();
            foreach (var callback in _postLoadCallbacks) {
                stopwatch.Reset();
                stopwatch.Start();
                callback(World.DefaultGameObjectInjectionWorld.EntityManager);
            }
            
            GameManager.UIManager.bottleIconManager.RemapProductReferences(productMapping);

            PartialLoad = false;
            IsLoading = false;
        }
    }

    /// <summary>
    /// GetSingleton needs exactly one entity with DatabaseStorage, otherwise it throws. The
    /// component value is returned so RestoreDatabaseEntity can rebuild the entity, and each call
    /// must be paired with one.
    /// </summary>
    public Database.DatabaseStorage DestroyDatabaseEntity() {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var sourceQuery = entityManager.CreateEntityQuery(typeof(Database.DatabaseStorage));
        var db = sourceQuery.GetSingleton<Database.DatabaseStorage>();
        entityManager.DestroyEntity(sourceQuery);
        sourceQuery.Dispose();

        return db;
    }

    /// <summary>
    /// Creates a new entity whose id differs from the destroyed one, which is why
    /// DatabaseSystem.DatabaseEntity is reassigned. The Initialized tag is added last, after trait
    /// data has been read from the entity.
    /// </summary>
    public void RestoreDatabaseEntity(Database.DatabaseStorage database) {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var dbEntity = entityManager.CreateEntity();
        entityManager.AddComponentData<DebugName>(dbEntity, new DebugName() { Value = "Database" });
        entityManager.AddComponentData<Database.DatabaseStorage>(dbEntity, database);
        
        var databaseSystem = entityManager.World.GetExistingSystem<DatabaseSystem>();
        databaseSystem.ReadTraitData(dbEntity);
        databaseSystem.DatabaseEntity = dbEntity;

        entityManager.AddComponent<Database.Initialized>(dbEntity);
    }

    /// <summary>
    /// Returns without saving when save/load is disabled and force is false, or when the previous
    /// job is still running. Otherwise it prepares a stripped copy of the world on the main thread
    /// and hands serialization to a job, either run at once (sync) or scheduled. If Header is null,
    /// the initial versions default to "1.0.6" and SaveData.CURRENT_VERSION.
    /// </summary>
    public void Save(string path, bool autosave = false, bool force = false, bool sync = false) {
        if (!EnableSaveLoad && !force) {
            return;
        }

        if (!_saveJobHandle.IsCompleted) {
            Debug.Log("Previous save operation in progress");
            return;
        }

        Debug.Log("Save: " + path);

        GameManager.UIManager.ShowSaveIcon();

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Completing all jobs first means the copy sees finished component writes.
        entityManager.CompleteAllJobs();

        GameManager.Instance.Achievements.SaveStats();

        // Removing the database entity before the copy keeps it out of the saved data. It is
        // restored at the end of Save.
        var db = DestroyDatabaseEntity();

        var timeSingleton = GameManager.Singletons.Get<GameTime>();
        var worldTime = timeSingleton.Time;

        var dstWorld = _saveWorld;
        var dstEntityManager = dstWorld.EntityManager;
        dstEntityManager.DestroyEntity(dstEntityManager.UniversalQuery);
        dstEntityManager.CopyAndReplaceEntitiesFrom(World.DefaultGameObjectInjectionWorld.EntityManager);

        for (int i = 0; i < systemStateTypes.Count; i++) {
            // Relies on the parallel-list pairing filled in Awake.
            dstEntityManager.RemoveComponent(systemStateQueries[i], systemStateTypes[i]);
        }

        // Prefab entities are removed so that only instances are saved. Loading recreates the
        // prefabs from EntityPrefabManager.
        dstEntityManager.DestroyEntity(_prefabQuery);

        // Hooks run on the save world's copy, after stripping and before serialization.
        foreach (var callback in _preSaveCallbacks) {
            callback(dstEntityManager);
        }

        var jobData = new SerializeSaveJobData() {
            WorldTime = worldTime,
            HouseName = GameManager.Instance.PlayerHouseName,
            InitialGameVersion = Header != null ? Header.InitialGameVersion : "1.0.6",
            InitialSaveDataVersion = Header != null ? Header.InitialSaveDataVersion : SaveData.CURRENT_VERSION,
            IsAutosave = autosave,
            Difficulty = GameManager.Difficulty,
            HouseSigil = GameManager.Instance.PlayerHouseSigil,
            HouseColor = GameManager.Instance.PlayerHouseColor
        };
        var to = new SerializeSaveJob(_saveWorld, dstEntityManager, path, jobData);
        // This flag is set before GetSaveData, so the returned dialogue data includes all item
        // data.
        PixelCrushers.DialogueSystem.PersistentDataManager.includeAllItemData = true;
        to.Initialize(PixelCrushers.DialogueSystem.PersistentDataManager.GetSaveData());

        // With sync, the file is written before Save returns. Otherwise _saveJobHandle tracks the
        // job, and LastSaveTime below is set before the write completes.
        if (sync) {
            to.Execute();
        } else {
            _saveJobHandle = to.Schedule(default(JobHandle));
        }

        LastSaveTime = Time.time;
        
        RestoreDatabaseEntity(db);
    }

    /// <summary>
    /// Managed job that carries references to the save world, the backend and a SaveData object.
    /// Initialize must be called after the first constructor and before Execute, because Execute
    /// serializes whatever _data holds.
    /// </summary>
    public struct SerializeSaveJob : IJobManaged {
        SerializeSaveJobData _jobData;
        SaveData _data;
        World _saveWorld;
        EntityManager _manager;
        string _filename;
        ISaveBackend _backend;

        public SerializeSaveJob(World world, EntityManager manager, string filename, SerializeSaveJobData jobData) {
            this._jobData = jobData;
            this._saveWorld = world;
            this._manager = manager;
            this._filename = filename;
            // The backend is captured when the job is constructed, so Execute on another thread
            // does not go back through GameManager for it.
            this._backend = GameManager.SaveManager.Backend;
            this._data = new SaveData {
                Version = SaveData.CURRENT_VERSION,
                HouseName = jobData.HouseName,
                WorldTime = jobData.WorldTime,
                Difficulty = jobData.Difficulty,
                HouseSigil = jobData.HouseSigil,
                HouseColor = jobData.HouseColor
            };
        }

        /// <summary>
        /// This overload sets no SaveData, world or file name, and uses a default EntityManager.
        /// </summary>
        public SerializeSaveJob(SerializeSaveJobData data) {
            this._jobData = data;
            this._data = null;
            this._saveWorld = null;
            this._manager = new EntityManager();
            this._backend = GameManager.SaveManager.Backend;
            this._filename = null;
        }

        /// <summary>
        /// The prefab-instance and room-type maps are copied into new dictionaries, so later
        /// changes in AssetManager do not alter this save. The customer-theme keys are copied into
        /// a list.
        /// </summary>
        public void Initialize(string dialogueData) {
            this._data.DialogueData = dialogueData;

            this._data.PrefabInstanceIds = new Dictionary<Guid, int>(GameManager.AssetManager.PrefabInstanceIds);
            this._data.RoomTypeIds = new Dictionary<RoomType, int>(GameManager.AssetManager.RoomTypeIds);
            this._data.CustomerThemes = GameManager.Config.customerThemes.Keys.ToList<string>();

            this._data.ScenarioConfig = GameManager.Config.scenario;
            // customerProfiles is replaced with a new dictionary copied from the current
            // scenario's profiles.
            this._data.ScenarioConfig.customerProfiles = new Dictionary<Guid, CustomerSpawnData>(GameManager.Config.scenario.customerProfiles);

            // Owners write again here, into the job's own SaveData instance.
            foreach (var owner in GameManager.SaveManager.SaveDataOwners) {
                owner.WriteSaveData(this._data);
            }
        }

        /// <summary>
        /// Runs two phases, entity extraction and file writing, and logs each one's elapsed
        /// milliseconds.
        /// </summary>
        public void Execute() {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            ProcessEntitiesForSave(_manager, _data);
            
            Debug.Log("World data: " + stopwatch.ElapsedMilliseconds.ToString());
            stopwatch.Reset();
            stopwatch.Start();

            SerializeToFile();
            
            Debug.Log("Serialize: " + stopwatch.ElapsedMilliseconds.ToString());
        }
        
        /// <summary>
        /// For each entity in em, every component type is read through reflection, because the
        /// types are only known at runtime. A buffer type goes through GetBuffer&lt;T&gt; and then
        /// SaveBufferData&lt;T&gt;. A zero-sized type becomes a fresh default instance. Any other
        /// type is read with GetComponentData&lt;T&gt; and stored boxed. Each entity becomes a
        /// SavedEntity appended to data.Entities.
        /// </summary>
        public void ProcessEntitiesForSave(EntityManager em, SaveData data) {        
            var entities = em.UniversalQuery.ToEntityArray(Allocator.Temp);            
            foreach (var e in entities) {
                var components = new List<IComponentData>();
                var buffers = new List<SaveData.SavedBuffer>();
                        
                var componentTypes = em.GetComponentTypes(e, Allocator.Temp);
                foreach (var ct in componentTypes) {
                    var type = ct.GetManagedType();
                    if (ct.IsBuffer) {
                        var bufferMethod = typeof(EntityManager).GetMethod("GetBuffer").MakeGenericMethod(type);
                        var buffer = bufferMethod.Invoke(em, new object[] {e});
                        var updateMethod = typeof(SerializeSaveJob).GetMethod("SaveBufferData", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(type);
                        var saved = (SaveData.SavedBuffer)updateMethod.Invoke(this, new object[] {buffer});
                        buffers.Add(saved);
                        continue;
                    } else if (ct.IsZeroSized) {
                        // Tag components hold no data, so a new default instance stands in for
                        // them.
                        components.Add((IComponentData) Activator.CreateInstance(type));
                        continue;
                    }
    
                    var method = typeof(EntityManager).GetMethod("GetComponentData").MakeGenericMethod(type);
                    var result = method.Invoke(em, new object[] {e});
                    // result is already a boxed T, so ChangeType returns it as is.
                    components.Add((IComponentData) Convert.ChangeType(result, type));
                }
                
                // The original Index and Version are kept as the key that ConvertLoadedEntities
                // uses to rewrite Entity references on load.
                var saveState = new SaveData.SavedEntity() {
                    Index = e.Index,
                    Version = e.Version,
                    Components = components,
                    Buffers = buffers,
                };
                
                data.Entities.Add(saveState);
            }
            
            entities.Dispose();
        }
                
        /// <summary>
        /// File layout is SaveHeader.HeaderSize header bytes followed by a gzip stream of Odin
        /// binary SaveData. The GZipStream is disposed before ToArray so the compressed data is
        /// fully flushed. ToArray still works on a MemoryStream after disposal closes it.
        /// </summary>
        private void SerializeToFile() {
            using (var stream = new MemoryStream()) {
                var header = new SaveHeader {
                    Filename = this._filename,
                    SaveDataVersion = SaveData.CURRENT_VERSION,
                    InitialSaveDataVersion = this._jobData.InitialSaveDataVersion > 0 ? this._jobData.InitialSaveDataVersion : SaveData.CURRENT_VERSION,
                    GameVersion = "1.0.6",
                    InitialGameVersion = String.IsNullOrEmpty(this._jobData.InitialGameVersion) ? "1.0.6" : this._jobData.InitialGameVersion,
                    Title = this._jobData.HouseName,
                    Timestamp = DateTime.Now,
                    GameTime = this._data.WorldTime,
                    IsAutosave = this._jobData.IsAutosave,
                    DLCRequired = GameManager.DLCManager.GetEnabledDLCs(),
                    Difficulty = this._jobData.Difficulty,
                    Sigil = this._jobData.HouseSigil,
                    Color = this._jobData.HouseColor
                };
                // Exactly HeaderSize bytes are written, and DeserializeSaveData seeks past the
                // same count before decompressing.
                stream.Write(header.ToArray(), 0, SaveHeader.HeaderSize);
                using (var gzipStream = new GZipStream(stream, CompressionMode.Compress)) {
                    using (var cache = OdinSerializer.Utilities.Cache<SerializationContext>.Claim()) {
                        // DeserializeSaveData uses the same Everything policy, so the member sets
                        // written and read match.
                        cache.Value.Config.SerializationPolicy = SerializationPolicies.Everything;
                        cache.Value.Config.DebugContext.LoggingPolicy = LoggingPolicy.LogWarningsAndErrors;
                        var bytes = OdinSerializer.SerializationUtility.SerializeValue(this._data, DataFormat.Binary, cache);
                        gzipStream.Write(bytes, 0, bytes.Length);
                    }
                }
                this._backend.WriteDataToFile(this._filename, stream.ToArray());
            }
        }

        /// <summary>
        /// Copies each element into a list of boxed IBufferElementData and records T as
        /// ElementType, so loading can call AddBuffer&lt;T&gt; for the right type.
        /// </summary>
        private SaveData.SavedBuffer SaveBufferData<T>(DynamicBuffer<T> buffer) where T: struct, IBufferElementData {
            var saveBuffer = new SaveData.SavedBuffer {
                ElementType = typeof(T),
                Data = new List<IBufferElementData>(),
            };
    
            foreach (var element in buffer.AsNativeArray()) {
                saveBuffer.Data.Add(element);
            }
            
            return saveBuffer;
        }
    }

    /// <summary>
    /// Stops construction, despawns assets, resets the dialogue database keeping loaded assets,
    /// then runs the pre-load hooks on the default world.
    /// </summary>
    public void RunBeforeLoadActions() {
        GameManager.ConstructionManager.StopBuild();
        GameManager.AssetManager.DespawnAll();
        DialogueManager.ResetDatabase(DatabaseResetOptions.KeepAllLoaded);
        foreach (var callback in _preLoadCallbacks) {
            callback(World.DefaultGameObjectInjectionWorld.EntityManager);
        }
    }

    /// <summary>
    /// Runs after the loaded entities are in the default world. It resets the singleton queries,
    /// ensures the game-state and other required entities exist, and rebuilds customer themes from
    /// the save, leaving only the reset themes when the data or its list is null. It then recopies
    /// prefabs, updates demand tiers and potion unlocks, runs post-load hooks and clears the
    /// dialogue UI's minimized flag.
    /// </summary>
    public void RunAfterLoadActions(SaveData data) {
        GameManager.Singletons.ResetQueries();
        GameState.EnsureState(GameManager.Instance.GetGameStateEntity());
        GameManager.Instance.EnsureEntities();

        GameManager.Config.ResetCustomerThemes();
        if (data?.CustomerThemes != null) {
            foreach (var theme in data.CustomerThemes) {
                GameManager.Config.AddCustomerTheme(theme);
            }
        }

        EntityPrefabManager.CopyPrefabsToDefaultWorld();

        PotionDemand.UpdateDemandTiers(Guid.Empty);
        CustomerKeyPotions.UpdatePotionUnlocks(false);

        foreach (var callback in _postLoadCallbacks) {
            callback(World.DefaultGameObjectInjectionWorld.EntityManager);
        }

        // The direct cast throws InvalidCastException if the dialogue UI is not an
        // EventDialogueUI.
        var dialogueUI = (EventDialogueUI)DialogueManager.DialogueUI;
        dialogueUI.WasMinimized = false;
    }

    /// <summary>
    /// The callback receives the LoadGameResult, both on failure and after a successful load
    /// completes.
    /// </summary>
    public void Load(string path, Action<LoadGameResult> callback) {
        Debug.Log("Load: " + path);
        StartCoroutine(LoadRoutine(path, callback));
    }

    /// <summary>
    /// Shows the dimmer and spinner, runs DeserializeSaveData on the thread pool and polls once per
    /// frame until it finishes. On failure only the spinner is hidden before the callback. On
    /// success it processes the data, enables saving, resets the autosave timer, hides the UI and
    /// unpauses at speed 1.
    /// </summary>
    IEnumerator LoadRoutine(string path, Action<LoadGameResult> callback) {
        GameManager.UIManager.ShowModalDimmer(true, true);
        GameManager.UIManager.ShowLoadingSpinner(true);

        // Only header checks, file reading, decompression and deserialization run off the main
        // thread. Entity work happens later in ProcessSaveData.
        var task = Task.Run(() => DeserializeSaveData(path));

        while (!task.IsCompleted) {
            yield return null;
        }

        if (task.Result.Result != Result.Ok) {
            GameManager.UIManager.ShowLoadingSpinner(false);
            callback?.Invoke(task.Result);
            yield break;
        }

        IsLoading = true;

        yield return ProcessSaveData(task.Result.Data);

        EnableSaveLoad = true;
        LastSaveTime = Time.time;

        GameManager.UIManager.ShowLoadingSpinner(false);
        GameManager.UIManager.ShowModalDimmer(false, true);

        IsLoading = false;

        GameEvent.Create(new ChangeGameSpeed {NewGameSpeed = 1, IsPaused = false}, false);
        GameManager.UIManager.BlockTimeControl = false;

        callback?.Invoke(task.Result);
    }

    /// <summary>
    /// Reads the header first. A null header gives SerializeError, and every DLC it lists that is
    /// not enabled goes into MissingDLC. If any are missing, DLCRequired is returned without
    /// reading the body. Otherwise the body is decompressed into memory and deserialized, and any
    /// exception turns into SerializeError. Header is assigned only on success.
    /// </summary>
    public LoadGameResult DeserializeSaveData(String path) {
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();

        var result = new LoadGameResult();

        var header = _backend.ReadSaveHeaderFromFile(path);
        if (header == null) {
            Debug.LogError("Invalid save header: " + path);
            result.Result = Result.SerializeError;
            return result;
        }

        Debug.Log("Version: " + header.GameVersion + " / initial " + header.InitialGameVersion);
        foreach (var dlc in header.DLCRequired) {
            Debug.Log($"DLC REQUIRED {dlc}");
            if (!GameManager.DLCManager.IsDLCEnabled(dlc)) {
                result.MissingDLC.Add(dlc);
            }
        }
        
        if (result.MissingDLC.Count > 0) {
            result.Result = Result.DLCRequired;
            return result;
        }

        try {
        using (var stream = new MemoryStream(_backend.ReadDataFromFile(path))) {
            // Skips the fixed-size header written by SerializeToFile, since only the rest is gzip
            // data.
            stream.Seek(SaveHeader.HeaderSize, SeekOrigin.Begin);
            using (var gzStream = new GZipStream(stream, CompressionMode.Decompress)) {
                using (var ms = new MemoryStream()) {
                    // The whole payload is decompressed into memory and rewound before Odin reads
                    // it.
                    gzStream.CopyTo(ms);
                    ms.Position = 0;
                    using (var cache = OdinSerializer.Utilities.Cache<DeserializationContext>.Claim()) {
                        cache.Value.Config.SerializationPolicy = SerializationPolicies.Everything;
                        cache.Value.Config.DebugContext.LoggingPolicy = LoggingPolicy.LogWarningsAndErrors;
                        try {
                            result.Data = OdinSerializer.SerializationUtility.DeserializeValue<SaveData>(ms, DataFormat.Binary, cache);
                        } catch (Exception ex) {
                            Debug.LogError(ex);
                            result.Result = Result.SerializeError;
                            return result;
                        }
                    }
                }
            }
        }
        } catch (Exception ex) {
            Debug.LogError(ex);
            result.Result = Result.SerializeError;
            return result;
        }

        // ProcessSaveData reads Header.Difficulty, and Save reads the initial versions from it. It
        // is assigned here on the worker thread.
        Header = header;
        Debug.Log("Deserialize: " + stopwatch.ElapsedMilliseconds.ToString());

        return result;
    }

    /// <summary>
    /// Builds the saved entities in a temporary world, possibly over several frames, then applies
    /// configuration, dialogue and owner data. It replaces the default world's entities with the
    /// rebuilt ones and disposes the temporary world. Finally it restores player and asset-id
    /// state, applies SaveFixes, runs the after-load actions and switches to the saved scene.
    /// </summary>
    public IEnumerator ProcessSaveData(SaveData data) {
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();

        World loadWorld = new World("Load World", WorldFlags.Live | WorldFlags.Simulation);
        // A default NativeList is not created, so ConvertLoadedEntities skips collecting the new
        // entities.
        yield return ConvertLoadedEntities(loadWorld, data, default(NativeList<Entity>));

        Debug.Log("Deserialize world: " + stopwatch.ElapsedMilliseconds.ToString());
        stopwatch.Reset();
        stopwatch.Start();

        // Header must come from the DeserializeSaveData call that produced data.
        GameManager.Instance.ChangeConfiguration(Header.Difficulty, data.SceneId, data.ScenarioConfig);
        RunBeforeLoadActions();

        DialogueManager.ResetDatabase(DatabaseResetOptions.KeepAllLoaded);
        PixelCrushers.DialogueSystem.PersistentDataManager.ApplySaveData(data.DialogueData, DatabaseResetOptions.RevertToDefault);

        Debug.Log("Apply dialogue data: " + stopwatch.ElapsedMilliseconds.ToString());
        stopwatch.Reset();
        stopwatch.Start();
        
        foreach (var owner in _dataOwners) {
            owner.ReadSaveData(data);
        }

        var world = World.DefaultGameObjectInjectionWorld;
        var entityManager = world.EntityManager;
        // The default world is cleared entirely before the loaded entities are moved in.
        entityManager.DestroyEntity(world.EntityManager.UniversalQuery);

        entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        entityManager.MoveEntitiesFrom(loadWorld.EntityManager);

        Debug.Log("Move entities: " + stopwatch.ElapsedMilliseconds.ToString());
        stopwatch.Reset();
        stopwatch.Start();

        // The load world is empty after the move and is disposed here.
        loadWorld.Dispose();

        GameManager.Instance.PlayerHouseName = data.HouseName;
        GameManager.Instance.PlayerHouseSigil = data.HouseSigil;
        GameManager.Instance.PlayerHouseColor = data.HouseColor;

        // Each map is cleared and refilled, so a null map in the save leaves it empty.
        GameManager.AssetManager.PrefabInstanceIds.Clear();
        if (data.PrefabInstanceIds != null) {
            foreach (var kv in data.PrefabInstanceIds) {
                GameManager.AssetManager.PrefabInstanceIds.Add(kv.Key, kv.Value);
            }
        }

        GameManager.AssetManager.RoomTypeIds.Clear();
        if (data.RoomTypeIds != null) {
            foreach (var kv in data.RoomTypeIds) {
                GameManager.AssetManager.RoomTypeIds.Add(kv.Key, kv.Value);
            }
        }

        // SaveFixes runs after the asset-id maps are restored and before the after-load actions
        // and hooks.
        SaveFixes.ImportSave(data);
        SaveFixes.VerifyRoomContent();

        RunAfterLoadActions(data);

        yield return GameManager.HouseSceneManager.SetLoadedScene(data.SceneId);
        GameState.EnsureCustomerSpawnData(GameManager.Instance.GetGameStateEntity());

        Debug.Log("Finalize loading: " + stopwatch.ElapsedMilliseconds.ToString());
    }

    /// <summary>
    /// Works in two passes. The first creates one entity per saved record and maps each (Index,
    /// Version) to it, so references to records later in the list already resolve; a duplicate key
    /// makes Dictionary.Add throw. The second pass rewrites the Entity fields of components and
    /// buffers, then adds them through generic methods obtained by reflection. The exclusive
    /// transaction stays open across yields until it ends at the bottom.
    /// </summary>
    public IEnumerator ConvertLoadedEntities(World loadWorld, SaveData saveData, NativeList<Entity> entities, bool noYielding = false) {
        var transaction = loadWorld.EntityManager.BeginExclusiveEntityTransaction();

        var entityRemapping = new Dictionary<(int, int), Entity>();
        foreach (var saveEntity in saveData.Entities) {
            var newEntity = transaction.CreateEntity();
            if (entities.IsCreated) {
                entities.Add(newEntity);
            }
            entityRemapping.Add((saveEntity.Index, saveEntity.Version),  newEntity);
        }

        var start = Stopwatch.GetTimestamp();

        var typeFieldsCache = new Dictionary<Type, FieldInfo[]>();
        var addComponentMethodsCache = new Dictionary<Type, MethodInfo>();
        var addBufferMethodsCache = new Dictionary<Type, MethodInfo>();
        var genericAddComponentMethodCache = new Dictionary<Type, MethodInfo>();
        var genericAddBufferElementMethodCache = new Dictionary<Type, MethodInfo>();

        foreach (var saveEntity in saveData.Entities) {
            var entity = entityRemapping[(saveEntity.Index, saveEntity.Version)];

            foreach (var component in saveEntity.Components) {
                // Null components are skipped.
                if (component == null) {
                    continue;
                }
                var type = component.GetType();
                FieldInfo[] fields;
                if (!typeFieldsCache.TryGetValue(type, out fields)) {
                    fields = type.GetFields();
                    typeFieldsCache.Add(type, fields);
                }
                // Components with no public instance fields are treated as tags: they get no
                // remapping and no SetComponentData.
                var sizedless = IsZeroSized(type, ref fields);
                if (!sizedless) {
                    RemapComponentEntityReferences(type, ref fields, component, entityRemapping);
                }

                MethodInfo addGenericComponentMethod;
                if (!addComponentMethodsCache.TryGetValue(type, out addGenericComponentMethod)) {
                    // The same open generic AddComponent is found for every type. The two caches
                    // only avoid repeating the lookup and MakeGenericMethod for each component.
                    addGenericComponentMethod = typeof(SaveManager).GetMethod(nameof(AddComponent), BindingFlags.NonPublic | BindingFlags.Instance);
                    addComponentMethodsCache.Add(type, addGenericComponentMethod);
                }

                MethodInfo addComponentMethod;
                if (!genericAddComponentMethodCache.TryGetValue(type, out addComponentMethod)) {
                    addComponentMethod =  addGenericComponentMethod.MakeGenericMethod(type);       
                    genericAddComponentMethodCache.Add(type, addComponentMethod);
                }
                // component is a boxed struct, so the field writes made by the remap mutate this
                // same box, and the box is unboxed into AddComponent<T>.
                addComponentMethod.Invoke(this, new object[] {transaction, entity, component, sizedless});
            }

            // AddBuffer<T> on the transaction is looked up once per saved entity and closed per
            // element type below.
            var transactionAddBufferMethod = typeof(ExclusiveEntityTransaction).GetMethod("AddBuffer");

            foreach (var saveBuffer in saveEntity.Buffers) {
                if (saveBuffer.ElementType == null) {
                    continue;
                }

                MethodInfo addGenericBufferMethod;
                if (!genericAddBufferElementMethodCache.TryGetValue(saveBuffer.ElementType, out addGenericBufferMethod)) {
                    addGenericBufferMethod = transactionAddBufferMethod.MakeGenericMethod(saveBuffer.ElementType);
                    genericAddBufferElementMethodCache.Add(saveBuffer.ElementType, addGenericBufferMethod);
                }
                
                var buffer = addGenericBufferMethod.Invoke(transaction, new object[] {entity});
                var bufferType = buffer.GetType();
                MethodInfo addBufferMethod;
                if (!addBufferMethodsCache.TryGetValue(bufferType, out addBufferMethod)) {
                    addBufferMethod = bufferType.GetMethod("Add");
                    addBufferMethodsCache.Add(bufferType, addBufferMethod);
                }

                // Elements are boxed as well, so each remap changes the element before it is
                // added.
                foreach (var element in saveBuffer.Data) {
                    RemapBufferEntityReferences(element, entityRemapping, typeFieldsCache);
                    addBufferMethod.Invoke(buffer, new object[] {element});
                }
            }

            // Stopwatch.GetTimestamp counts in Stopwatch.Frequency ticks. At 10,000,000 ticks per
            // second, 100_000 is 10 ms, after which the coroutine yields a frame and restarts the
            // timer. noYielding turns this off.
            if (noYielding || Stopwatch.GetTimestamp() - start <= 100_000) {
                continue;
            }
            yield return null;
            start = Stopwatch.GetTimestamp();
        }

        loadWorld.EntityManager.EndExclusiveEntityTransaction();
    }

    /// <summary>
    /// Only public fields of exact type Entity are rewritten; Entity values nested in other structs
    /// are left alone. Saved Entity(5, 2), for example, becomes the entity created for the record
    /// with Index 5 and Version 2. A reference with no matching record is set to the default
    /// Entity, because TryGetValue leaves newEntity unassigned.
    /// </summary>
    void RemapComponentEntityReferences(Type type, ref FieldInfo[] typeFields, IComponentData c, Dictionary<(int, int), Entity> remap) {
        foreach (var field in typeFields) {
            if (field.FieldType != typeof(Entity)) {
                continue;
            }
            var entity = (Entity)field.GetValue(c);
            Entity newEntity;
            remap.TryGetValue((entity.Index, entity.Version), out newEntity);
            field.SetValue(c, newEntity);
        }
    }

    /// <summary>
    /// Same rewrite for buffer elements. Field lists are cached in the dictionary shared with
    /// components.
    /// </summary>
    void RemapBufferEntityReferences(IBufferElementData e, Dictionary<(int, int), Entity> remap, Dictionary<Type, FieldInfo[]> fieldCache) {
        var type = e.GetType();
        FieldInfo[] fields;
        if (!fieldCache.TryGetValue(type, out fields)) {
            fields = type.GetFields();
            fieldCache.Add(type, fields);
        }
        foreach (var field in fields) {
            if (field.FieldType != typeof(Entity)) {
                continue;
            }
            var entity = (Entity)field.GetValue(e);
            Entity newEntity;
            remap.TryGetValue((entity.Index, entity.Version), out newEntity);
            field.SetValue(e, newEntity);
        }
    }

    /// <summary>
    /// Called only through reflection, so its name, its non-public instance binding and its
    /// parameter order must match the lookup in ConvertLoadedEntities. The type is added first with
    /// default values, then its data is set unless it is a tag.
    /// </summary>
    void AddComponent<T>(ExclusiveEntityTransaction transaction, Entity e, T component, bool isTag) where T: struct, IComponentData {
        transaction.AddComponent(e, typeof(T));
        if (isTag) {
            return;
        }
        transaction.SetComponentData<T>(e, component);
    }

    /// <summary>
    /// Returns true when fields is empty or holds only static fields. Since fields comes from
    /// GetFields, a type whose only fields are non-public also counts as zero-sized.
    /// </summary>
    bool IsZeroSized(Type t, ref FieldInfo[] fields) {
        if (fields.Length == 0) {
            return true;
        }

        foreach (var field in fields) {
            if (!field.IsStatic) {
                return false;
            }
        }
        return true;
    }
}
