using UnityEngine;
using PixelCrushers.DialogueSystem;

/// <summary>
/// Describes one user setting: its group, localization key, type, default value and slider range.
/// </summary>
public class GameSetting
{
    public string groupName;
    public string settingName;
    public string localizationKey;
    public GameSettingType type;
    public object defaultValue;
    public string prefsName; //Variable name in player prefs, should be unique

    // Used for float sliders (but could be used for other types that require more than one value)
    public float sliderMin;
    public float sliderMax;
    public bool sliderWholeNumbers;
    public bool hiddenFromUI;

    public GameSetting(string group_, string setting_, string locKey_, GameSettingType type_, object defaultValue_, float sliderMin_ = 0.0f, float sliderMax_ = 1f, bool sliderWholeNumbers_ = false, bool hiddenFromUI_ = false)
    {
        groupName = group_;
        settingName = setting_;
        localizationKey = locKey_;
        type = type_;
        defaultValue = defaultValue_;
        sliderMin = sliderMin_;
        sliderMax = sliderMax_;
        sliderWholeNumbers = sliderWholeNumbers_;
        // Derived as "group/setting", e.g. "Audio/Volume". The group and setting pair must be
        // unique to keep prefsName unique.
        prefsName = $"{groupName}/{settingName}";
        hiddenFromUI = hiddenFromUI_;
    }
}
