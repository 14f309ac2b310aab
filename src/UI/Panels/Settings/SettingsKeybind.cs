/*
 * A settings row for a key binding that only sets its localized title from the Strings table. It
 * stores the setting name, reports 0 as its value, and its SetValue does nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

public class SettingsKeybind : MonoBehaviour, ISettingsControl
{
	#region Properties

	public string SettingName { get; private set; }
	public object Value => 0; // Buttons have no reliable value
	#endregion

	public TextMeshProUGUI title;
	public Button button;
	
	#region ISettingsControl Methods

	public void Initialize(string settingName, string titleText, object value)
	{
		SettingName = settingName;
		// When the title has no LocalizeStringEvent, the title text stays as set in the prefab.
		var stringEvent = title.GetComponent<LocalizeStringEvent>();
		if (stringEvent != null)
		{
			var localize = new LocalizedString();
			localize.TableReference = new TableReference("Strings");
			localize.TableEntryReference = new TableEntryReference(titleText);
			stringEvent.StringReference = localize;
		}
	}

	public void SetValue(object value, bool sendNotification = true)
	{
	}

	#endregion
}
