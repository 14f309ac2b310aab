/*
 * Drives autosaving from the per-frame Update. An explicit request writes the default autosave as
 * soon as no save is running. Otherwise, time spent in running, unpaused play with the menu hidden
 * is added up until the configured interval passes, and then the next numbered rotating slot is
 * written. Surplus autosaves are pruned after each rotating save and whenever settings are saved,
 * which Initialize hooks up.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;


public class AutosaveManager : MonoBehaviour
{
    public bool DefaultAutosaveRequested { get; private set; }

    private float _gametimeSinceLastSave;
    private bool _cleanupAfterSave;

    public void Initialize()
    {
        GameManager.Settings.OnSettingsSaved += OnSettingsChanged;
    }
    
    public void UpdateDefaultAutosave()
    {
        Debug.Log("Autosave requested");
        // Only a flag is set here; Update performs the save on a later frame once no other save is
        // in progress.
        DefaultAutosaveRequested = true;
    }

    public void ResetSaveInterval()
    {
        _gametimeSinceLastSave = 0;
    }

    private void Update()
    {
        // A pending default request blocks all interval handling, and the frame returns even while
        // it waits for a running save to end.
        if (DefaultAutosaveRequested)
        {
            if (!GameManager.SaveManager.IsSaveInProgress())
            {
                Debug.Log("Autosave default");
                DefaultAutosaveRequested = false;
                GameManager.SaveManager.Save(GameConfiguration.DefaultAutosaveName, true);
            }

            return;
        }

        if (!GameManager.IsGameRunning || !GameManager.SaveManager.EnableSaveLoad ||
            GameManager.UIManager.menuPanel.IsVisible)
        {
            return;
        }

        var gameTime = GameManager.Singletons.Get<GameTime>();
        if (gameTime.IsPaused)
        {
            return;
        }

        if (!(bool)GameManager.Settings.GetValue("Game/AutosaveEnabled"))
        {
            return;
        }

        // Pruning waits until the save started by Autosave has finished, so the newly written file
        // is among those counted.
        if (_cleanupAfterSave && !GameManager.SaveManager.IsSaveInProgress())
        {
            DeleteExtraAutosaves();
            _cleanupAfterSave = false;
        }

        _gametimeSinceLastSave += Time.deltaTime;
        // The setting is in minutes: a value of 5 triggers a save once more than 300 seconds of
        // counted time have passed.
        var autosaveIntervalInMinutes = (float)GameManager.Settings.GetValue("Game/AutosaveInterval");
        if (_gametimeSinceLastSave > autosaveIntervalInMinutes * 60.0f &&
            !GameManager.SaveManager.IsSaveInProgress())
        {
            Autosave();
        }
    }

    public void Autosave()
    {
        _gametimeSinceLastSave = 0;
        _cleanupAfterSave = true;
        var saveName = GetNextAutosaveFilename();
        GameManager.SaveManager.Save(saveName, true);
    }

    private void OnSettingsChanged()
    {
        DeleteExtraAutosaves();
    }

    public void DeleteExtraAutosaves()
    {
        // Keep the most recently added autosaves according to the configured amount
        var numAutosaves = (int)(float)GameManager.Settings.GetValue("Game/NumAutosaves");
        var regex = new Regex("Autosave_.*\\.sav$");
        // With the desktop backend the names come newest first, so the entries from index
        // numAutosaves onward are the oldest. With 3 allowed and 5 found, the entries at 3 and 4
        // are deleted.
        var autoSaveNames = GameManager.SaveManager.Backend.GetAllSaveFileNames().Where(n => regex.IsMatch(n)).ToArray();
        if (autoSaveNames.Length > numAutosaves)
        {
            for (var i = numAutosaves; i < autoSaveNames.Length; ++i)
            {
                GameManager.SaveManager.Backend.DeleteSaveFile(autoSaveNames[i]);
            }
        }
    }

    public string GetNextAutosaveFilename()
    {
        // Create next saveslot
        var regex = new Regex("Autosave_.*\\.sav$");
        var autoSaveNames = GameManager.SaveManager.Backend.GetAllSaveFileNames().Where(n => regex.IsMatch(n)).ToArray();
        var numAutosaves = (int)(float)GameManager.Settings.GetValue("Game/NumAutosaves");
        var index = 0;
        if (autoSaveNames.Length > 0)
        {
            var filename = Path.GetFileName(autoSaveNames[0]);
            // The three characters after the prefix of the first listed autosave (the newest with
            // the desktop backend) give the last slot. The next slot wraps to zero: with 5 slots
            // and Autosave_004.sav newest, the result is Autosave_000.sav. When none exist or
            // parsing fails, slot 0 is used.
            if (int.TryParse(filename.Substring("Autosave_".Length, 3), out var parsedIndex))
            {
                index = parsedIndex + 1;
                if (index >= numAutosaves)
                {
                    index = 0;
                }
            }
        }

        return $"Autosave_{index:000}.sav";
    }
}
