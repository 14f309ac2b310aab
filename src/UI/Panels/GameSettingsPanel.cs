using System;
using System.Collections.Generic;
using AK.Wwise;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering;

/// <summary>
/// Settings panel with one tab per settings group. Edits stay unsaved until Apply, or until the
/// back-button confirm dialog is accepted.
/// </summary>
public class GameSettingsPanel : MonoUIPanel, IHideable
{
	#region Properties

	public bool IsVisible { get; private set; }

	#endregion
	
	public SettingsTab[] tabs;
	public RectTransform contentLayout;

	public GameObject settingsPanel;
	public GameObject settingsToggle;
	public GameObject settingsSlider;
	public GameObject settingsButton;
	public GameObject settingsDropdown;
	public GameObject settingsKeybind;
	public GameObject settingsDLCToggle;
	public ConfirmDialog confirmDialog;
	public GameObject cancelButton;
	public GameObject applyButton;

	private bool IsInitialized;
	private string[] _groups;
	private List<ISettingsControl> _controls;
	private int currentTab;
	private bool changingTab;

	public RTPC masterVolume;
	public RTPC musicVolume;
	public RTPC effectsVolume;
	public GameObject settingsEffects;

	#region IUIPanel Methods
	
	public override void Show()
	{
		if (IsVisible) return;
		AudioManager.PlayAudio("ui_menu_option_open", gameObject);
		// Subscribed on Show and removed on Hide. The IsVisible guards keep it to a single
		// subscription.
		GameManager.Settings.OnValueChanged += OnValueChanged;
		// Don't recreate controls if we've already initialized them
		// this will be true the very first time we ever show settings
		if (!Initialize()) CreateControls(_groups[currentTab]);
		settingsPanel.SetActive(true);
		IsVisible = true;
		base.Show();
	}

	public override void Hide()
	{
		if (IsVisible)
		{
			AudioManager.PlayAudio("ui_menu_option_close", gameObject);
			GameManager.Settings.OnValueChanged -= OnValueChanged;
			IsVisible = false;
			// Apply and Cancel are hidden on close, so a reopened panel shows them only after a
			// new change.
			applyButton.SetActive(false);
			cancelButton.SetActive(false);
			settingsPanel.SetActive(false);
			base.Hide();
		}
	}

	#endregion

	/**
	 * Clears the unsaved changes flag and creates the tabs the first time.
	 * Returns true if the tabs were created by this call.
	 */
	bool Initialize()
	{
		GameManager.Settings.HasUnsavedChanges = false;
		if (!IsInitialized)
		{
			CreateTabs();
			IsInitialized = true;
			return true;
		}
		return false;
	}

	#region Button Handlers

	/**
	 * Called when the settings button on the upper right hand corner of the main menu
	 * screen is clicked.
	 */
	public void OnSettingsButton()
	{
		// Ignored until the game manager is ready; otherwise the button toggles the panel.
		if (!GameManager.IsInitialized) return;
		if (IsVisible)
		{
			Hide();
			return;
		}
		Show();
	}

	/**
	 * Called when a tab button is clicked.
	 */
	void OnGroupButton(int index)
	{
		// Out-of-range indexes are ignored. Reselecting the current tab still rebuilds its
		// controls, just without the sound.
		if(index < 0 || index >= _groups.Length) return;
		// Only play sound when changing menus
		if(currentTab != index) AudioManager.PlayAudio("ui_menu_option_button_press");
		currentTab = index;

		CreateControls(_groups[index]);
	}

	public void OnBackButton()
	{
		// Without unsaved changes, the saved values are reloaded anyway before closing.
		if (GameManager.Settings.HasUnsavedChanges)
		{
			GameManager.UIManager.ShowConfirmDialog(
				Localize.GetText("UI/UnsavedChanges"),
				Localize.GetText("Settings/ConfirmBack"),
				Localize.GetText("Menu/Apply"),
				Localize.GetText("Menu/Revert"),
				OnConfirmDialogDone);
		}
		else
		{
			GameManager.Settings.Load(false);
			Hide();
		}
	}

	public void OnApplyButton()
	{
		// No-op without changes. The resolution is applied before the values are saved.
		if(!GameManager.Settings.HasUnsavedChanges)return;
		GameManager.Settings.ApplyResolution();
		GameManager.Settings.Save();
		cancelButton.SetActive(false);
		applyButton.SetActive(false);
		Hide();
	}

	public void OnCancelButton()
	{
		GameManager.Settings.Load(false);
		cancelButton.SetActive(false);
		applyButton.SetActive(false);
		Hide();
	}

	#endregion

	#region Methods

	/**
	 * Create the settings button tabs
	 */
	void CreateTabs()
	{
		_groups = GameManager.Settings.GetGroups();
		// Loop through the UI tab buttons defined in prefab and disable
		// any that are not needed.
		for (var i = 0; i < tabs.Length; i++)
		{
			// Tab slots beyond the group count are blanked and disabled. Groups beyond the slot
			// count get no tab.
			if (i >= _groups.Length)
			{
				tabs[i].title.SetText("");
				tabs[i].toggle.interactable = false;
			}
			else
			{
				tabs[i].Initialize(_groups[i], i, OnGroupButton);
			}
		}

		// currentTab is already 0, so building the first tab plays no sound.
		currentTab = 0;
		OnGroupButton(0);
	}

	/**
	 * Create the controls for the selected settings tab
	 * @param group - Used to find which settings to display
	 */
	void CreateControls(string group)
	{
		// While true, value events raised by building controls do not reveal Apply and Cancel.
		changingTab = true;
		foreach (Transform child in contentLayout) // Iterating over Transform enumerates child Transforms
		{
			Destroy(child.gameObject);
		}

		_controls = new List<ISettingsControl>();
		var settings = GameManager.Settings.GetGroupSettings(group);
		// dlc numbers the DLCToggle settings that are shown, in order. For example, the third
		// visible one gets 2. Hidden entries are skipped before counting.
		for (int i = 0, dlc = 0; i < settings.Length; i++)
		{
			if(settings[i].hiddenFromUI)continue;
			// The language setting is left out while a game is running.
			if(settings[i].type == GameSettingType.Language && GameManager.IsGameRunning)continue;

			// ControlForSetting returns null for a setting type it has no case for.
			var control = ControlForSetting(settings[i]);
			switch (settings[i].type)
			{
				case GameSettingType.Slider:
					((SettingsSlider) control).SetRange(settings[i].sliderMin, settings[i].sliderMax, settings[i].sliderWholeNumbers);
					break;
				case GameSettingType.DLCToggle:
					SettingsDLCToggle dlcToggle = (SettingsDLCToggle)control;
					dlcToggle.SetDLC(dlc, GameManager.DLCManager.IsDLCInstalled(dlc));
					dlcToggle.toggle.interactable = !GameManager.IsGameRunning;
					dlc++;
					break;
			}

			// The theme is passed as its localized text because the dropdown matches strings
			// against option text.
			if (settings[i].settingName == "Graphics Theme")
			{
				var value = GameManager.Settings.GetValue(settings[i].prefsName);
				control.Initialize(settings[i].prefsName, settings[i].localizationKey, Localize.GetText($"GraphicsTheme/{value}") );
			}
			else
			{
				control.Initialize(settings[i].prefsName, settings[i].localizationKey, GameManager.Settings.GetValue(settings[i].prefsName));
				
			}
			_controls.Add(control);
		}

		changingTab = false;
	}

	/**
	 * Create and return a new control instance for the type of setting passed in.
	 * Make sure the new control is a child of the layout that has the vertical layout
	 * group component
	 */
	ISettingsControl ControlForSetting(GameSetting s)
	{
		GameObject go = null;
		ISettingsControl retVal = null;
		
		switch (s.type)
		{
			case GameSettingType.Slider:
				go = Instantiate(settingsSlider);
				break;
			case GameSettingType.Toggle:
				go = Instantiate(settingsToggle);
				break;
			case GameSettingType.Button:
				go = Instantiate(settingsButton);
				break;
			case GameSettingType.Language:
				go = Instantiate(settingsDropdown);
				SetLanguages(go);
				break;
			case GameSettingType.Resolution:
				go = Instantiate(settingsDropdown);
				SetResolutions(go);
				break;
			case GameSettingType.Keybind:
				go = Instantiate(settingsKeybind);
				break;
			case GameSettingType.DLCToggle:
				go = Instantiate(settingsDLCToggle);
				break;
			case GameSettingType.GraphicsTheme:
				go = Instantiate(settingsDropdown);
				SetGraphicsThemes(go);
				break;
		}

		if (go != null)
		{
			// worldPositionStays false keeps the prefab's local layout so the vertical layout
			// group can place it.
			go.transform.SetParent(contentLayout, false);
			retVal = go.GetComponent<ISettingsControl>();
		}

		return retVal;
	}

	/**
	 * Fill the language dropdown with the languages to use.  The dropdown will have different entries then the Option keys.
	 */
	void SetLanguages(GameObject obj)
	{
		// Since we are changing this entry we remove the current
		// subscription listener, it will get added at the end of this function
		GameManager.Settings.RemoveListener("Game/Language", LanguageChanged);
		List<Locale> languages = LocalizationSettings.AvailableLocales.Locales;
		TMPro.TMP_Dropdown dropdown = obj.GetComponent<TMPro.TMP_Dropdown>();
		dropdown.ClearOptions();
		for (int i = 0; i < languages.Count; i++)
		{
			if (languages[i].LocaleName.ToLower().Contains("pseudo"))continue;
			dropdown.options.Add(new TMPro.TMP_Dropdown.OptionData{ text = Localize.GetLanguageName(languages[i].Identifier.Code)});
		}

		GameManager.Settings.AddListener("Game/Language", LanguageChanged);
	}
	
	void LanguageChanged(object language)
	{
		GameManager.Settings.LanguageChanged((string)language);
	}

	/**
	 * Fill the resolution dropdown with unique resolution options.
	 */
	void SetResolutions(GameObject obj)
	{
		// Listeners are removed before being added again, so rebuilding the tab does not register
		// them twice.
		GameManager.Settings.RemoveListener("Video/Resolution", ResolutionChanged);
		GameManager.Settings.RemoveListener("Video/Windowed", FullscreenChanged);
		Resolution[] resolutions = Screen.resolutions;
		List<string> options = new List<string>();
		for (int i = 0; i < resolutions.Length; i++)
		{
			// Screen.resolutions can list one size at several refresh rates. The key drops the
			// rate, so "1920x1080" appears once.
			string resolution = $"{resolutions[i].width.ToString()}x{resolutions[i].height.ToString()}";
			if(options.Contains(resolution))continue;
			options.Add(resolution);
		}

		TMPro.TMP_Dropdown dropdown = obj.GetComponent<TMPro.TMP_Dropdown>();
		dropdown.ClearOptions();
		for (int i = 0; i < options.Count; i++)
		{
			dropdown.options.Add(new TMPro.TMP_Dropdown.OptionData{ text = options[i]});
		}
		GameManager.Settings.AddListener("Video/Resolution", ResolutionChanged);
		GameManager.Settings.AddListener("Video/Windowed", FullscreenChanged);
	}

	void SetGraphicsThemes(GameObject obj)
	{
		TMPro.TMP_Dropdown dropdown = obj.GetComponent<TMPro.TMP_Dropdown>();
		dropdown.ClearOptions();
		foreach (var theme in GameConfiguration.AvailableGraphicsThemes)
		{
			// The theme name rides along with the option so the stored value is the name, not the
			// localized text.
			dropdown.options.Add(new ThemeDropdownData{ text = Localize.GetText($"GraphicsTheme/{theme}"), themeName=theme});
		}
	}

	void ResolutionChanged(object resolution)
	{ 
		GameManager.Settings.ResolutionChanged((string)resolution);
	}
	
	void FullscreenChanged(object windowed)
	{
		// Toggling windowed reapplies the currently stored resolution.
		GameManager.Settings.ResolutionChanged((string)GameManager.Settings.GetValue("Video/Resolution"));
	}

	void OnConfirmDialogDone(ConfirmDialogResult result)
	{
		// Cancel reloads the saved values and Ok applies and saves them. Any other result only
		// closes the panel.
		Hide();
		if(result == ConfirmDialogResult.Cancel)
		{
			GameManager.Settings.Load(false);
		}
		else if(result == ConfirmDialogResult.Ok)
		{
			GameManager.Settings.ApplyResolution();
			GameManager.Settings.Save();
		}
	}

	public class ThemeDropdownData : TMPro.TMP_Dropdown.OptionData
	{
		public string themeName;
	}
	#endregion

	#region Event/delegate methods

	void OnValueChanged(string settingName, object value)
	{
		if (!changingTab)
		{
			applyButton.SetActive(true);
			cancelButton.SetActive(true);
		}
	}

	public void OnChangeVsync(object value)
	{
		// true becomes 1 and false becomes 0.
		QualitySettings.vSyncCount = (bool) value ? 1 : 0;
	}

	public void OnMasterVolumeChanged(object volume)
	{
		// Divided by 100, so a slider value of 75 becomes 0.75.
		masterVolume.SetGlobalValue((float) volume / 100f);
	}

	public void OnMusicVolumeChanged(object volume)
	{
		musicVolume.SetGlobalValue((float) volume / 100f);
	}

	public void OnEffectsVolumeChanged(object volume)
	{
		effectsVolume.SetGlobalValue((float) volume / 100f);
	}

	public void OnBrightColors(object value)
	{
		settingsEffects.SetActive((bool)value);
	}
	#endregion
}
