/*
 * While info mode is active, disables every other MonoBehaviour on this GameObject except Images,
 * plus its Selectables, and enables them again when info mode ends. Initialize must be called to
 * subscribe, and OnDestroy unsubscribes only while GameManager still exists.
 */
using UnityEngine;
using UnityEngine.UI;

public class InfoModeDisabler : MonoBehaviour
{
	public void Initialize()
	{
		GameManager.InfoMode.OnInfoModeActive += OnInfoModeActive;
	}

	private void OnDestroy()
	{
		if (GameManager.HasInstance)
		{
			GameManager.InfoMode.OnInfoModeActive -= OnInfoModeActive;
		}
	}

	private void OnInfoModeActive(bool value)
	{
		MonoBehaviour[] components = base.gameObject.GetComponents<MonoBehaviour>();
		for (int i = 0; i < components.Length; i++)
		{
			if (components[i] != this && components[i] as Image == null)
			{
				components[i].enabled = !value;
			}
		}
		Selectable[] components2 = base.gameObject.GetComponents<Selectable>();
		foreach (Selectable behaviour in components2)
		{
			behaviour.enabled = !value;
		}
	}
}
