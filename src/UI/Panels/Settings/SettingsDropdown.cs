/*
 * A settings dropdown row. SetValue selects an option by index or by text match, and
 * OnDropdownValueChanged writes the chosen option back to the settings unless the selection came
 * from SetValue with notifications off.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;
using UnityEngine.Serialization;

public class SettingsDropdown : MonoBehaviour, ISettingsControl
{
	#region Properties

	public string SettingName { get; private set; }
	public object Value => dropdown.value;

	#endregion

	public TextMeshProUGUI title;
	public TMP_Dropdown dropdown;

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

	public void SetValue(object value, bool sendNotification = true)
	{
		// Ints and floats are option indexes, a float being truncated (2.9 selects index 2); a
		// string selects the first option whose text contains it. _sendNotification is set only
		// when the selected index differs, just before the change that raises the event.
		if (value is int)
		{
			if ((int)value != dropdown.value)
			{
				_sendNotification = sendNotification;
				dropdown.value = (int) value;
			}
		}
		else if (value is float)
		{
			if ((int)(float)value != dropdown.value)
			{
				_sendNotification = sendNotification;
				dropdown.value = (int) (float) value;
			}
		}
		else if (value is string)
		{
			for (int i = 0; i < dropdown.options.Count; i++)
			{
				if (!dropdown.options[i].text.Contains((string)value))
					continue;
				if(i == dropdown.value)break;
				_sendNotification = sendNotification;
				dropdown.value = i;
				break;
			}
		}
	}

	#endregion

	#region Event/delegate methods

	private bool _sendNotification = true;

	public void OnDropdownValueChanged(int value)
	{
		if(!initializing)AudioManager.PlayAudio("ui_menu_option_button_radio_press", gameObject);
		if (_sendNotification)
		{
			// Theme options carry a separate themeName, which is stored instead of the localized
			// label text.
			var val = dropdown.options[value].text;
			if (dropdown.options[value] is GameSettingsPanel.ThemeDropdownData)
			{
				val = ((GameSettingsPanel.ThemeDropdownData)dropdown.options[value]).themeName;
			}
			GameManager.Settings.SetValue(SettingName, val);
		}
		// Resets the flag so the next user change is sent.
		_sendNotification = true;
	}

	#endregion
}
