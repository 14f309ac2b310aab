using System;
using Galaxy.Api;
using TMPro;
using UnityEngine;

// The platform layer of the desktop build: signs in to GOG Galaxy when the scene starts, hands the game its platform
// services (saves on disk, GOG achievements) and tells whoever waits on OnInitialized, also when they come late.
public class PlatformManager : MonoBehaviour, IPlatformManager
{
    private static bool _isInitialized;
    private static bool _success;
    private static Action<bool> _onInitialized;

    private string _initErrorMessage = "";

    public static event Action<bool> OnInitialized
    {
        add
        {
            if (_isInitialized)
                value(_success);
            else
                _onInitialized += value;
        }
        remove { _onInitialized -= value; }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        _isInitialized = false;
        _success = false;
        _onInitialized = null;
    }

    private void Start()
    {
        bool success;
        try
        {
            success = GalaxyInstance.User().SignedIn();
            if (!success)
                _initErrorMessage = "Not signed in to GOG Galaxy";
        }
        catch (GalaxyInstance.Error error)
        {
            success = false;
            _initErrorMessage = error.Message;
        }

        GameManager.Instance.Platform = this;
        _isInitialized = true;
        _success = success;
        var callbacks = _onInitialized;
        _onInitialized = null;
        callbacks?.Invoke(success);
    }

    public string GetInitErrorMessage()
    {
        return _initErrorMessage;
    }

    // The desktop has a real keyboard: no on-screen keyboard is shown.
    public bool ShowKeyboard(TMP_InputField field, string defaultText, int characterLimit, Action<bool, string> callback)
    {
        return false;
    }

    public string GetPreferredLanguage()
    {
        return Application.systemLanguage.ToString();
    }

    public ISaveBackend GetSaveBackend()
    {
        return new DesktopSaveBackend();
    }

    public AchievementManager CreateAchievementManager(GameObject parent)
    {
        return parent.AddComponent<GogAchievementManager>();
    }
}
