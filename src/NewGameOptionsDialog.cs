/*
 * A modal for choosing new game options, with two tabs. The preset tab uses difficulty, scene and
 * plot toggles. The custom tab takes its scene and config from ScenarioSettingsPanel. Show resets
 * the options and opens tab 0, and the toggle handlers update the options as the player changes
 * them. OK reports true through the callback and clicking outside reports false; both then Hide,
 * which fades out and releases the instance.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class NewGameOptionsDialog : MonoBehaviour, IHideable
{
    public bool IsVisible { get; private set; }

    public ToggleSwapButton scenarioButton;
    public ToggleSwapButton customButton;
    public Image background;
    public Sprite defaultBg;
    public Sprite customScenarioBg;
    public GameObject cityTab;
    public GameObject customTab;
    public ScenarioSettingsPanel scenarioSettingsPanel;
    public ScenarioSettings scenarioSettings;
    public RectTransform toggleLayout;

    public Toggle easyToggle;
    public Toggle normalToggle;
    public Toggle hardToggle;
    public Toggle[] sceneToggles;
    public Toggle[] plotToggles;

    public TextMeshProUGUI locationTitle;
    public TextMeshProUGUI locationDescription;

    /// <summary>
    /// Stays -1 until the first SelectTab. OnOkButton treats any value other than 1 as the preset
    /// tab.
    /// </summary>
    private int _selectedTab = -1;
    /// <summary>
    /// Plot variant, 0 or 1. OnOkButton adds it to the scene id index.
    /// </summary>
    private int _sceneVariant;
    private NewGameOptions _options;
    private Action<bool, NewGameOptions> _callback;

    public void Show(Action<bool, NewGameOptions> callback)
    {
        if (!IsVisible)
        {
            IsVisible = true;
            _callback = callback;
            _options = new NewGameOptions();

            // The first scene id is a default for the location text. The preset choice is
            // recomputed in OnOkButton.
            _options.sceneId = scenarioSettings.sceneIds[0];
            _sceneVariant = 0;

            scenarioSettingsPanel.Initialize(scenarioSettings);

            AudioManager.PlayAudio("ui_menu_option_open", gameObject);
            GetComponent<PanelFader>().Show(true);

            // The layout rebuild waits one frame, after the dialog has been activated.
            StartCoroutine(NudgeLayout());

            SelectTab(0);
        }
    }

    private IEnumerator NudgeLayout()
    {
        yield return null;
        LayoutRebuilder.ForceRebuildLayoutImmediate(toggleLayout);
    }

    public void Hide()
    {
        if (IsVisible)
        {
            IsVisible = false;
            scenarioSettingsPanel.Hide();

            AudioManager.PlayAudio("ui_menu_option_close", gameObject);

            // The instance is released only once the fade-out has finished.
            GetComponent<PanelFader>().Show(false, () =>
            {
                Addressables.ReleaseInstance(gameObject);
            });
        }
    }

    public void SelectTab(int tab)
    {
        _selectedTab = tab;
        if (tab == 0)
        {
            background.sprite = defaultBg;
            scenarioButton.SetState(true);
            customButton.SetState(false);
            cityTab.SetActive(true);
            customTab.SetActive(false);
            UpdateLocation();
        }
        else if (tab == 1)
        {
            background.sprite = customScenarioBg;
            scenarioButton.SetState(false);
            customButton.SetState(true);
            cityTab.SetActive(false);
            customTab.SetActive(true);
        }
    }

    /// <summary>
    /// The cancel path reports false, passing the options as they currently stand.
    /// </summary>
    public void ClickedOutside()
    {
        _callback?.Invoke(false, _options);
        Hide();
    }

    public void OnDifficultyToggle(bool isOn)
    {
        // The first toggle that is on wins. If none is on, the difficulty is left unchanged.
        if (easyToggle.isOn) _options.difficulty = GameDifficulty.Easy;
        else if (normalToggle.isOn) _options.difficulty = GameDifficulty.Normal;
        else if (hardToggle.isOn) _options.difficulty = GameDifficulty.Veteran;
    }

    public void OnSceneToggle(bool isOn)
    {
        HouseSceneConfiguration sceneConfiguration = GameManager.Config.scenes;
        // Expects one scene toggle to be on. Location text uses scene ids from
        // GameManager.Config.scenes, while OnOkButton reads scenarioSettings.sceneIds.
        int sceneIndex = Array.FindIndex(sceneToggles, (t) => { return t.isOn; });
        _options.sceneId = sceneConfiguration.sceneSettings[sceneIndex].sceneId;
        UpdateLocation();
    }

    public void OnPlotToggle(bool isOn)
    {
        // Only the second plot toggle selects variant 1.
        _sceneVariant = plotToggles[1].isOn ? 1 : 0;
    }

    public void UpdateLocation()
    {
        locationTitle.text = Localize.GetText("Scene/" + _options.sceneId + "/Name");
        locationDescription.text = Localize.GetText("Scene/" + _options.sceneId + "/Description"); 
    }

    public void OnOkButton()
    {
        if (_selectedTab == 1)
        {
            // The custom tab overrides difficulty and scene with the panel's selections.
            _options.difficulty = GameDifficulty.Custom;
            _options.sceneId = scenarioSettingsPanel.GetSelectedScene();
            _options.scenarioConfig = scenarioSettingsPanel.GetScenarioConfig();
        }
        else
        {
            int sceneIndex = Array.FindIndex(sceneToggles, (t) => { return t.isOn; });
            // The sceneIds list holds two entries per scene, one for each plot variant. For
            // example, scene toggle 2 with variant 1 gives index 2 * 2 + 1 = 5.
            _options.sceneId = scenarioSettings.sceneIds[sceneIndex * 2 + _sceneVariant];
        }

        _callback?.Invoke(true, _options);
        Hide();
    }
}
