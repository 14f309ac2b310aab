/*
 * Stores player settings in memory as a dictionary keyed by names such as "Video/Vsync", with
 * defaults taken from a fixed table of GameSetting entries, and saves or loads them as JSON
 * through the save manager's backend. Initialize must run first to create the listener table, and
 * Load must run before GetValue or SetValue, since Load or its defaults path creates the value
 * dictionary. SetValue marks unsaved changes and notifies a per-key listener and the global
 * OnValueChanged event; Load notifies every per-key listener after reading. Language and screen
 * resolution are applied through the localization settings, the dialogue system and Screen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using DialogueSystem = PixelCrushers.DialogueSystem;

    // This class is a save container to allow JSON saving of data
    // JSON only holds values of serializable type
    [Serializable]
    public class SettingsContainer
    {
        /// <summary>
        /// Save fills this list from the dictionary and Load reads it back, matching each key
        /// against the settings table.
        /// </summary>
        public List<SettingsData> settings;

        public SettingsContainer() {
            settings = new List<SettingsData>();
        }

        public SettingsContainer(List<SettingsData> settings_) {
            settings = settings_;
        }
    } // SettingsContainer

    [Serializable]
    public class SettingsData
    {
        /// <summary>
        /// Every value is kept as its ToString text; Load turns it back into float, bool or string
        /// according to the matching setting's default value.
        /// </summary>
        public string key;
        public string value;

        public SettingsData(string key_, string value_) {
            key = key_;
            value = value_;
        }
    } // SettingsData


    public class GameSettings : MonoBehaviour
    {
        /// <summary>
        /// Raised by SetValue for each accepted change, with the key and the new value.
        /// </summary>
        public Action<string, object> OnValueChanged;
        public Action OnSettingsLoaded;
        public Action OnSettingsSaved;

        /// <summary>
        /// Null until Load or the defaults path builds it; keys follow the "Group/Name" form used
        /// by callers, e.g. "Game/Language".
        /// </summary>
        private Dictionary<string, object> _values; // Main hashtable that handles settings
        /// <summary>
        /// One multicast delegate per key, created by Initialize.
        /// </summary>
        private Dictionary<string, GameSettingChangedHandler> _valueChangedCallbacks;
        /// <summary>
        /// The runtime type of each default (float, bool or string) decides how Load parses saved
        /// text, so a slider default must stay a float such as 100f.
        /// </summary>
        private readonly List<GameSetting> _settings = new List<GameSetting>
        {
            new GameSetting("Game", "Language", "Settings/Language", GameSettingType.Language, "English", 0, 1, false, false),
            new GameSetting("Game", "UIScale", "Settings/UIScale", GameSettingType.Slider, 100f, 70, 100, false, false),
            new GameSetting("Game", "AutosaveEnabled", "Settings/EnableAutosave", GameSettingType.Toggle, true, 0, 1, false, false),
            new GameSetting("Game", "AutosaveInterval", "Settings/AutosaveInterval", GameSettingType.Slider, 1f, 1f, 30f, true, false),
            new GameSetting("Game", "NumAutosaves", "Settings/AutosavesToKeep", GameSettingType.Slider, 5f, 1f, 20f, true, false),
            
            new GameSetting("Video", "Resolution", "Settings/Resolution", GameSettingType.Resolution, "", 0, 1, false, false),
            new GameSetting("Video", "Windowed", "Settings/Windowed", GameSettingType.Toggle, false, 0, 1, false, false),
            new GameSetting("Video", "Vsync", "Settings/Vsync", GameSettingType.Toggle, true, 0, 1, false, false),
            new GameSetting("Video", "Bright Colors", "Settings/BrightColors", GameSettingType.Toggle, false, 0, 1, false, false),
            new GameSetting("Video", "Graphics Theme", "Settings/GraphicsTheme", GameSettingType.GraphicsTheme, "Default", 0, 1, false, false),
            
            new GameSetting("Audio", "Master Volume", "Settings/MasterVolume", GameSettingType.Slider, 100f, 0, 100, false, false),
            new GameSetting("Audio", "Music Volume", "Settings/MusicVolume", GameSettingType.Slider, 100f, 0, 100, false, false),
            new GameSetting("Audio", "Effects Volume", "Settings/EffectsVolume", GameSettingType.Slider, 100f, 0, 100, false, false),
            
            new GameSetting("Game", "AlchemyBookPageSize", "", GameSettingType.Slider, 0f, 0, 2, true, true),
            new GameSetting("DLC", "DLC0", "DLC0/Name", GameSettingType.DLCToggle, true, 0, 1, false, false),
        };
        private string _settingsPath = "";

        public bool IsInitialized {
            get; private set;
        }

        /// <summary>
        /// Set by SetValue, cleared by Save and Load.
        /// </summary>
        public bool HasUnsavedChanges {
            get; set;
        }

        public void Initialize()
        {
            // Setup paths
            _settingsPath = "Settings.json";

            // Setup callbacks
            _valueChangedCallbacks = new Dictionary<string, GameSettingChangedHandler>();
            // These handlers then run when SetValue changes their key and again when Load pushes
            // the loaded values.
            GameManager.Settings.AddListener("Video/Vsync", GameManager.UIManager.settingsPanel.OnChangeVsync);
            GameManager.Settings.AddListener("Video/Bright Colors", GameManager.UIManager.settingsPanel.OnBrightColors);

            // Done
            IsInitialized = true;
        }

        public string[] GetGroups()
        {
            // Distinct keeps first-seen order, so the table gives Game, Video, Audio, DLC even
            // though a later Game entry follows the Audio ones.
            return _settings.Select(s => s.groupName).Distinct().ToArray();
        }

        public GameSetting[] GetGroupSettings(string group)
        {
            return _settings.Where(s => s.groupName == group).ToArray();
        }

        /// <summary>
        /// Falls back to the table default without storing it, and returns null for a name the
        /// table does not know.
        /// </summary>
        public object GetValue(string settingName)
        {
            object setting = null;

            // Find the setting
            if (_values.ContainsKey(settingName)) {
                setting = _values[settingName];
            } else {

                // Setting doesn't exist in hashtable, force it with default
                foreach (GameSetting value in _settings) {
                     if (value.prefsName == settingName) {
                        setting = value.defaultValue;
                        break;
                     }
                }
            }

            return setting;
        }

        public void SetValue(string settingName, object value)
        {
            // Only keys already present are updated; an unknown key is ignored without notifying
            // anyone.
            if (_values.ContainsKey(settingName) && _values[settingName] != value)
            {
                HasUnsavedChanges = true;
                _values[settingName] = value;

                // Update a single listener with a value change
                if (_valueChangedCallbacks.ContainsKey(settingName)) {
                    _valueChangedCallbacks[settingName].Invoke(value);
                }

                // Update all listeners with any value change
                OnValueChanged?.Invoke(settingName, value);
            }
        }

        public void AddListener(string settingName, GameSettingChangedHandler callback)
        {
            // Repeated registrations for one key are combined into a multicast delegate, so the
            // handlers run in the order added.
            if (_valueChangedCallbacks.ContainsKey(settingName)) {
                _valueChangedCallbacks[settingName] += callback;
            } else {
                _valueChangedCallbacks.Add(settingName, callback);
            }
        }

        public void RemoveListener(string settingName, GameSettingChangedHandler callback)
        {
            if (_valueChangedCallbacks.ContainsKey(settingName)) {
                // Removing the last handler leaves the key mapped to null, which is why Load
                // checks for null before invoking.
                _valueChangedCallbacks[settingName] -= callback;
            }
        }

        public void Save()
		{
            // Convert from Dictionary to List first
            SettingsContainer sc = new SettingsContainer();
            foreach (KeyValuePair<string, object> pair in _values) {
                // Values become text, e.g. true becomes "True" and 100f becomes "100", which
                // bool.TryParse and float.TryParse read back.
                sc.settings.Add(new SettingsData(pair.Key, pair.Value.ToString()));
            }

            // Convert to JSON and save
            string json_out = JsonUtility.ToJson(sc, true);
            var writeData = System.Text.Encoding.UTF8.GetBytes(json_out);
            // Written as UTF-8 to Settings.json through the save backend rather than directly to
            // disk.
            GameManager.SaveManager.Backend.WriteDataToFile(_settingsPath, writeData);

            HasUnsavedChanges = false;
            OnSettingsSaved?.Invoke();
            Debug.Log("Game settings were saved");
        }

        public void Load(bool applyResolution = false)
        {
            // Load from file
            if (GameManager.SaveManager.Backend.FileExists(_settingsPath)) {
                // Load in JSON
                var json_in = GameManager.SaveManager.Backend.ReadDataFromFile(_settingsPath);
                // Defaults are rebuilt right after parsing so settings missing from the file keep
                // their default values.
                SettingsContainer sc = JsonUtility.FromJson<SettingsContainer>(System.Text.Encoding.UTF8.GetString(json_in));

                // Copy to hashtable and convert to right type
                ResetDefaults();
                for (int i = 0; i < sc.settings.Count; i++) {
                    for (int j = 0; j < _settings.Count; j++) {
                        // A saved key matches the first table entry whose name it contains, e.g.
                        // "Audio/Music Volume" contains "Music Volume"; the parsed value is stored
                        // under the saved key, and keys matching no entry are dropped.
                        if (sc.settings[i].key.Contains(_settings[j].settingName)) {
                            // Conversion by type
                            if (_settings[j].defaultValue is float) {
                                if (float.TryParse(sc.settings[i].value, out float f)) {
                                    // A value that fails to parse logs a warning and leaves the
                                    // default in place.
                                    _values[sc.settings[i].key] = f;
                                } else {
                                    Debug.LogWarning("Invalid value for setting " + _settings[j].settingName);
                                }
                            }
                            else if (_settings[j].defaultValue is bool) {
                                if (bool.TryParse(sc.settings[i].value, out bool b)) {
                                    _values[sc.settings[i].key] = b;
                                } else {
                                    Debug.LogWarning("Invalid value for setting " + _settings[j].settingName);
                                }
                            }
                            else if (_settings[j].defaultValue is string) {
                                _values[sc.settings[i].key] = sc.settings[i].value;
                            }

                            break;
                        }
                    }
                }

                // Cleared after parsing so the file's own values do not count as unsaved edits.
                HasUnsavedChanges = false;

                // Update
                LanguageChanged((string)GetValue("Game/Language"));

                // Resolution is only applied when the caller asks; otherwise the stored value is
                // left unapplied.
                if (applyResolution) {
                    ResolutionChanged((string)GetValue("Video/Resolution"));
                    ApplyResolution();
                }

                string graphicsTheme = (string)GetValue("Video/Graphics Theme");
                // Any theme other than "Winter", including a missing one, is reset to "Default"
                // through SetValue, which also notifies listeners.
                if (string.IsNullOrEmpty(graphicsTheme) || graphicsTheme != "Winter")
                    SetValue("Video/Graphics Theme", "Default");

                // Done
                OnSettingsLoaded?.Invoke();
                Debug.Log("Game settings were loaded");
            } else {
                // With no file yet, defaults are built, applied and written out.
                LoadDefaults();
            }

            // Just to make sure us loaded, default if it didn't work
            if (_values == null || _values.Count == 0) {
                LoadDefaults();
            }

            // Call each callback function to reset all values
            foreach (KeyValuePair<string, object> pair in _values)
            {
                // Pushes every current value to its per-key listener so handlers match the loaded
                // state; keys whose handlers were all removed are skipped.
                if (_valueChangedCallbacks.ContainsKey(pair.Key) && _valueChangedCallbacks[pair.Key] != null) {
                    _valueChangedCallbacks[pair.Key].Invoke(pair.Value);
                }
            }
        }

        private void LoadDefaults()
        {
            ResetDefaults();
            Debug.LogWarning("Game settings were defaulted");

            LanguageChanged((string)GetValue("Game/Language"));

            ResolutionChanged((string)GetValue("Video/Resolution"));
            // Unlike Load, the defaults path always applies the resolution, then saves so the next
            // Load finds a file.
            ApplyResolution();

            // Autosave first time defaults
            Save();
            HasUnsavedChanges = false;
        }

        private void ResetDefaults()
        {
            _values = new Dictionary<string, object>();
            foreach (GameSetting value in _settings)
            {
                if (value.type == GameSettingType.Resolution) {
                    // The resolution default is the current screen size, e.g. "1920x1080" with no
                    // refresh rate, and the windowed default mirrors the current full-screen mode,
                    // so defaults keep the display as it is.
                    string res = Screen.width + "x" + Screen.height;
                    _values[value.prefsName] = res;
                } else if (value.prefsName == "Video/Windowed") {
                    _values[value.prefsName] = (Screen.fullScreenMode == FullScreenMode.Windowed);
                } else {
                    _values[value.prefsName] = value.defaultValue;
                }
            }
        }

        /// <summary>
        /// Matches either the display name from Localize.GetLanguageName or the raw locale code,
        /// skipping pseudo locales; returns null when nothing matches.
        /// </summary>
        public string FindLanguageCode(string language)
        {
            List<Locale> locales = LocalizationSettings.AvailableLocales.Locales;
            for (int i = 0; i < locales.Count; i++) {
                if ((Localize.GetLanguageName(locales[i].Identifier.Code) == language) || (locales[i].Identifier.Code == language)) {
                    if (!locales[i].LocaleName.ToLower().Contains("pseudo")) {
                        return locales[i].Identifier.Code;
                    }
                }
            }

            return null;
        }

        public void LanguageChanged(string language)
        {
            bool found = false;
            List<Locale> locales = LocalizationSettings.AvailableLocales.Locales;
            Locale newLocale = null;

            // The first non-pseudo locale matching by name or code becomes the selected locale
            // and, if a dialogue manager exists, its language.
            for (int i = 0; i < locales.Count; i++) {
                if ((Localize.GetLanguageName(locales[i].Identifier.Code) == language) || (locales[i].Identifier.Code == language)) {
                    if (!locales[i].LocaleName.ToLower().Contains("pseudo")) {
                        LocalizationSettings.SelectedLocale = locales[i];
                        newLocale = locales[i];
                        found = true;
                        Debug.Log("Language was changed to " + locales[i].Identifier.CultureInfo.NativeName + " (" + locales[i].Identifier.CultureInfo.IetfLanguageTag + ") / " + locales[i].LocaleName);

                        if (DialogueSystem.DialogueManager.HasInstance) {
                            DialogueSystem.DialogueManager.Instance.SetLanguage(locales[i].Identifier.Code);
                        }
                        
                        break;
                    }
                }
            }

            // Default to English if we didn't find one
            if (!found) {
                // Without a match, the first non-pseudo locale whose native name is "English" is
                // chosen; if none exists the locale is left unchanged and newLocale stays null.
                for (int i = 0; i < locales.Count; i++) {
                    if (locales[i].Identifier.CultureInfo.NativeName.ToLower() == "english" && !locales[i].LocaleName.ToLower().Contains("pseudo")) {
                        LocalizationSettings.SelectedLocale = locales[i];
                        newLocale = locales[i];
                        Debug.LogWarning("Language was defaulted to " + locales[i].Identifier.CultureInfo.NativeName + " (" + locales[i].Identifier.CultureInfo.IetfLanguageTag + ") / " + locales[i].LocaleName);

                        if (DialogueSystem.DialogueManager.HasInstance) {
                            DialogueSystem.DialogueManager.Instance.SetLanguage(locales[i].Identifier.Code);
                        }

                        break;
                    }
                }
            }

            Debug.Log("Language code: " + Localize.GetCurrentLocaleCode());
            
            // For some reason this is needed to properly load localization values in big picture (hs/item)
            // But for some reason it doesn't cause an endless loading/unloading loop when changing language in-game
            if (newLocale != null) {
                // Forces a table reload via Localize.OnLocaleChanged only when the loaded table's
                // code differs from the new locale's code, so calls with the already loaded locale
                // do not reload.
                if (Localize.GetLoadedTableCode() != FindLanguageCode(newLocale.Identifier.Code)) {
                    Debug.Log("Forcing new locale: " + newLocale.Identifier.Code);
                    Localize.OnLocaleChanged(newLocale);
                }
            }
        }

        public void ResolutionChanged(string resolution)
        {
            // Starts at 0x0 with rate 0, so an empty string asks for a size no screen lists and
            // ends at the current screen resolution.
            Resolution res = new Resolution() {
                width = 0, height = 0, refreshRate = 0
            };

            // Split if resolution string
            if (!string.IsNullOrEmpty(resolution)) {
                int targetWidth = 0;
                int targetHeight = 0;
                int targetRefreshRate = 0;

                // The form with a rate is tried first because the plain pattern would also match
                // it and drop the rate: "1024x768@60" gives 1024, 768, 60, while "1280x720" falls
                // through to give 1280, 720, 0.
                Regex WxH_format = new Regex(@"(\d*)x(\d*)\@(\d*)"); // Ex. 1024x768@60
                Match match = WxH_format.Match(resolution);
                if (match.Success) {
                    // A failed parse, such as an empty digit group, sets the value to 0.
                    int.TryParse(match.Groups[1].Value, out targetWidth);
                    int.TryParse(match.Groups[2].Value, out targetHeight);
                    int.TryParse(match.Groups[3].Value, out targetRefreshRate);
                } else {
                    WxH_format = new Regex(@"(\d*)x(\d*)"); // Ex. 1024x768
                    match = WxH_format.Match(resolution);
                    if (match.Success) {
                        int.TryParse(match.Groups[1].Value, out targetWidth);
                        int.TryParse(match.Groups[2].Value, out targetHeight);
                    }
                }

                res.width = targetWidth;
                res.height = targetHeight;
                res.refreshRate = targetRefreshRate;
            }

            Resolution targetRes = CheckVideoEligibility(res);
            
            // Don't let the user manually allow slower refresh rates to target res, only pick from available options
            if (res.refreshRate == 0) {
                // A request without a rate keeps rate 0 even when the current screen resolution
                // was substituted, so the rate is never taken from the current mode.
                targetRes.refreshRate = 0;
            }

            // The target and flag change only when something differs from the last target or from
            // the live window mode and vsync; otherwise ApplyResolution does nothing.
            if (CheckVideoChanges(targetRes)) {
                _resolutionTarget = targetRes;
                
                _hasResolutionChanged = true;
            } else {
                _hasResolutionChanged = false;
            }
        }

        /// <summary>
        /// Accepts the request when Screen.resolutions lists the same width and height with the
        /// same rate, or any rate if the request has 0; anything else is replaced by
        /// Screen.currentResolution.
        /// </summary>
        Resolution CheckVideoEligibility(Resolution targetResolution)
        {
            Resolution[] availableResolutions = Screen.resolutions;
            for (int i = 0; i < availableResolutions.Length; i++) {
                if (availableResolutions[i].width == targetResolution.width && availableResolutions[i].height == targetResolution.height) {
                    // If no refresh rate was determined, just use the first easy match for resolution
                    if (targetResolution.refreshRate == 0 || availableResolutions[i].refreshRate == targetResolution.refreshRate) {
                        return targetResolution;
                    }
                }
            }

            // Not supported, just return current settings
            Debug.LogWarning("Resolution was defaulted to screen resolution " + Screen.currentResolution);
            return Screen.currentResolution;
        }

        bool CheckVideoChanges(Resolution newResolution)
        {
            bool hasChanges = false;

            // The stored target starts zeroed, so the first real resolution counts as a change.
            if (_resolutionTarget.width != newResolution.width)
                return true;
            if (_resolutionTarget.height != newResolution.height)
                return true;
            if (_resolutionTarget.refreshRate != newResolution.refreshRate)
                return true;

            FullScreenMode currentFullScreenMode = Screen.fullScreenMode;
            // The setting stores Windowed, so true expects FullScreenMode.Windowed and false
            // expects FullScreenWindow.
            bool targetFullScreen = (bool)GetValue("Video/Windowed"); // if (true), use windowed
            if (targetFullScreen && currentFullScreenMode != FullScreenMode.Windowed)
                return true;
            else if (!targetFullScreen && currentFullScreenMode != FullScreenMode.FullScreenWindow)
                return true;

            int currentVsync = QualitySettings.vSyncCount;
            bool targetVsync = (bool)GetValue("Video/Vsync");
            // Vsync on expects a vSyncCount of 1 and off expects 0; this only detects a mismatch
            // and does not set vSyncCount.
            if (targetVsync && currentVsync != 1)
                return true;
            if (!targetVsync && currentVsync != 0)
                return true;

            // No changes
            return hasChanges;
        }


        /// <summary>
        /// Set by ResolutionChanged and read by ApplyResolution; applying does not clear it.
        /// </summary>
        bool _hasResolutionChanged;
        Resolution _resolutionTarget;

        public void ApplyResolution()
        {
            if (_hasResolutionChanged)
            {
                // The full-screen flag is read from the setting at apply time, not captured by
                // ResolutionChanged.
                bool fullscreen = !(bool)GetValue("Video/Windowed");
                StartCoroutine(ChangeResolution(_resolutionTarget, fullscreen));
            }
        }

        IEnumerator ChangeResolution(Resolution resolution, bool fullscreen)
        {
            // The mode computed here only feeds the log message; Screen.SetResolution receives the
            // boolean.
            FullScreenMode targetFullscreenMode = Screen.fullScreenMode;
            if (fullscreen) {
                targetFullscreenMode = FullScreenMode.FullScreenWindow;
            } else {
                targetFullscreenMode = FullScreenMode.Windowed;
            }

            Screen.SetResolution(resolution.width, resolution.height, fullscreen, resolution.refreshRate);

            Debug.Log("Setting resolution to " + _resolutionTarget.width + "x" + _resolutionTarget.height + " in mode " + targetFullscreenMode + " with refresh rate of " + resolution.refreshRate);

            // Yields once so the method is a coroutine; nothing runs after the change.
            yield return null;
        }
    }
