using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

public class SettingsButton : MonoBehaviour, ISettingsControl
{
	#region Properties

	public string SettingName { get; private set; }
	/// <summary>
	/// A button carries no state, so Value is always 0 and SetValue ignores its input.
	/// </summary>
	public object Value => 0; // Buttons have no reliable value

	#endregion

	public TextMeshProUGUI title;
	public Button button;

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

		// A new listener is added on every Initialize call.
		button.onClick.AddListener(() => { OnButtonClicked(); });
	}

	public void SetValue(object value, bool sendNotification = true)
	{
	}

	#endregion

	#region Event/delegate methods

	/**
	 * Our settings controls use a positive trick where whenever we set their value
	 * using SetValue, they set the setting.  This does not work for buttons because
	 * a button is not a value, it is an action. The Setvalue interface has an argument
	 * that allows only updating the UI without notifying us, but we need the opposite
	 * so from here we just make sure we set it to fire back to the settings.
	 */
	private bool _sendNotification = true;
	public void OnButtonClicked()
	{
		Debug.LogWarning("BUTTON WAS CLICKED FOR " + SettingName);
		// A click writes false to the setting. That write is how the button's action reaches
		// listeners registered for it.
		if(_sendNotification)GameManager.Settings.SetValue(SettingName, false);
		_sendNotification = true;
	}

	#endregion
}
