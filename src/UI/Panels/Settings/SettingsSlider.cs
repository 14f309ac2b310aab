/*
 * A settings slider row that mirrors its value into a rounded label and writes user changes to the
 * settings through OnSliderValueChanged. _sendNotification silences that write for one change made
 * during setup or range updates.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

public class SettingsSlider : MonoBehaviour, ISettingsControl
{
	#region Properties

	public string SettingName { get; private set; }
	public object Value => slider.value;

	#endregion

	public TextMeshProUGUI title;
	public Slider slider;
	public TextMeshProUGUI sliderValue;

	private bool initializing = false;
	#region ISettingsControl Methods

	public void Initialize(string settingName, string titleText, object value)
	{
		SettingName = settingName;
		var stringEvent = title.GetComponent<LocalizeStringEvent>();
		if (stringEvent != null)
		{
			var localize = new LocalizedString();
			localize.TableReference = new TableReference("Strings");
			localize.TableEntryReference = new TableEntryReference(titleText);
			stringEvent.StringReference = localize;
		}
		initializing = true;
		SetValue(value, false);
		initializing = false;
	}

	/// <summary>
	/// Reapplies the previous value after the bounds change, with _sendNotification cleared around
	/// the updates.
	/// </summary>
	public void SetRange(float min, float max, bool wholeNumbers)
	{
		var val = slider.value;
		_sendNotification = false;
		slider.minValue = min;
		slider.maxValue = max;
		slider.wholeNumbers = wholeNumbers;
		slider.value = val;
		_sendNotification = true;
	}
	
	public void SetValue(object value, bool sendNotification = true)
	{
		// The flag changes only when the value differs, since an equal value raises no change
		// event and would leave the flag cleared for a later user drag. The label shows the
		// rounded value, so 42.6 shows 43.
		if (!Mathf.Approximately((float) value, slider.value))
		{ 
			_sendNotification = sendNotification;
		}
		slider.value = (float) value;
		sliderValue.text = Mathf.RoundToInt((float) value).ToString();

	}

	#endregion

	#region Event/delegate methods

	private bool _sendNotification = true;

	public void OnSliderValueChanged(float value)
	{
		if(_sendNotification)GameManager.Settings.SetValue(SettingName, value);
		_sendNotification = true;
		sliderValue.text = Mathf.RoundToInt((float) value).ToString();
	}

	public void OnPointerClick()
	{
		if (!initializing)
		{
			AudioManager.PlayAudio("ui_menu_option_button_radio_press", gameObject);
		}
	}

	#endregion
}
