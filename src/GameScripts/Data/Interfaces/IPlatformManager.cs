/*
 * Per-platform services: an init error message, keyboard input for a TMP_InputField that reports
 * back through a callback, the preferred language, a save backend and an achievement manager.
 */
using System;
using TMPro;
using UnityEngine;

public interface IPlatformManager
{
	string GetInitErrorMessage();
	bool ShowKeyboard(TMP_InputField field, string defaultText, int characterLimit, Action<bool, string> callback);
	string GetPreferredLanguage();
	ISaveBackend GetSaveBackend();
	AchievementManager CreateAchievementManager(GameObject parent);
}
