/*
 * Static wrapper over the AkSoundEngine (Wwise) API that the game uses to post and stop events and
 * to set states and RTPC values for music, ambience, time of day, zoom and game speed. Initialize
 * is a coroutine that waits for the engine, places the listener under the main camera, loads the
 * UI bank and hooks save loading and volume settings before setting IsInitialized. The state
 * setters do nothing until then, while PlayAudio checks the engine directly. EquipmentPlaying
 * collects objects with ongoing sounds, so ResetAudio can stop them before a save is loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class AudioManager : MonoBehaviour
{
    private static AudioManager _instance;

    public static AudioManager Instance
    {
        get
        {
	        // Found lazily by searching the scene; if no AudioManager exists it stays null and the
	        // search repeats on every access.
	        if(_instance == null)
	        {
				Debug.Log("AudioManager.Instance");
		        _instance = FindObjectOfType<AudioManager>(); 
	        }
	        return _instance;
        }
    }

    public static Transform SoundListener { get; private set; }
    
    public static bool IsInitialized
    {
	    get;
	    set;
    }
    
    public static GameTime.TimeOfDay TimeOfDay
    {
	    get;
	    set;
    }
    
    /// <summary>
    /// Runs at subsystem registration so that the static state starts fresh each play session even
    /// when domain reload is disabled.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
	    IsInitialized = false;	    
	    TimeOfDay = GameTime.TimeOfDay.None;
	    EquipmentPlaying.Clear();
	    ConstructionEntities.Clear();
    }

    public static IEnumerator Initialize()
    {	    
	    while (!AkSoundEngine.IsInitialized())
	    {
		    yield return null;
	    }

	    var op = Addressables.LoadAssetAsync<GameObject>("SoundListener");
	    // Polls the handle's Result each frame; the loop ends once the listener prefab has loaded.
	    while (op.Result == null)
	    {
		    yield return null;
	    }
	    // Parented to the main camera at the origin; AudioCameraFollower then sets its position
	    // every frame.
	    SoundListener = Instantiate(op.Result, Vector3.zero, Quaternion.identity, Camera.main.transform).transform;
	    
	    uint bankId;
	    AkSoundEngine.LoadBank("UI_common.bnk", out bankId);
	    // Before each save load, OnBeforeLoad stops the equipment sounds.
	    GameManager.SaveManager.AddPreLoadCallback(OnBeforeLoad);
	    GameManager.Settings.AddListener("Audio/Master Volume", GameManager.UIManager.settingsPanel.OnMasterVolumeChanged);
	    GameManager.Settings.AddListener("Audio/Music Volume", GameManager.UIManager.settingsPanel.OnMusicVolumeChanged);
	    GameManager.Settings.AddListener("Audio/Effects Volume", GameManager.UIManager.settingsPanel.OnEffectsVolumeChanged);
	    
	    // Set before the calls below, because SetGameState and SetAmbience do nothing while it is
	    // false.
	    IsInitialized = true;
	    
	    Debug.Log("Audiomanager initialized");
	    PlayAudio("Background_music");
	    SetGameState("MainMenu");
	    SetAmbience("MainMenuAmbience");
    }

    public static void OnBeforeLoad(EntityManager manager)
    {
	    ResetAudio();
    }
    
    public static void ResetAudio()
    {
	    // Stops all sounds on each registered object, then empties the list.
	    for(var i=0; i<EquipmentPlaying.Count; i++)
	    {
		    StopAudio(EquipmentPlaying[i]);
	    }
	    EquipmentPlaying.Clear();
    }
    
    public static System.Collections.Generic.List<GameObject> EquipmentPlaying = new System.Collections.Generic.List<GameObject>();
    public static System.Collections.Generic.List<GameObject> ConstructionEntities = new System.Collections.Generic.List<GameObject>();

    /// <summary>
    /// Returns the playing id from PostEvent, or 0 when the name is empty or the engine is not
    /// initialized; AudioAnimationTrigger treats 0 as no event.
    /// </summary>
    public static uint PlayAudio(string audioName, GameObject audioObject)
    {
	    if (String.IsNullOrEmpty(audioName))
	    {
		    return 0;
	    }
	    if (AkSoundEngine.IsInitialized())
	    {
		    return PlayEvent(audioName, audioObject);
	    }

	    return 0;
    }

    /// <summary>
    /// Posts on the GameManager's object, the same object that StopAudio() with no arguments stops.
    /// </summary>
    public static void PlayAudio(string audioName)
    {
	    if (String.IsNullOrEmpty(audioName))
	    {
		    return;
	    }
	    if (AkSoundEngine.IsInitialized())
	    {
		    PlayEvent(audioName, GameManager.Instance.gameObject);
	    }
    }

    public static void PlayAudio(string audioName, GameObject audioObject, bool unregister)
    {
	  if (AkSoundEngine.IsInitialized())
	  {
		    PlayEvent(audioName, audioObject);
		    if (unregister)
		    {
			    Unregister(audioObject);
		    }
	  }
    }

    private static uint PlayEvent(string audioName, GameObject audioObject)
    {
	    // The object is registered before every post, so callers need no separate registration
	    // step.
	    AkSoundEngine.RegisterGameObj(audioObject);
	    return AkSoundEngine.PostEvent(audioName, audioObject);
    }

    public static void StopAudio(GameObject audioObject)
    {
	    StopEvent(audioObject);
    }
    
    public static void StopAudio()
    {
	    StopEvent(GameManager.Instance.gameObject);
    }

    private static void StopEvent(GameObject audioObject)
    {
	    // Fetches up to 50 playing ids for the object into a fixed buffer and sends a stop action
	    // for each buffer entry.
	    uint[] playIds = new uint[50];
	    uint arraySize = 50;
	    AkSoundEngine.GetPlayingIDsFromGameObject(audioObject, ref arraySize, playIds);
	    foreach (uint id in playIds)
	    {
		    AkSoundEngine.ExecuteActionOnPlayingID(AkActionOnEventType.AkActionOnEventType_Stop, id);
	    }
    }

    public static void StopEventId(uint id)
    {
	    AkSoundEngine.ExecuteActionOnPlayingID(AkActionOnEventType.AkActionOnEventType_Stop, id);
    }

    public static void Unregister(GameObject audioObject)
    {
	    AkSoundEngine.UnregisterGameObj(audioObject);
    }

    public static void Refresh()
    {
	    AkSoundEngine.UnregisterAllGameObj();
    }
    
    public static void SetGameSpeed(int speed)
    {
	    AkSoundEngine.SetRTPCValue("Time_speed", speed);
    }

    /// <summary>
    /// Receives the 0..1 zoom fraction computed by AudioCameraFollower.
    /// </summary>
    public static void SetCameraZoom(float zoom)
    {
	    AkSoundEngine.SetRTPCValue("Zoom_distance", zoom);
    }

    public static void PlayMusic(string music)
    {
	    Debug.LogWarning("Playing music " + music);
	    // Same GameMusic state group as SetGameState, but without the IsInitialized check.
	    AkSoundEngine.SetState("GameMusic", music);
    }

    public static void SetGameState(string state)
    {
	    if (IsInitialized)
	    {
		    Debug.Log("AudioManager: set state " + state);
		    AkSoundEngine.SetState("GameMusic", state);
	    }
    }

    public static void SetAmbience(string state)
    {
	    if (state == null) return;
	    if (IsInitialized)
	    {
		    Debug.Log("AudioManager: set ambience " + state);
		    AkSoundEngine.SetState("BackgroundAmbience", state);
	    }
    }

    public static void SetTimeOfDay(GameTime.TimeOfDay timeOfDay, bool loaded, bool force = false)
    {
	    if (!IsInitialized)
	    {
		    return;
	    }

	    // Repeats of the current value are skipped unless loaded or forced; e.g. two calls with
	    // Day and loaded false set the state only the first time.
	    if (timeOfDay == TimeOfDay && !(loaded || force))
	    {
		    return;
	    }

	    TimeOfDay = timeOfDay;
	    
    	Debug.Log($"AudioManager: set time {timeOfDay} {loaded}");
	    
	    // None and Night share the Evening states; loaded picks the _Game_Load variant over
	    // _Internal.
	    switch (timeOfDay)
	    {
		    case GameTime.TimeOfDay.None:
		    case GameTime.TimeOfDay.Night:
			    AkSoundEngine.SetState("SubMusicState", loaded ? "Evening_Game_Load" : "Evening_Internal");
			    break;
		    case GameTime.TimeOfDay.Morning:
			    AkSoundEngine.SetState("SubMusicState", loaded ? "Morning_Game_Load" : "Morning_Internal");
			    break;
		    case GameTime.TimeOfDay.Day:
			    AkSoundEngine.SetState("SubMusicState", loaded ? "Day_Game_Load" : "Day_Internal");
			    break;
		    case GameTime.TimeOfDay.Evening:
			    AkSoundEngine.SetState("SubMusicState", loaded ? "Evening_Game_Load" : "Evening_Internal");
			    break;
	    }
    }
    
    public static void SetCurrentTimeOfDay(bool force = false)
    {
	    var gameTime = GameManager.Singletons.Get<GameTime>();
	    // Always passes loaded as false, so only force can repeat the current value.
	    SetTimeOfDay(GameTime.GetTimeOfDay(gameTime.GetWorldTime()), false, force);
    }

    public static void SetSubMusicState(string state)
    {
	    if (IsInitialized)
	    {
		    Debug.Log("AudioManager: Set SubMusicState " + state);
		    AkSoundEngine.SetState("SubMusicState", state);
	    }
    }

    /// <summary>
    /// State 0 plays nothing; states 1 and 2 post the completion or stop sound on each entity's
    /// GameObject, skipping entities that resolve to none.
    /// </summary>
    public static void CheckConstruction(int state, NativeList<Entity> list)
    {
	    switch (state)
	    {
		    case 0: // Started
			    break;
		    case 1: // Finished
			    for (int i = 0; i < list.Length; i++)
			    {
				    var go = GetConstruction(list[i]);
				    if (go != null)
				    {
					    AudioManager.PlayAudio("ui_construction_completed", go);
				    }
			    }
			    break;
		    case 2: // Demolished
			    for (int i = 0; i < list.Length; i++)
			    {
				    var go = GetConstruction(list[i]);
				    if (go != null)
				    {
					    AudioManager.PlayAudio("ui_construction_process_stop", go);
				    }
			    }
			    break;
	    }
    }

    /// <summary>
    /// Resolves a spawned prefab through its MonoPrefabState spawn index, or a room through
    /// RoomRendererState's room id; returns null for missing entities or those with neither
    /// component.
    /// </summary>
    private static GameObject GetConstruction(Entity entity)
    {
	    EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager; 
	    if (entityManager.Exists(entity))
	    {
		    if (entityManager.HasComponent<MonoPrefabState>(entity))
		    {
			    var state = entityManager.GetComponentData<MonoPrefabState>(entity);
			    return GameManager.AssetManager.GetSpawnedObject(state.SpawnIndex).gameObject;
		    }
			else if (entityManager.HasComponent<RoomRendererState>(entity))
		    {
			    var state = entityManager.GetComponentData<RoomRendererState>(entity);
			    return GameManager.RoomManager.GetRoomRenderData(state.RoomId).roomContainer;
		    }
	    }
	    return null;
    }

    public static void CheckSingleConstruction()
    {
	    PlayAudio("ui_construction_completed");
    }

    /// <summary>
    /// isUserInput picks the pause-menu events over the forced-pause ones.
    /// </summary>
    public static void PauseGame(bool pause, bool isUserInput = false)
    {
	    if (pause)
	    {
		    PlayAudio(isUserInput ? "PauseMenuOn" : "ForcePauseOn");
	    }
	    else
	    {
		    PlayAudio(isUserInput ? "PauseMenuOff" : "ForcePauseOff");
	    }
    }
}
