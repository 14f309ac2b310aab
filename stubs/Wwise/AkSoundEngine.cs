// Stand-in for Wwise's AkSoundEngine, AkSoundEngineController, AkGameObj, AKRESULT and AkActionOnEventType: a sound device that accepts banks, game objects, events, RTPC values and states, keeps track of them and plays nothing.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps banks, registered game objects, playing ids, RTPC values and states in static collections,
/// and plays nothing; AkGameObj ties registration to an object's lifetime, and the controller's
/// Terminate clears banks, objects and playing ids.
/// </summary>
public enum AKRESULT
{
    AK_NotImplemented = 0,
    AK_Success = 1,
    AK_Fail = 2,
    AK_InvalidParameter = 31
}

public enum AkActionOnEventType
{
    AkActionOnEventType_Stop = 0,
    AkActionOnEventType_Pause = 1,
    AkActionOnEventType_Resume = 2,
    AkActionOnEventType_Break = 3,
    AkActionOnEventType_ReleaseEnvelope = 4
}

public static class AkSoundEngine
{
    static bool _initialized = true;
    static uint _lastPlayingId;
    static readonly Dictionary<string, uint> Banks = new Dictionary<string, uint>();
    static readonly HashSet<GameObject> Registered = new HashSet<GameObject>();
    static readonly Dictionary<uint, (string eventName, GameObject gameObject, bool paused)> Playing = new Dictionary<uint, (string, GameObject, bool)>();
    static readonly Dictionary<string, float> GlobalRtpcs = new Dictionary<string, float>();
    static readonly Dictionary<string, string> States = new Dictionary<string, string>();

    // What the device holds, read-only.
    public static IReadOnlyDictionary<string, string> HeldStates => States;
    public static IReadOnlyDictionary<string, float> HeldRtpcs => GlobalRtpcs;
    public static IEnumerable<string> PlayingEvents => Playing.Values.Select(p => p.eventName);

    // The stand-in device is ready from the start, until the controller terminates it.
    public static bool IsInitialized() => _initialized;

    internal static void Terminate()
    {
        _initialized = false;
        Playing.Clear();
        Registered.Clear();
        Banks.Clear();
    }

    // Ids are a stable hash of the name (FNV-1 on the lower-cased name, as Wwise names are case-blind).
    public static uint GetIDFromString(string name)
    {
        uint hash = 2166136261;
        foreach (char c in (name ?? "").ToLowerInvariant())
        {
            hash *= 16777619;
            hash ^= (byte)c;
        }
        return hash;
    }

    public static AKRESULT LoadBank(string bankName, out uint bankId)
    {
        // Unlike Wwise, which reads the bank from disk and fails when it is missing, this stub
        // succeeds for any non-empty name.
        bankId = GetIDFromString(bankName);
        if (!_initialized || string.IsNullOrEmpty(bankName))
            return AKRESULT.AK_Fail;
        Banks[bankName] = bankId;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT RegisterGameObj(GameObject gameObject)
    {
        if (!_initialized || gameObject == null)
            return AKRESULT.AK_Fail;
        Registered.Add(gameObject);
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnregisterGameObj(GameObject gameObject)
    {
        if (gameObject == null || !Registered.Remove(gameObject))
            return AKRESULT.AK_Fail;
        foreach (var pair in new List<KeyValuePair<uint, (string, GameObject gameObject, bool)>>(Playing))
            if (pair.Value.gameObject == gameObject)
                Playing.Remove(pair.Key);
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnregisterAllGameObj()
    {
        Registered.Clear();
        Playing.Clear();
        return AKRESULT.AK_Success;
    }

    // Starts an event on a registered game object and returns its playing id (0 when it can't start); nothing sounds.
    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        // Event names are never looked up here, so an unknown event still gets an id, where Wwise
        // would return 0.
        if (!_initialized || string.IsNullOrEmpty(eventName) || gameObject == null || !Registered.Contains(gameObject))
            return 0;
        uint id = ++_lastPlayingId;
        Playing[id] = (eventName, gameObject, false);
        return id;
    }

    public static AKRESULT GetPlayingIDsFromGameObject(GameObject gameObject, ref uint count, uint[] playingIds)
    {
        uint found = 0;
        foreach (var pair in Playing)
        {
            if (pair.Value.gameObject != gameObject)
                continue;
            if (playingIds != null && found < playingIds.Length && found < count)
                playingIds[found] = pair.Key;
            found++;
        }
        if (playingIds != null)
            for (uint i = found; i < playingIds.Length && i < count; i++)
                playingIds[i] = 0;
        count = found;
        return AKRESULT.AK_Success;
    }

    public static void ExecuteActionOnPlayingID(AkActionOnEventType actionType, uint playingId)
    {
        if (!Playing.TryGetValue(playingId, out var playing))
            return;
        // ReleaseEnvelope matches no case, so it leaves the entry as it was.
        switch (actionType)
        {
            case AkActionOnEventType.AkActionOnEventType_Stop:
            case AkActionOnEventType.AkActionOnEventType_Break:
                Playing.Remove(playingId);
                break;
            case AkActionOnEventType.AkActionOnEventType_Pause:
                Playing[playingId] = (playing.eventName, playing.gameObject, true);
                break;
            case AkActionOnEventType.AkActionOnEventType_Resume:
                Playing[playingId] = (playing.eventName, playing.gameObject, false);
                break;
        }
    }

    public static AKRESULT SetRTPCValue(string rtpcName, float value)
    {
        if (string.IsNullOrEmpty(rtpcName))
            return AKRESULT.AK_InvalidParameter;
        GlobalRtpcs[rtpcName] = value;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT SetState(string stateGroup, string state)
    {
        if (string.IsNullOrEmpty(stateGroup))
            return AKRESULT.AK_InvalidParameter;
        States[stateGroup] = state;
        return AKRESULT.AK_Success;
    }
}

public class AkSoundEngineController
{
    static AkSoundEngineController _instance;

    public static AkSoundEngineController Instance => _instance ?? (_instance = new AkSoundEngineController());

    public void Terminate() => AkSoundEngine.Terminate();
}

// Registers its GameObject with the sound engine for as long as it lives.
public class AkGameObj : MonoBehaviour
{
    void Awake() => AkSoundEngine.RegisterGameObj(gameObject);

    void OnDestroy() => AkSoundEngine.UnregisterGameObj(gameObject);
}
