/// <summary>
/// Settings control contract: initialize with a name, title and value, then set values, with
/// notifications sent unless sendNotifications is false.
/// </summary>
public interface ISettingsControl
{
	string SettingName { get; }
	object Value { get; }

	void Initialize(string settingName, string title, object value);
	void SetValue(object value, bool sendNotifications = true);
}
