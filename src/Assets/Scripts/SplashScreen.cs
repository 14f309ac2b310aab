using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

public class SplashScreen : MonoBehaviour
{
    public VideoPlayer videoPlayer;
    public float logoWait;
    public VideoClip[] clips;
    public CanvasGroup logoCanvas;
    public Camera mainCamera;
    public GameObject loadingSpinner;
    public AudioSource audioSource;

    /// <summary>
    /// Reset at SubsystemRegistration so the static values do not carry over between play sessions
    /// when domain reload is skipped.
    /// </summary>
    public static bool IsQuitting { get; set; }
    public static bool IsLoading { get; set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset()
    {
        IsQuitting = false;
        IsLoading = false;
    }

    void Start()
    {
        // Quitting is refused while IsLoading is set. The handler is removed once the House scene
        // is active.
        Application.wantsToQuit += OnApplicationWantsToQuit;

        StartCoroutine(PlayVideos());
    }

    IEnumerator PlayVideos()
    {
        // These defaults apply when the file, the key or a parsable value is missing. The final
        // volume is master times music, for example 0.75 × 0.75 = 0.5625.
        float masterVol = 0.75f;
        float musicVol = 0.75f;

        var location = Path.Combine(Application.persistentDataPath, "Settings.json");
        if (File.Exists(location))
        {
            var settingsString = File.ReadAllText(location);
            var settings = JsonUtility.FromJson<SettingsContainer>(settingsString).settings;
            foreach (SettingsData data in settings)
            {
                if (data.key == "Audio/Master Volume")
                {
                    if (!float.TryParse(data.value, out masterVol))
                        masterVol = 0.75f;
                }
                else if (data.key == "Audio/Music Volume")
                {
                    if (!float.TryParse(data.value, out musicVol))
                        musicVol = 0.75f;
                }
            }
        }

        float time = Time.time;

        audioSource.playOnAwake = false;
        audioSource.volume = masterVol * musicVol;

        foreach (VideoClip clip in clips)
        {
            videoPlayer.clip = clip;

            if (clip.audioTrackCount > 0)
            {
                videoPlayer.EnableAudioTrack(0, true);
                videoPlayer.SetTargetAudioSource(0, audioSource);
                videoPlayer.controlledAudioTrackCount = 1;
            }
            else
            {
                videoPlayer.controlledAudioTrackCount = 0;
            }

            videoPlayer.Prepare();

            time = Time.time;
            // Waits at most 3 seconds for preparation, then Play is called anyway.
            while (!videoPlayer.isPrepared)
            {
                // Failed to prepare... skip
                if (Time.time >= time + 3f)
                    break;

                yield return null;
            }

            videoPlayer.Play();
            if (clip.audioTrackCount > 0)
                audioSource.Play();

            // Space, escape or a left click skips only the current clip, not the remaining ones.
            while (videoPlayer.isPlaying)
            {
                if (Keyboard.current.spaceKey.wasPressedThisFrame)
                    break;

                if (Keyboard.current.escapeKey.wasPressedThisFrame)
                    break;

                if (Mouse.current.leftButton.wasPressedThisFrame)
                    break;

                yield return null;
            }

            videoPlayer.Stop();
            audioSource.Stop();

            yield return null;
        }

        IsLoading = true;
        loadingSpinner.SetActive(true);

        // The scene is loaded with activateOnLoad false, so activation happens explicitly below,
        // after the current camera is turned off.
        var sceneLoad = Addressables.LoadSceneAsync("Scenes/House", LoadSceneMode.Additive, false, 100);

        while (!sceneLoad.IsDone)
        {
            yield return null;
        }
        
        Debug.Log("Scene loaded");

        // The current main camera is disabled before House activates.
        Camera.main.gameObject.SetActive(false);
        yield return sceneLoad.Result.ActivateAsync();
        
        Debug.Log("Scene activated");

        // House becomes the active scene before the splash scene is unloaded.
        SceneManager.SetActiveScene(SceneManager.GetSceneByName("House"));

        Application.wantsToQuit -= OnApplicationWantsToQuit;
        IsLoading = false;

        SceneManager.UnloadSceneAsync("SplashScreen");
    }
    
    public bool OnApplicationWantsToQuit()
    {
        return !IsLoading;
    }
}
