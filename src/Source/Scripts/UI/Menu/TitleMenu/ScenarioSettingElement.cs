/*
 * A labelled slider for one scenario setting. Its whole-number position picks an option index,
 * which is shown as localized text whenever it changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScenarioSettingElement : MonoBehaviour {
  public TextMeshProUGUI settingName;
  public TextMeshProUGUI valueText;

  public Image sliderBackground;
  public Slider slider;

  public Sprite slider3Bg;
  public Sprite slider5Bg;

  private ScenarioSetting _setting;

  public int Value {
    get { return (int)slider.value; }
  }

  public void Initialize(ScenarioSetting setting) {
    _setting = setting;
    settingName.text = Localize.GetText(setting.name);
    slider.minValue = 0f;
    slider.maxValue = setting.numOptions - 1;
    slider.value = setting.initialValue;
    // Only five-option settings get the five-notch background; every other count uses the
    // three-notch one.
    sliderBackground.sprite = setting.numOptions == 5 ? slider5Bg : slider3Bg;
  }

  public void OnValueChanged(float value) {
    int index = (int)value;
    if (!string.IsNullOrEmpty(_setting.valueKeyPrefix)) {
      // With a prefix, the key is the prefix plus the index, so prefix "X/" at position 2 gives
      // "X/2". Without one, a list entry that isn't a localization key is shown as it is.
      valueText.text = Localize.GetText($"{_setting.valueKeyPrefix}{index}");
    }
    else {
      string key = _setting.valueKeyList[index];
      valueText.text = Localize.ContainsKey(key) ? Localize.GetText(key) : key;
    }
    AudioManager.PlayAudio("ui_menu_option_button_radio_press");
  }
}
