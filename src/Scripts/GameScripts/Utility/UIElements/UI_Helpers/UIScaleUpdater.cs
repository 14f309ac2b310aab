/*
 * Scales this object to the UI scale setting, stored as a percentage. It applies it when settings
 * load, on enable if they are ready, and whenever that setting changes. A value of 125 gives 1.25
 * on x and y, with z kept at 1.
 */
using UnityEngine;

public class UIScaleUpdater : MonoBehaviour
{
    private void Awake()
    {
        GameManager.Settings.OnValueChanged += OnSettingsChanged;
        GameManager.Settings.OnSettingsLoaded += OnSettingsLoaded;
    }

    private void OnEnable()
    {
        if (GameManager.Settings.IsInitialized)
            OnSettingsLoaded();
    }

    private void OnDestroy()
    {
        // Unsubscribes only while the GameManager still exists.
        if (GameManager.HasInstance)
        {
            GameManager.Settings.OnValueChanged -= OnSettingsChanged;
            GameManager.Settings.OnSettingsLoaded -= OnSettingsLoaded;
        }
    }

    private void OnSettingsChanged(string setting, object value)
    {
        if (setting != "Game/UIScale")
            return;

        float uiSize = (float)value / 100;
        transform.localScale = new Vector3(uiSize, uiSize, 1);
    }

    private void OnSettingsLoaded()
    {
        float uiSize = (float)GameManager.Settings.GetValue("Game/UIScale") / 100f;
        transform.localScale = new Vector3(uiSize, uiSize, 1);
    }
}
