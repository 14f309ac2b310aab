/*
 * Tests the settings panel opened from the main menu. Controls are found by setting name in the
 * panel's current tab and changed through their UI components and handlers. Apply writes
 * Settings.json under persistentDataPath, and Cancel reloads from that file. Each test ends by
 * deleting the file and reloading it through Cancel, so later tests in the shared "Game"
 * collection start from defaults.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class SettingsTests
{
    static GameSettingsPanel Panel => GameManager.UIManager.settingsPanel;
    static string SettingsFile => Path.Combine(Application.persistentDataPath, "Settings.json");

    /// <summary>
    /// Searches only the controls in the panel's content layout, so the setting's tab must be shown
    /// first; Single throws unless exactly one control of type T has the name.
    /// </summary>
    static T Control<T>(string setting) where T : Component, ISettingsControl =>
        Panel.contentLayout.GetComponentsInChildren<T>().Single(c => c.SettingName == setting);

    // The slider's Inspector-wired handler, called as the slider calls it: when the panel set its value, then when dragged.
    static void Slide(string setting, float value)
    {
        var control = Control<SettingsSlider>(setting);
        control.OnSliderValueChanged(control.slider.value);
        control.slider.value = value;
        control.OnSliderValueChanged(value);
    }

    static void Tab(int index)
    {
        // Turning a tab's toggle on selects that tab.
        Panel.tabs[index].toggle.isOn = true;
        StartedGame.Frames(1); // the last tab's controls go at the end of the frame
    }

    // Back to the defaults: no settings file, and the panel's Cancel reloads.
    static void Defaults()
    {
        // File.Delete does not throw when the file is already gone, so Defaults also works after a
        // test that never wrote one.
        File.Delete(SettingsFile);
        GameManager.UIManager.menuPanel.mainMenuPanel.OnSettingsButton();
        Panel.OnCancelButton();
    }

    [Fact]
    public void ControlsInEachTabChangeTheGameApplyWritesThemAndCancelRevertsThem()
    {
        StartedGame.NewGame();
        GameManager.UIManager.OnPauseKey(default);
        GameManager.UIManager.menuPanel.OnMainMenuButton();
        // Pause menu, then main menu; the wait lets the main menu show before its settings button
        // is used.
        StartedGame.FramesUntil(() => GameManager.UIManager.menuPanel.mainMenuPanel.IsVisible);
        try
        {
            GameManager.UIManager.menuPanel.mainMenuPanel.OnSettingsButton();
            Tab(0);
            Slide("Game/NumAutosaves", 3);
            // The apply button appears once a value has changed.
            Assert.True(Panel.applyButton.activeSelf);
            var language = Control<SettingsDropdown>("Game/Language");
            Assert.Equal("English", language.dropdown.options[language.dropdown.value].text);

            Tab(1);
            Control<SettingsToggle>("Video/Vsync").toggle.isOn = false;
            Control<SettingsToggle>("Video/Bright Colors").toggle.isOn = true;
            // Turning vsync off applies at once, before Apply.
            Assert.Equal(0, QualitySettings.vSyncCount);
            Assert.True(Panel.settingsEffects.activeSelf);

            Tab(3);
            var dlc = Control<SettingsDLCToggle>("DLC/DLC0");
            // The DLC toggle stays interactable while its not-installed text is shown.
            Assert.True(dlc.toggle.interactable);
            Assert.True(dlc.notInstalledText.activeSelf);

            Tab(2);
            Slide("Audio/Music Volume", 40);

            Panel.OnApplyButton();
            Assert.False(Panel.IsVisible);
            var saved = File.ReadAllText(SettingsFile);
            Assert.Contains("\"Audio/Music Volume\"", saved);
            // The file stores the slider's value as the string "40".
            Assert.Contains("\"40\"", saved);
            // The 0 to 100 slider value 40 reaches the sound engine as 0.4.
            Assert.Equal(0.4f, AkSoundEngine.HeldRtpcs["Music_volume"]); // the volume reached the sound device

            GameManager.UIManager.menuPanel.mainMenuPanel.OnSettingsButton(); // back on the Audio tab
            StartedGame.Frames(1);
            Slide("Audio/Music Volume", 10);
            // Cancel discards the drag to 10: the applied 40 and 3 remain, and vsync stays off.
            Panel.OnCancelButton();
            Assert.Equal(40f, GameManager.Settings.GetValue("Audio/Music Volume"));
            Assert.Equal(3f, GameManager.Settings.GetValue("Game/NumAutosaves"));
            Assert.Equal(0, QualitySettings.vSyncCount);
        }
        finally
        {
            Defaults();
        }
        // Once the defaults are reloaded, vsync is back on.
        Assert.Equal(1, QualitySettings.vSyncCount);
    }

    [Fact]
    public void AnUnparsableValueInTheSettingsFileKeepsTheDefault()
    {
        try
        {
            // Neither value can be parsed, one as a number and one as a bool.
            File.WriteAllText(SettingsFile, "{\"settings\":[{\"key\":\"Audio/Music Volume\",\"value\":\"loud\"},{\"key\":\"Video/Vsync\",\"value\":\"maybe\"}]}");
            GameManager.UIManager.menuPanel.mainMenuPanel.OnSettingsButton();
            Panel.OnCancelButton(); // reloads the file

            // Both settings keep their defaults, 100 and true, instead of failing the load.
            Assert.Equal(100f, GameManager.Settings.GetValue("Audio/Music Volume"));
            Assert.Equal(true, GameManager.Settings.GetValue("Video/Vsync"));
        }
        finally
        {
            Defaults();
        }
    }
}
