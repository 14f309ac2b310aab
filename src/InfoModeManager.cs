/*
 * Owns the info mode on/off state and tells subscribers through OnInfoModeActive. Initialize sets
 * up the panel and every InfoModeElement and InfoModeDisabler, then hooks the toggle and cancel
 * input actions. Turning on is deferred by a frame and takes over Esc, with PauseMenu routed to
 * the same toggle. Each path that turns it off gives Esc back and removes that hook. While
 * blocked, the state cannot change.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

public class InfoModeManager : MonoBehaviour
{
	public Action<bool> OnInfoModeActive;

	private bool infoModeActive;

	private bool _infoModeBlocked;

	public InfoModePanel infoModePanel;

	public bool InfoModeActive
	{
		get
		{
			return infoModeActive;
		}
		// The event fires only on an actual change, so setting the same value again does not
		// re-toggle any components.
		private set
		{
			if (infoModeActive != value)
			{
				infoModeActive = value;
				this.OnInfoModeActive?.Invoke(infoModeActive);
			}
		}
	}

	public void Initialize()
	{
		infoModePanel.Initialize();
		// FindObjectsOfTypeAll also returns objects on inactive GameObjects, so elements under
		// hidden UI are subscribed too.
		InfoModeElement[] array = Resources.FindObjectsOfTypeAll<InfoModeElement>();
		for (int i = 0; i < array.Length; i++)
		{
			array[i].Initialize();
		}
		InfoModeDisabler[] array2 = Resources.FindObjectsOfTypeAll<InfoModeDisabler>();
		for (int i = 0; i < array2.Length; i++)
		{
			array2[i].Initialize();
		}
		GameManager.Input.Actions.MainView.Cancel.performed += OnCancel;
		GameManager.Input.Actions.MainView.InfoModeToggle.performed += OnInfoModeToggle;
	}

	private void OnDestroy()
	{
		if (GameManager.HasInstance)
		{
			GameManager.Input.Actions.MainView.InfoModeToggle.performed -= OnInfoModeToggle;
		}
	}

	private void OnInfoModeToggle(InputAction.CallbackContext ctx)
	{
		if (!InfoModeActive)
		{
			if (!_infoModeBlocked)
			{
				// Esc is taken over and PauseMenu calls this same handler, so pressing it while
				// info mode is on goes to the else branch and closes it.
				GameManager.Input.OverrideEsc(value: true);
				GameManager.Input.Actions.MainView.PauseMenu.performed += OnInfoModeToggle;
				StartCoroutine(InfoModeToggleDelay());
			}
		}
		else
		{
			GameManager.Input.OverrideEsc(value: false);
			GameManager.Input.Actions.MainView.PauseMenu.performed -= OnInfoModeToggle;
			InfoModeToggle(value: false);
		}
	}

	private IEnumerator InfoModeToggleDelay()
	{
		// Waits until the end of the frame, then skips turning on if the product view is being
		// edited. The Esc override and PauseMenu hook stay in place in that case.
		yield return new WaitForEndOfFrame();
		if (!GameManager.UIManager.alchemyView.productView.IsEditing())
		{
			InfoModeToggle(value: true);
		}
	}

	public void InfoModeToggle(bool value)
	{
		// While blocked, this does nothing: no sound, no state change and no popup change.
		if (!_infoModeBlocked)
		{
			AudioManager.PlayAudio((!value) ? "ui_ledger_close" : "ui_ledger_open", base.gameObject);
			InfoModeActive = value;
			GameManager.UIManager.BlockPopups = value;
		}
	}

	public void Show(string id, InfoModePosition position, RectTransform rectTransform)
	{
		infoModePanel.Show(id, position, rectTransform);
	}

	public void Show(string id, InfoModePosition position, Transform transform)
	{
		infoModePanel.Show(id, position, transform);
	}

	public void Hide()
	{
		infoModePanel.Hide();
	}

	public void UpdatePanels()
	{
		if (infoModeActive)
		{
			infoModePanel.UpdatePanels(false);
		}
	}

	private void OnCancel(InputAction.CallbackContext ctx)
	{
		if (infoModeActive)
		{
			GameManager.Input.OverrideEsc(value: false);
			GameManager.Input.Actions.MainView.PauseMenu.performed -= OnInfoModeToggle;
			InfoModeToggle(value: false);
		}
	}

	public void OnResearch(bool value)
	{
		infoModePanel.OnResearch(value);
	}

	/// <summary>
	/// Blocking only sets the flag. Unblocking always calls InfoModeToggle(false), and it first
	/// gives Esc back if info mode was on.
	/// </summary>
	public void BlockInfoMode(bool value)
	{
		_infoModeBlocked = value;
		if (!value)
		{
			if (infoModeActive)
			{
				GameManager.Input.OverrideEsc(value: false);
				GameManager.Input.Actions.MainView.PauseMenu.performed -= OnInfoModeToggle;
			}
			InfoModeToggle(value: false);
		}
	}
}
