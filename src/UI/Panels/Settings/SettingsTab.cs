/*
 * One tab button in the settings panel. Initialize localizes its title from the group name's
 * Settings/ key and hooks the toggle, so turning it on reports the tab's index to the callback;
 * turning it off reports nothing.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

public class SettingsTab : MonoBehaviour
{
	public Toggle toggle;
	public TextMeshProUGUI title;

	public int index;
	public string groupName;
	public Action<int> OnTabSelected;

	public void Initialize(string title_, int index_, Action<int> OnTabSelected_)
	{
		var stringEvent = title.GetComponent<LocalizeStringEvent>();
		if (stringEvent != null)
		{
			var localize = new LocalizedString();
			localize.TableReference = new TableReference("Strings");
			localize.TableEntryReference = new TableEntryReference("Settings/" + title_);
			stringEvent.StringReference = localize;
		}

		index = index_;
		groupName = title_;
		OnTabSelected = OnTabSelected_;
		// Each call adds another listener, so Initialize is meant to run once per tab.
		toggle.onValueChanged.AddListener((bool value) =>
		{
			OnToggleValueChanged(value);
		});
	}

	public void OnToggleValueChanged(bool isOn)
	{
		if (isOn)
			OnTabSelected?.Invoke(index);
	}
}
