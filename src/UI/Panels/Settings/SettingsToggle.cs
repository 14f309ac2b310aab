/*
 * A settings row for a boolean value. The stored value is shown without raising the change event,
 * and the listener is added afterwards. Each later change writes to the settings and plays a click
 * sound.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

public class SettingsToggle : MonoBehaviour, ISettingsControl
{
	#region Properties

	public string SettingName { get; private set; }
	public object Value => toggle.isOn;

	#endregion

	public TextMeshProUGUI title;
	public Toggle toggle;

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
		toggle.onValueChanged.AddListener(OnToggleValueChanged);
		initializing = false;
	}

	public void SetValue(object value, bool sendNotification = true)
	{
		// With sendNotification false, the checkbox updates silently and nothing is written to the
		// settings. With true, the update goes through isOn, and the listener writes the value
		// when the state actually changes.
		if (!sendNotification)
		{
			toggle.SetIsOnWithoutNotify((bool)value);
		}
		else
		{
			toggle.isOn = (bool)value;
		}
	}

	#endregion

	#region Event/delegate methods

	public void OnToggleValueChanged(bool value)
	{
		GameManager.Settings.SetValue(SettingName, value);
		if(!initializing)AudioManager.PlayAudio("ui_menu_option_button_radio_press", gameObject);
	}

	#endregion
}
